using Autodesk.AutoCAD.Runtime;

namespace Basemap;

public partial class RastrCommands
{
	/// <summary> Регистрация (команда Rstr_License, её называет отказ гейта): форма регистрации. </summary>
	[CommandMethod("Rstr_License")]
	public void RunLicense()
	{
		Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(LicenseGate.CreateRegistrationForm());
	}
}
