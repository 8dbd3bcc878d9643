/*
 * Checks how WMS request URLs are built from layer names, and how MapLoadSettings behaves through
 * JSON: values survive a round trip, out-of-range or missing fields are corrected on load, and
 * unparsable text falls back to defaults.
 */
using System.Collections.Generic;
using App;
using RastrNet.Core.Map;
using RastrNet.Core.Models;
using RastrNet.Core.Settings;
using Xunit;

namespace RastrNet.Tests.Core
{
    public class MapRequestTests
    {
        [Fact]
        public void WmsUrls_UseLayerTemplateOverride_ElseProviderTemplate()
        {
            var templates = new Dictionary<string, string> { ["FORESTRY"] = "http://127.0.0.1:9/wms?layers={LAYERS}&STYLES={STYLES}&BBOX={BBOX}&WIDTH={WIDTH}&HEIGHT={HEIGHT}" };
            var urls = MapProviders.BuildLayerUrls(MapProviderId.FgislkForest, new[] { "FORESTRY", "unknown", "PHOTOFIXATION_DATE_TAXATION_PIECE" },
                -1.5, 2, 3, 4.25, 512, 256, templates);
            Assert.Equal(2, urls.Count);
            Assert.Equal("http://127.0.0.1:9/wms?layers=FOREST_LAYERS%3AFORESTRY&STYLES=FOREST_LAYERS%3ASELECTION"
                + "&BBOX=-1.500000,2.000000,3.000000,4.250000&WIDTH=512&HEIGHT=256", urls[0].Url);
            Assert.StartsWith("https://pub.fgislk.gov.ru/map/geo/geoserver/wms?", urls[1].Url);
            Assert.Contains("layers=FOREST_LAYERS%3APHOTOFIXATION_DATE_TAXATION_PIECE&", urls[1].Url);
        }

        [Fact]
        public void Settings_JsonRoundTrip_KeepsValues_AndClampsRanges()
        {
            var s = new MapLoadSettings { LocalCsKey = "MSK-78", WmsSize = 768, LastProvider = MapProviderId.YandexSat };
            s.LayerUrlTemplates["eeko"] = "http://127.0.0.1:1/{z}/{x}/{y}.png";
            s.SetSelectedLayers(MapProviderId.FgislkForest, new[] { "QUARTER", "QUARTER", " " });
            s.CustomLayers.Add(new CustomWmsLayer { Key = "k1", Kind = "TMS", MaxZ = 17 });
            s.RememberWindow(100, 200, 600, 1000, GeodeticTransforms.Projection.Msk50Zone2());

            var back = MapLoadSettings.FromJson(s.ToJson());
            // Serialising the parsed copy again must give the same JSON text, so every stored
            // field survives the trip.
            Assert.Equal(s.ToJson(), back.ToJson());
            Assert.Equal(new[] { "QUARTER" }, back.GetSelectedLayers(MapProviderId.FgislkForest));
            Assert.Equal(MapProviderId.FgislkForest, back.LastProvider);
            Assert.Equal(17, back.CustomLayers[0].MaxZ);
            // 800 equals 1000 − 200, the larger extent of the window passed to RememberWindow.
            Assert.Equal(800, back.AreaSideM);

            // WmsSize 4096 is cut to 2048, OutScale 0 is raised to 1, and a null template
            // dictionary is replaced by an empty one.
            var clamped = MapLoadSettings.FromJson("{\"WmsSize\":4096,\"OutScale\":0,\"LayerUrlTemplates\":null}");
            Assert.Equal(2048, clamped.WmsSize);
            Assert.Equal(1, clamped.OutScale);
            Assert.NotNull(clamped.LayerUrlTemplates);
            // Unparsable JSON yields default settings, in which WmsSize is 1024.
            Assert.Equal(1024, MapLoadSettings.FromJson("{broken").WmsSize);

            var w = new MapLoadSettings();
            // The corners are given in reverse order, and TryGetLastWindow returns them with the
            // minimum first.
            w.SetLastWindow(600, 200, 100, 1000);
            Assert.True(w.TryGetLastWindow(out double x0, out double y0, out double x1, out double y1));
            Assert.Equal((100.0, 200.0, 600.0, 1000.0), (x0, y0, x1, y1));
        }
    }
}
