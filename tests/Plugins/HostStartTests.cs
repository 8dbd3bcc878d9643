/*
 * Runs a host stub as a separate mono process, with the plugin path and start.dwg as arguments,
 * and returns everything it prints. Each row appends Rstr_Native_Diag to its commands, so the
 * output always ends with the native search folder and the host flag.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    /// <summary>P1: the README's start of each plugin, a host of its own: what this run's start does shows in its output.</summary>
    public class HostStartTests
    {
        static string Start(string host, string plugin, string input)
        {
            string root = RasterCad.Root;
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(root, "stubs/Cad/bin/Debug/net48", host)}\" \"{Path.Combine(root, plugin)}\" start.dwg")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            // The output is read to its end before WaitForExit, so a child that fills the stdout
            // pipe cannot block while the test waits for it to exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Theory]
        [InlineData("nanocad-host.exe", "RastrNet_NanoCAD/bin/Debug/net48", "RastrNet_NanoCAD.dll", "False", "Rstr_Map_Ping\n", "✅ Rstr: плагин загружен | Host=nanoCAD\n\nCommand: Rstr_Map_Ping\n✅ Rstr_Map_Ping OK")]
        [InlineData("autocad-host.exe", "RastrNet_AutoCAD/bin/Debug/net48", "RastrNet_AutoCAD.dll", "True", "", "")]
        public void Start_RunsOnceBeforeTheFirstCommand_NativeSearchAndHostFlag(string host, string bin, string plugin, string isAutoCad, string input, string says)
        {
            string output = Start(host, Path.Combine(bin, plugin), input + "Rstr_Native_Diag\n");

            // For the AutoCAD row says is empty, so only the leading newline is checked. For
            // nanoCAD the load banner must come before the echo of the first command.
            Assert.StartsWith("\n" + says, output);
            Assert.Contains("Искали в: " + Path.Combine(RasterCad.Root, bin), output);
            Assert.Contains("IsAutoCAD: " + isAutoCad, output);
        }
    }
}
