using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RastrNet.Core.Models;
using Xunit;
using static RastrNet.Tests.Plugins.RasterCad;

namespace RastrNet.Tests.Plugins
{
    /// <summary>
    /// P7/P8 on both hosts behind the licence gate: Rstr_Map_Settings points a layer at the service stand-in
    /// (stubs/Services), the service's command loads the window from it.
    /// </summary>
    public class MapLoadTests : IDisposable
    {
        /// <summary>
        /// Each template is appended to a root URL (Services() or a dead localhost port). The
        /// braced placeholders are left for the plugin to fill in.
        /// </summary>
        const string NspdWms = "/api/aeggis/v4/{LAYERS}/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image/png&STYLES=&TRANSPARENT=true&LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&CRS=EPSG:3857&BBOX={BBOX}";
        const string FgisWms = "/map/geo/geoserver/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&FORMAT=image%2Fpng&TRANSPARENT=true&layers={LAYERS}&featureId=&STYLES={STYLES}&CRS=EPSG%3A3857&WIDTH={WIDTH}&HEIGHT={HEIGHT}&BBOX={BBOX}";
        const string GoogleXyz = "/vt/lyrs=y&x={x}&y={y}&z={z}&s=Galileo&hl=ru";
        /// <summary>
        /// The two corners typed after a load command: a window 300 units wide and 120 high,
        /// centred at 2250150, 460060.
        /// </summary>
        const string Window = "2250000,460000\n2250300,460120\n";

        readonly string dir = Path.Combine(Path.GetTempPath(), "rn_map_" + Guid.NewGuid().ToString("N"));
        string Dwg => Path.Combine(dir, "plan.dwg");
        /// <summary>
        /// The folder is created up front because the drawing path, and the plan_raster folder
        /// written next to it, live there.
        /// </summary>
        public MapLoadTests() => Directory.CreateDirectory(dir);
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        static bool IsMapForm(Form f) => f.GetType().Name == "MapLoadForm";

        /// <summary>Answers the settings form as a user does: provider, the layer ticked and clicked, its URL template, WMS size; OK.</summary>
        static (Func<Form, bool>, Action<Form>) SetLayer(MapProviderId provider, string layer, string url, int wms = 512, Action<Form> more = null) => (IsMapForm, f =>
        {
            // The index is taken from the enum's declaration order, so the combo must list
            // providers in that same order.
            Get<ComboBox>(f, "_cbProvider").SelectedIndex = Array.IndexOf(Enum.GetValues(typeof(MapProviderId)), provider);
            var layers = Get<CheckedListBox>(f, "_clbLayers");
            // Layer entries end in "[key]". If no entry matches, FindIndex returns -1 and
            // SetItemChecked throws.
            int i = layers.Items.Cast<string>().ToList().FindIndex(t => t.EndsWith("[" + layer + "]"));
            layers.SetItemChecked(i, true);
            // The layer is selected as well as ticked, as a click does, before its URL and WMS
            // size are entered.
            layers.SelectedIndex = i;
            Get<TextBox>(f, "_tbUrl").Text = url;
            // The WMS size defaults to 512; this test passes 768.
            Get<NumericUpDown>(f, "_nudWms").Value = wms;
            more?.Invoke(f);
            ((Button)f.AcceptButton).PerformClick();
        });

        [Theory, InlineData("nano"), InlineData("acad")]
        public void MapSettings_SavedIntoDrawing_ShownAgainOnReopen(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            string url = Services() + FgisWms, output = null, shownUrl = null, shownCrs = null;
            decimal shownWms = 0;
            string[] shownLayers = null;
            using (cad.OpenGate())
                Play(() => output = cad.Run(Dwg, "Rstr_Map_Settings\nRstr_Map_Settings\n"),
                    SetLayer(MapProviderId.FgislkForest, "FORESTRY", url, 768,
                        f => Get<ComboBox>(f, "_cbCrs").SelectedItem = RastrNet.Core.Transforms.CrsCatalog.All.First(c => c.Key == "Mggt")),
                    (IsMapForm, f =>
                    {
                        var layers = Get<CheckedListBox>(f, "_clbLayers");
                        shownLayers = layers.CheckedItems.Cast<string>().ToArray();
                        // The first ticked layer is selected so the URL box shows that layer's
                        // saved template.
                        layers.SelectedIndex = layers.CheckedIndices[0];
                        shownUrl = Get<TextBox>(f, "_tbUrl").Text;
                        shownWms = Get<NumericUpDown>(f, "_nudWms").Value;
                        shownCrs = ((RastrNet.Core.Transforms.CrsCatalog.CatalogEntry)Get<ComboBox>(f, "_cbCrs").SelectedItem).Key;
                        f.Close();
                    }));

            Assert.Single(output.Split('\n'), l => l.Contains("✅ Настройки карты сохранены в чертёж."));
            Assert.Equal(new[] { "Границы лесничеств - контуры  [FORESTRY]" }, shownLayers);
            // The URL, WMS size and CRS set in the first form must all come back in the second.
            Assert.Equal((url, 768m, "Mggt"), (shownUrl, shownWms, shownCrs));
        }

        [Theory]
        [InlineData("nano", "Rstr_Nspd", MapProviderId.NspdEgrn, "36048", NspdWms, "RSTR_NSPD", "слой(ёв) склеено")]
        [InlineData("acad", "Rstr_Nspd", MapProviderId.NspdEgrn, "36048", NspdWms, "RSTR_NSPD", "слой(ёв) склеено")]
        [InlineData("nano", "Rstr_Google", MapProviderId.GoogleHybrid, "google_hybrid_hd", GoogleXyz, "RSTR_GOOGLE", "тайлов")]
        [InlineData("acad", "Rstr_Google", MapProviderId.GoogleHybrid, "google_hybrid_hd", GoogleXyz, "RSTR_GOOGLE", "тайлов")]
        public void MapLoad_WindowGivesPngWorldFileAndRasterInServiceGroup(string flavour, string command, MapProviderId provider, string layer, string template, string group, string done)
        {
            var cad = RasterCad.Get(flavour);
            string output = null;
            using (cad.OpenGate())
                Play(() => output = cad.Run(Dwg, "Rstr_Map_Settings\n" + command + "\n" + Window), SetLayer(provider, layer, Services() + template));

            Assert.Contains(done, output);
            // The command writes exactly one PNG into a plan_raster folder beside the drawing.
            string png = Assert.Single(Directory.GetFiles(Path.Combine(dir, "plan_raster"), "*.png"));
            var raster = Assert.Single(cad.Rasters());
            // The window's centre ±250 gives a 500-unit square: 2250150±250 = 2249900..2250400 and
            // 460060±250 = 459810..460310.
            Assert.Equal(new[] { 2249900.0, 459810, 2250400, 460310 }, new[] { raster.X0, raster.Y0, raster.X1, raster.Y1 }.Select(v => Math.Round(v, 6)));
            Assert.Equal(new[] { raster.Id }, cad.GroupIds(group));
            string[] world = File.ReadAllLines(Path.ChangeExtension(png, ".pgw"));
            using (var bmp = new System.Drawing.Bitmap(png))
                Assert.Equal(500.0 / bmp.Width, double.Parse(world[0], CultureInfo.InvariantCulture), 9);
        }

        [Theory]
        [InlineData("nano", "Rstr_Nspd", MapProviderId.NspdEgrn, "36048", NspdWms, "Не удалось загрузить ни один слой.")]
        [InlineData("acad", "Rstr_Google", MapProviderId.GoogleHybrid, "google_hybrid_hd", GoogleXyz, "Не удалось загрузить тайлы (0/")]
        public void MapLoad_ServerAnsweringNothing_GivesMessageAndInsertsNothing(string flavour, string command, MapProviderId provider, string layer, string template, string message)
        {
            var cad = RasterCad.Get(flavour);
            string output = null;
            using (cad.OpenGate())
                Play(() => output = cad.Run(Dwg, "Rstr_Map_Settings\n" + command + "\n" + Window), SetLayer(provider, layer, "http://127.0.0.1:" + FreePort() + template));

            Assert.Contains(message, output);
            // Besides the message, the drawing must hold no raster at all.
            Assert.Empty(cad.Rasters());
        }
    }
}
