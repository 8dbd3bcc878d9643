extern alias nano;
extern alias acad;
using System.Text.RegularExpressions;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    public class HostStartTests
    {
        [Fact]
        public void NanoCadHostStartsPluginOnce()
        {
            var plugin = typeof(nano::App.Map.PluginApplication).Assembly;
            string output = NanoCadHost.Host.Run(plugin, "start.dwg", "Rstr_Map_Ping\n") + NanoCadHost.Host.Run(plugin, "start.dwg", "");

            Assert.True(Regex.Matches(output, "плагин загружен").Count <= 1, output);
            Assert.NotNull(nano::App.Map.GeometryCapture.Logger);
            Assert.Contains("Rstr_Map_Ping OK", output);
        }

        [Fact]
        public void AutoCadHostStartsPlugin()
        {
            AutoCadHost.Host.Run(typeof(acad::RastrNet.PluginInitializer).Assembly, "start.dwg", "");

            Assert.NotNull(acad::Basemap.GraphicsProbe.GetProbeLogSink());
        }
    }
}
