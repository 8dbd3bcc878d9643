/*
 * Entry point that chooses between the GUI installer and a headless uninstall driven by
 * command-line switches. With an uninstall switch it can ask for confirmation, calls
 * InstallService.Uninstall and saves the combined log under the local application data folder. It
 * then can show that log and exits with 0 on success or 1 otherwise. Without the switch, MainForm
 * runs. Any exception escaping either path ends the process with code 1, with an error dialog
 * unless quiet is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RastrNetInstall
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Switches are matched whole and case-insensitively, anywhere in the argument list; /U
            // counts the same as /uninstall.
            bool uninstall = args.Any(a =>
                a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("-uninstall", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/u", StringComparison.OrdinalIgnoreCase));
            // Quiet suppresses the dialogs shown by Main, including the error box in the catch
            // below.
            bool quiet = args.Any(a =>
                a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/s", StringComparison.OrdinalIgnoreCase));
            // Read only in uninstall mode, where it changes the confirmation text and is passed to
            // Uninstall.
            bool purgeLicense = args.Any(a => a.Equals("/purge-license", StringComparison.OrdinalIgnoreCase));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                if (uninstall)
                {
                    // In quiet mode no confirmation is asked; declining it exits with code 0, so
                    // cancelling is not reported as a failure.
                    if (!quiet &&
                        MessageBox.Show(
                            "Удалить RastrNet Map?\n\nБудут удалены: bundle AutoCAD, файлы nanoCAD, записи автозагрузки,\n" +
                            "меню и лента «Растр.net» в Config всех версий nanoCAD.\n\n" +
                            (purgeLicense ? "ВНИМАНИЕ: также будет удалён лицензионный ключ." :
                                "Лицензионный ключ сохраняется."),
                            "RastrNet Map — удаление", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        Environment.Exit(0);
                        return;
                    }
                    var r = InstallService.Uninstall(purgeLicense);
                    var text = string.Join("\r\n", r.Log.Concat(r.Errors));
                    try
                    {
                        var status = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "RastrNet", "uninstall.log");
                        Directory.CreateDirectory(Path.GetDirectoryName(status));
                        File.WriteAllText(status, text);
                    }
                    catch { }
                    if (!quiet)
                        MessageBox.Show(text, "RastrNet Map — удаление", MessageBoxButtons.OK,
                            r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // The exit code mirrors r.Ok, which lets a calling script detect a failed
                    // uninstall.
                    Environment.Exit(r.Ok ? 0 : 1);
                    return;
                }

                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                if (!quiet)
                    MessageBox.Show(
                        "Операция не может быть продолжена.\n" + ex.Message,
                        "RastrNet Map", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }
    }
}
