using Teigha.Runtime;

namespace App.Map
{
	public partial class MapCommands
	{
		/// <summary>
		/// Регистрация (команда Rstr_License, её называет отказ гейта): форма регистрации.
		/// </summary>
		[CommandMethod("Rstr_License")]
		public void License()
		{
			global::HostMgd.ApplicationServices.Application.ShowModalDialog(DialogFactory.CreateRegistrationForm());
		}
	}
}
