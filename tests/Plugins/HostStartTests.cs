extern alias nano;
extern alias acad;
using System.Text.RegularExpressions;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    public class HostStartTests
    {
        [Fact]
        public void NanoCadHostStartsPluginOnceAndRejectsUnknownCommand()
        {
            var plugin = typeof(nano::App.Map.PluginApplication).Assembly;
            string output = NanoCadHost.Host.Run(plugin, "start.dwg", "Rstr_Map_Ping\nXYZ\n") + NanoCadHost.Host.Run(plugin, "start.dwg", "");

            Assert.True(Regex.Matches(output, "плагин загружен").Count <= 1, output);
            Assert.NotNull(nano::App.Map.GeometryCapture.Logger);
            Assert.Contains("Rstr_Map_Ping OK", output);
            Assert.Contains("Unknown command \"XYZ\".", output);
        }

        [Fact]
        public void AutoCadHostStartsPluginAndRejectsUnknownCommand()
        {
            string output = AutoCadHost.Host.Run(typeof(acad::RastrNet.PluginInitializer).Assembly, "start.dwg", "XYZ\n");

            Assert.NotNull(acad::Basemap.GraphicsProbe.GetProbeLogSink());
            Assert.Contains("Unknown command \"XYZ\".", output);
        }
    }
}
