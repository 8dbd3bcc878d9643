/*
 * Tests the licence gate on both hosts. Host picks the session runner, the gate type and the
 * config folder name. KeyFile points XDG_CONFIG_HOME at a temporary home, writes the key file
 * there and clears the gate's cache. Windows runs the session and hands every newly shown form to
 * a callback on Application.Idle. Dispose restores the variable and deletes the home.
 */
extern alias nano;
extern alias acad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    /// <summary>P2/P3 on both hosts: the licence gate, Rstr_License with FrmRegistration, the Kad_* commands.</summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// The value is captured when the instance is built, so Dispose can restore it after
        /// KeyFile has changed it.
        /// </summary>
        readonly string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string home = Path.Combine(Path.GetTempPath(), "rn_lic_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }

        const string Refusal = "Плагин не зарегистрирован — команда не выполнена. Регистрация: Rstr_License";

        /// <summary>
        /// The "nano" flavour maps to NanoCadHost and its LicenseGate. Any other value maps to
        /// AutoCadHost and LicenseGate2.
        /// </summary>
        static (Func<string, string> Run, Type Gate, string Folder) Host(string flavour) => flavour == "nano"
            ? (input => NanoCadHost.Host.Run(typeof(nano::App.Map.PluginApplication).Assembly, "lic.dwg", input), typeof(nano::App.Map.LicenseGate), "Rastr_net_Nano")
            : (input => AutoCadHost.Host.Run(typeof(acad::RastrNet.PluginInitializer).Assembly, "lic.dwg", input), typeof(acad::Basemap.LicenseGate2), "Rastr_net_Acad");

        /// <summary>A private config folder (ApplicationData) holding a key file with the given text; the gate's cache reset.</summary>
        string KeyFile(Type gate, string folder, string text)
        {
            // Under Mono, ApplicationData follows XDG_CONFIG_HOME, so the gate looks for the key
            // under home/folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            string key = Path.Combine(home, folder, "RegistrationKey.KadRegKey");
            Directory.CreateDirectory(Path.GetDirectoryName(key));
            File.WriteAllText(key, text);
            // Without this reset, a result cached by an earlier test could decide the gate instead
            // of the new file.
            gate.GetMethod("ResetCache").Invoke(null, null);
            return key;
        }

        /// <summary>Runs the session; each window it opens is recorded by type name and handed to <paramref name="answer"/> (default: closed).</summary>
        static List<string> Windows(Action run, Action<Form> answer = null)
        {
            var seen = new List<Form>();
            EventHandler idle = (s, e) =>
            {
                // Each Idle event takes at most one form: the newest visible one not yet seen.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !seen.Contains(f));
                if (form == null) return;
                seen.Add(form);
                (answer ?? (f => f.Close()))(form);
            };
            Application.Idle += idle;
            // The handler is removed even if the session throws, so later tests are not answered
            // by it.
            try { run(); } finally { Application.Idle -= idle; }
            return seen.Select(f => f.GetType().Name).ToList();
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void KadCommandsStopAtTheGateEvenWithAKeyFilePresent(string flavour)
        {
            var host = Host(flavour);
            // A 300-character key file is present but is not accepted as a key. Each of the three
            // Kad commands must be refused, with no window and no group command.
            KeyFile(host.Gate, host.Folder, new string('K', 300));
            string output = null;
            var windows = Windows(() => output = host.Run("Kad_param\nKad_clean_param\nKad_Group\n"));

            Assert.Empty(windows);
            Assert.Equal(3, Regex.Matches(output, Refusal).Count);
            Assert.DoesNotContain("CLASSICGROUP", output);
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void RstrLicenseOpensUnregisteredFormWhoseDeleteRemovesTheKeyFile(string flavour)
        {
            var host = Host(flavour);
            // Text that is not a key still counts as a present file, which the form's delete
            // button is expected to remove.
            string key = KeyFile(host.Gate, host.Folder, "not a key");
            string user = null;
            var windows = Windows(() => host.Run("Rstr_License\n"), f =>
            {
                // Only the first window is read and answered with Button2. Any window after that
                // is simply closed.
                if (user != null) { f.Close(); return; }
                user = f.Controls.Find("LblUser", true)[0].Text;
                ((Button)f.Controls.Find("Button2", true)[0]).PerformClick();
            });

            // FrmRegistration is expected twice: once from Rstr_License and once more after the
            // delete.
            Assert.Equal(new[] { "FrmRegistration", "FrmRegistration" }, windows);
            Assert.Equal("Незарегистрированная копия", user);
            Assert.False(File.Exists(key));
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void BehindTheGateKadFormsOpenAndKadGroupQueuesGroupCommands(string flavour)
        {
            var host = Host(flavour);
            // The empty file satisfies the key-file presence check. The two cache fields then make
            // the gate answer positively from its cache.
            KeyFile(host.Gate, host.Folder, "");
            var f = BindingFlags.Static | BindingFlags.NonPublic;
            host.Gate.GetField("cachedResult", f).SetValue(null, (bool?)true);
            host.Gate.GetField("cachedAt", f).SetValue(null, DateTime.UtcNow);
            string output = null;
            try
            {
                // Kad_param and Kad_clean_param each open their form, and Kad_Group opens none.
                var windows = Windows(() => output = host.Run("Kad_param\nKad_clean_param\nKad_Group\n"));

                Assert.Equal(new[] { "FrmParameterStub", "FrmCleanParametrStub" }, windows);
                // Kad_Group's queued commands must echo _CLASSICGROUP first and _GROUP after it.
                Assert.Matches("Command: _CLASSICGROUP(.|\n)*Command: _GROUP", output);
                Assert.DoesNotContain(Refusal, output);
            }
            finally { host.Gate.GetMethod("ResetCache").Invoke(null, null); }
        }
    }
}
