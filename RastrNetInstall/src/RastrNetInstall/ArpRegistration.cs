using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RastrNetInstall
{
    /// <summary>
    /// Запись в «Программы и компоненты» (HKCU ...\CurrentVersion\Uninstall\{ProductCode}). Удаление запускает копию
    /// установщика из %LOCALAPPDATA%\RastrNet\Setup с ключом /uninstall: папка zip-пакетов к тому времени может исчезнуть.
    /// </summary>
    public static class ArpRegistration
    {
        private static string KeyPath { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallService.ProductCode.ToString("B").ToUpperInvariant(); } }
        private static string SetupDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RastrNet", "Setup"); } }
        private static string SetupExe { get { return Path.Combine(SetupDir, "RastrNetMapSetup.exe"); } }
        private static string Self { get { return Path.GetFullPath(typeof(ArpRegistration).Assembly.Location); } }

        public static void Register(string setupDir, InstallResult res)
        {
            Directory.CreateDirectory(SetupDir);
            if (!Self.Equals(SetupExe, StringComparison.OrdinalIgnoreCase)) File.Copy(Self, SetupExe, true);
            using (var k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                k.SetValue("DisplayName", "RastrNet Map");
                k.SetValue("DisplayVersion", InstallService.AppVersion);
                k.SetValue("Publisher", "RastrNet");
                k.SetValue("DisplayIcon", SetupExe);
                k.SetValue("InstallLocation", SetupDir);
                k.SetValue("InstallSource", setupDir);
                k.SetValue("UninstallString", "\"" + SetupExe + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + SetupExe + "\" /uninstall /quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            res.Log.Add("Программы и компоненты: " + SetupExe + " /uninstall");
        }

        public static void Unregister(InstallResult res)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(KeyPath))
                    if (k == null) return;
                Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
                res.Log.Add("Удалена запись «Программы и компоненты»");
            }
            catch (Exception ex) { res.Errors.Add("Программы и компоненты: " + ex.Message); }
        }

        /// <summary>
        /// Удаляет копию установщика. Запущенный из неё exe в Windows занят, поэтому папку удаляет cmd.exe после выхода;
        /// где cmd.exe нет (Mono), папка удаляется сразу — открытые файлы там удалять можно.
        /// </summary>
        public static void ScheduleSelfDelete()
        {
            if (!Directory.Exists(SetupDir)) return;
            if (Self.StartsWith(SetupDir, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 > nul & rd /s /q \"" + SetupDir + "\"")
                        { UseShellExecute = false, CreateNoWindow = true });
                    return;
                }
                catch { }
            }
            try { Directory.Delete(SetupDir, true); } catch { }
        }
    }
}
