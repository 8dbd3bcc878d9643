/*
 * Tests the installer end to end on Mono. A small child program, compiled on first use, writes a
 * fake AutoCAD key, discovers CAD hosts and runs InstallService.Install, and it prints any errors.
 * The tests then inspect the files and registry folders written under a temporary home. Uninstall
 * runs the setup assembly itself with /uninstall. One test instead drives MainForm in-process,
 * pointing XDG_CONFIG_HOME at the temporary configuration folder and restoring it afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CSharp;
using RastrNetInstall;
using Xunit;

namespace RastrNet.Tests.Installer
{
    /// <summary>
    /// Everything that writes HKCU runs in a child mono process with HOME, XDG dirs and MONO_REGISTRY_PATH under a temp
    /// folder: Mono keeps HKCU under $HOME/.mono/registry and reads HOME once per process.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Install creates a profile folder under this name in Nanosoft, so that discovery finds a
        /// nanoCAD host.
        /// </summary>
        const string Nano = "nanoCAD x64 23.1";
        // Fake AutoCAD key + install through the same calls MainForm makes (a third argument: every box unticked); prints the errors.
        const string ChildSource = @"using System; using Microsoft.Win32; using RastrNetInstall;
static class Child { static void Main(string[] a) {
  using (var k = Registry.LocalMachine.CreateSubKey(@""SOFTWARE\Autodesk\AutoCAD\R24.3\ACAD-7101:409"")) { k.SetValue(""ProductName"", ""AutoCAD 2024""); k.SetValue(""Location"", a[1]); }
  var found = CadDiscovery.FindAll();
  if (a.Length > 2) found.ForEach(c => c.Selected = false);
  Console.Write(string.Join(""\n"", InstallService.Install(a[0], found).Errors));
} }";
        /// <summary>
        /// The setup assembly is both a compile reference for the child and the program that
        /// uninstall runs start.
        /// </summary>
        static readonly string Setup = typeof(InstallService).Assembly.Location;
        /// <summary>
        /// Lazy and static, so the child is compiled at most once per test run and shared by every
        /// test. If compilation fails, the first test that needs the child fails with the compiler
        /// errors.
        /// </summary>
        static readonly Lazy<string> Child = new Lazy<string>(() =>
        {
            // The exe is written next to the setup assembly, and it references System.dll and the
            // setup assembly.
            var p = new CompilerParameters(new[] { "System.dll", Setup }, Path.Combine(Path.GetDirectoryName(Setup), "install-child.exe")) { GenerateExecutable = true };
            var r = new CSharpCodeProvider().CompileAssemblyFromSource(p, ChildSource);
            Assert.False(r.Errors.HasErrors, string.Join("\n", r.Errors.Cast<CompilerError>()));
            return p.OutputAssembly;
        });

        readonly string _root = Path.Combine(Path.GetTempPath(), "rn-inst-" + Guid.NewGuid().ToString("N"));
        string Home => Path.Combine(_root, "home");
        string Config => Path.Combine(Home, ".config");
        string Dist => Path.Combine(_root, "dist");
        string Bundle => Path.Combine(Config, "Autodesk", "ApplicationPlugins", "RastrNet.bundle");
        string NanoCfg => Path.Combine(Config, "Nanosoft", Nano, "Config");
        string SetupCopy => Path.Combine(Home, ".local", "share", "RastrNet", "Setup", "RastrNetMapSetup.exe");
        /// <summary>
        /// This is the folder Mono uses for the uninstall entry under HKCU. Key names are lower
        /// case, and the product code uses the braced "B" format.
        /// </summary>
        string ArpKey => Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall",
            InstallService.ProductCode.ToString("B"));

        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        (int Code, string Output) Run(string exe, params string[] args)
        {
            // Each argument is wrapped in quotes, so paths with spaces such as "AutoCAD 2024" stay
            // a single argument.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _root };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            // The registry path also points into the temporary root, so the child's registry
            // writes stay out of the real profile.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "machine");
            using (var p = Process.Start(psi))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither
                // redirected pipe can fill and block the child.
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                // The child gets 60 seconds. The method returns stdout followed by stderr.
                Assert.True(p.WaitForExit(60000));
                return (p.ExitCode, output + err.Result);
            }
        }

        string Install(bool zips, params string[] unticked)
        {
            // This folder makes discovery report nanoCAD, and the AutoCAD folder becomes the
            // Location value the child writes.
            Directory.CreateDirectory(Path.Combine(Config, "Nanosoft", Nano));
            var acad = Directory.CreateDirectory(Path.Combine(_root, "AutoCAD 2024")).FullName;
            Directory.CreateDirectory(Dist);
            if (zips)
                // The real packages that build.sh packs into the repository's dist/.
                foreach (var zip in new[] { "RastrNet_AutoCAD.zip", "RastrNet_NanoCAD.zip" })
                {
                    // The packages are taken from the repository's dist folder, four levels above
                    // the setup assembly's folder.
                    File.Copy(Path.Combine(Path.GetDirectoryName(Setup), "..", "..", "..", "..", "dist", zip), Path.Combine(Dist, zip));
                    // A package whose native library sits at the framework root only.
                    using (var z = ZipFile.Open(Path.Combine(Dist, zip), ZipArchiveMode.Update)) z.CreateEntry("net48/RastrNetC64.dll");
                }
            // The child receives the dist folder and the AutoCAD location. Any further argument
            // makes it untick every host found.
            return Run(Child.Value, new[] { Dist, acad }.Concat(unticked).ToArray()).Output;
        }

        [Fact]
        public void I1_InstallsIntoFoundAutoCadAndNanoCad()
        {
            // Empty output means Install reported no errors.
            Assert.Equal("", Install(true));
            Assert.Contains("net48/rastr_net.cuix", File.ReadAllText(Path.Combine(Bundle, "PackageContents.xml")));
            Assert.True(File.Exists(Path.Combine(Bundle, "Contents", "Windows", "net48", "RastrNet_AutoCAD.dll")));
            Assert.True(File.Exists(Path.Combine(Bundle, "Contents", "Windows", "net48", "x64", "RastrNetC64.dll")));
            var dll = Path.Combine(Config, "RastrNet", "Map", "nanoCAD", Nano, "net48", "RastrNet_NanoCAD.dll");
            Assert.True(File.Exists(dll));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dll), "x64_1", "RastrNetC64.dll")));
            // nApp.ini must name the installed DLL path, and userdata.cfg must include
            // Rastr_Net.cfg.
            Assert.Contains(dll, File.ReadAllText(Path.Combine(NanoCfg, "nApp.ini")));
            Assert.Contains("#include \"Rastr_Net.cfg\"", File.ReadAllText(Path.Combine(NanoCfg, "userdata.cfg")));
            Assert.True(File.Exists(Path.Combine(Config, "RastrNet", "Map", "INSTALL.txt")));
            // Mono's values.xml stores the uninstall command with XML-escaped quotes, so the
            // copied setup path is followed by &quot; /uninstall.
            Assert.Contains(SetupCopy + "&quot; /uninstall", File.ReadAllText(Path.Combine(ArpKey, "values.xml")));
            Assert.True(File.Exists(SetupCopy));
        }

        [Fact]
        public void I1_NothingTicked_InstallsTheAutoCadBundleOnly()
        {
            // With everything unticked, the AutoCAD bundle is still written, but no nanoCAD folder
            // is created.
            Assert.Equal("", Install(true, "unticked"));
            Assert.True(File.Exists(Path.Combine(Bundle, "Contents", "Windows", "net48", "RastrNet_AutoCAD.dll")));
            Assert.False(Directory.Exists(Path.Combine(Config, "RastrNet", "Map", "nanoCAD")));
        }

        [Fact]
        public void I1_MissingZipIsReported()
        {
            // Without packages, the output names both missing zip paths after "Не найден".
            var errors = Install(false);
            Assert.Contains("Не найден " + Path.Combine(Dist, "RastrNet_AutoCAD.zip"), errors);
            Assert.Contains("Не найден " + Path.Combine(Dist, "RastrNet_NanoCAD.zip"), errors);
        }

        [Fact]
        public void I2_UninstallRemovesWhatInstallWroteAndKeepsKeyUnlessPurged()
        {
            Assert.Equal("", Install(true));
            var key = Directory.CreateDirectory(Path.Combine(Config, "Rastr_net_Nano")).FullName;
            // A quiet uninstall must exit with 0 and undo each file, config line and registry
            // entry that Install wrote.
            Assert.Equal(0, Run(Setup, "/uninstall", "/quiet").Code);
            Assert.False(Directory.Exists(Bundle));
            Assert.False(Directory.Exists(Path.Combine(Config, "RastrNet", "Map")));
            Assert.DoesNotContain("RastrNet", File.ReadAllText(Path.Combine(NanoCfg, "nApp.ini")));
            Assert.DoesNotContain("Rastr_Net.cfg", File.ReadAllText(Path.Combine(NanoCfg, "userdata.cfg")));
            Assert.False(File.Exists(Path.Combine(NanoCfg, "Rastr_Net.cfg")));
            Assert.False(Directory.Exists(ArpKey));
            Assert.False(File.Exists(SetupCopy));
            Assert.True(Directory.Exists(key));

            Assert.Equal(0, Run(Setup, "/uninstall", "/quiet", "/purge-license").Code);
            Assert.False(Directory.Exists(key));
        }

        [Fact]
        public void I3_RefreshButtonRereadsTheMachine()
        {
            var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // This test runs in-process, so the variable is set for the whole process and restored
            // in finally.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    var list = form.Controls.OfType<CheckedListBox>().Single();
                    int before = list.Items.Count;
                    Directory.CreateDirectory(Path.Combine(Config, "Nanosoft", "nanoCAD 25.0"));
                    // Pressing the refresh button must pick up the nanoCAD 25.0 folder created
                    // after the form opened.
                    form.Controls.OfType<Button>().Single(b => b.Text == "Обновить список").PerformClick();
                    Assert.Equal(before + 1, list.Items.Count);
                    // The new host is listed with the net8.0-windows target, appears last and is
                    // ticked.
                    Assert.Contains("NanoCAD: nanoCAD 25.0 [net8.0-windows]", list.Items.Cast<object>().Select(i => i.ToString()));
                    Assert.True(list.GetItemChecked(list.Items.Count - 1));
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }
    }
}
