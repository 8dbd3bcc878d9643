// The nanoCAD plugin's names that the linked form FrmRegistration (RastrNet_NanoCAD/src/RastrNet/Ui/frmRegistration.cs) uses, pointed at this plugin's classes.
namespace App.Map
{
    internal static class SessionState { public static bool AutoCadMode => Basemap.RasterState.IsAutoCAD; }

    internal static class LicenseGate { public static void ResetCache() => Basemap.LicenseGate2.ResetCache(); }

    internal class RegistrationKeyStore : Basemap.LicenseRegistrationCheck { }
}
