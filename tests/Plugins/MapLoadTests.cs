extern alias nano;
extern alias acad;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using RastrNet.Core.Map;
using RastrNet.Core.Models;
using RastrNet.Core.Settings;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    /// <summary>
    /// P7/P8 on one host: map settings form and map load behind the licence gate, against the
    /// service stand-in (stubs/Services) started as a child process.
    /// </summary>
    public abstract class MapLoadJobs : IDisposable
    {
        const string NspdWms = "/api/aeggis/v4/{LAYERS}/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image/png&STYLES=&TRANSPARENT=true&LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&CRS=EPSG:3857&BBOX={BBOX}";
        const string FgisWms = "/map/geo/geoserver/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&FORMAT=image%2Fpng&TRANSPARENT=true&layers={LAYERS}&featureId=&STYLES={STYLES}&CRS=EPSG%3A3857&WIDTH={WIDTH}&HEIGHT={HEIGHT}&BBOX={BBOX}";
        const string GoogleXyz = "/vt/lyrs=y&x={x}&y={y}&z={z}&s=Galileo&hl=ru";
        const string YandexXyz = "/tiles?l=sat&x={x}&y={y}&z={z}&scale=1&lang=ru_RU";

        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "rastrnet_mapload_" + Guid.NewGuid().ToString("N"));
        readonly Process _services;
        readonly int _port = FreePort();

        protected MapLoadJobs()
        {
            Directory.CreateDirectory(Dir);
            string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(MapLoadJobs).Assembly.Location), "../../../../stubs/Services/bin/Debug/net48/services.exe"));
            _services = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + _port) { UseShellExecute = false, RedirectStandardOutput = true });
            _services.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _services.Kill();
            _services.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Host side: a new document with the plugin loaded; answers are read from input, messages go to the returned writer.
        protected abstract StringWriter Open(string drawing, string input);
        protected abstract MapLoadSettings LoadSettings();
        protected abstract void SaveSettings(MapLoadSettings s);
        protected abstract Form NewForm(MapLoadSettings s);
        protected abstract void RunMapLoad(MapService service);
        /// <summary>Rasters registered in RASTRNET_GROUPS: group and extents.</summary>
        protected abstract List<(string Group, double MinX, double MinY, double MaxX, double MaxY)> Rasters();

        protected static StringWriter SetCommandLine(Assembly host, string ns, string input)
        {
            var output = new StringWriter();
            Type t = host.GetType(ns + ".CommandLine");
            t.GetField("Current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null,
                Activator.CreateInstance(t, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new StringReader(input), output, true }, null));
            return output;
        }

        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void P7_MapSettings_FormShowsDrawingSettings_EditsAreSavedAndReadBack()
        {
            Open(Path.Combine(Dir, "plan.dwg"), "");
            SaveSettings(new MapLoadSettings { WmsSize = 1536 });
            string url = "http://127.0.0.1:" + _port + FgisWms;
            decimal shown = 0;
            MapLoadSettings s = LoadSettings();
            using (Form form = NewForm(s))
            {
                form.Shown += (o, e) =>
                {
                    shown = Field<NumericUpDown>(form, "_nudWms").Value;
                    Field<ComboBox>(form, "_cbProvider").SelectedIndex = Array.IndexOf(Enum.GetValues(typeof(MapProviderId)), MapProviderId.FgislkForest);
                    var layers = Field<CheckedListBox>(form, "_clbLayers");
                    layers.SetItemChecked(0, true);
                    layers.SelectedIndex = 0;
                    Field<TextBox>(form, "_tbUrl").Text = url;
                    Field<NumericUpDown>(form, "_nudWms").Value = 768;
                    Field<ComboBox>(form, "_cbCrs").SelectedItem = RastrNet.Core.Transforms.CrsCatalog.All.First(c => c.Key == "Mggt");
                    form.DialogResult = DialogResult.OK;
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                SaveSettings((MapLoadSettings)form.GetType().GetMethod("Settings").Invoke(form, null));
            }

            var back = LoadSettings();
            Assert.Equal(1536, shown);
            Assert.Equal(MapProviderId.FgislkForest, back.LastProvider);
            Assert.Equal(new[] { "FORESTRY" }, back.GetSelectedLayers(MapProviderId.FgislkForest));
            Assert.Equal(url, back.LayerUrlTemplates["FORESTRY"]);
            Assert.Equal(768, back.WmsSize);
            Assert.Equal("Mggt", back.LocalCsKey);
        }

        [Theory]
        [InlineData(MapService.Default, MapProviderId.NspdEgrn, "36048", NspdWms, "RSTR_NSPD", "слой(ёв) склеено")]
        [InlineData(MapService.Alternative, MapProviderId.FgislkForest, "FORESTRY", FgisWms, "RSTR_FGISLK", "слой(ёв) склеено")]
        [InlineData(MapService.Primary, MapProviderId.YandexSat, "yandex_sat", YandexXyz, "RSTR_YANDEX", "тайлов")]
        [InlineData(MapService.Secondary, MapProviderId.GoogleHybrid, "google_hybrid_hd", GoogleXyz, "RSTR_GOOGLE", "тайлов")]
        public void P8_MapLoad_WindowGivesPngWorldFileAndRasterInServiceGroup(MapService service, MapProviderId provider, string layer, string template, string group, string done)
        {
            var output = Load(service, provider, layer, "http://127.0.0.1:" + _port + template);

            Assert.Contains(done, output);
            string png = Assert.Single(Directory.GetFiles(Path.Combine(Dir, "plan_raster"), "*.png"));
            var raster = Assert.Single(Rasters());
            Assert.Equal((group, 2249900.0, 459810.0, 2250400.0, 460310.0), raster);
            string[] world = File.ReadAllLines(Path.ChangeExtension(png, ".pgw"));
            using (var bmp = new System.Drawing.Bitmap(png))
                Assert.Equal(500.0 / bmp.Width, double.Parse(world[0], CultureInfo.InvariantCulture), 9);
        }

        [Theory]
        [InlineData(MapService.Default, MapProviderId.NspdEgrn, "36048", NspdWms, "Не удалось загрузить ни один слой.")]
        [InlineData(MapService.Secondary, MapProviderId.GoogleHybrid, "google_hybrid_hd", GoogleXyz, "Не удалось загрузить тайлы (0/")]
        public void P8_MapLoad_ServerAnsweringNothing_GivesMessageAndInsertsNothing(MapService service, MapProviderId provider, string layer, string template, string message)
        {
            var output = Load(service, provider, layer, "http://127.0.0.1:" + FreePort() + template);

            Assert.Contains(message, output);
            Assert.Empty(Rasters());
        }

        string Load(MapService service, MapProviderId provider, string layer, string url)
        {
            var output = Open(Path.Combine(Dir, "plan.dwg"), "2250000,460000\n2250300,460120\n");
            var s = new MapLoadSettings { WmsSize = 512, OutScale = 1 };
            s.SetSelectedLayers(provider, new[] { layer });
            s.LayerUrlTemplates[layer] = url;
            SaveSettings(s);
            RunMapLoad(service);
            return output.ToString();
        }
    }

    public sealed class NanoMapLoadTests : MapLoadJobs
    {
        protected override StringWriter Open(string drawing, string input)
        {
            NanoCadHost.Host.Run(typeof(nano::App.Map.MapCommands).Assembly, drawing, "");
            return SetCommandLine(typeof(HostMgd.ApplicationServices.Document).Assembly, "HostMgd.ApplicationServices", input);
        }

        protected override MapLoadSettings LoadSettings() => nano::App.Map.MapSettingsStore.LoadMapSettings();
        protected override void SaveSettings(MapLoadSettings s) => nano::App.Map.MapSettingsStore.SaveMapSettings(s);
        protected override Form NewForm(MapLoadSettings s) => new nano::RastrNet.Ui.MapLoadForm(s, s.LastProvider);

        protected override void RunMapLoad(MapService service) =>
            typeof(nano::App.Map.MapCommands).GetMethod("RunMapLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new nano::App.Map.MapCommands(), new object[] { service });

        protected override List<(string Group, double MinX, double MinY, double MaxX, double MaxY)> Rasters()
        {
            var list = new List<(string, double, double, double, double)>();
            var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
                if (!nod.Contains("RASTRNET_GROUPS")) return list;
                foreach (var g in (Teigha.DatabaseServices.DBDictionary)tr.GetObject(nod.GetAt("RASTRNET_GROUPS"), Teigha.DatabaseServices.OpenMode.ForRead))
                    foreach (Teigha.DatabaseServices.TypedValue tv in ((Teigha.DatabaseServices.Xrecord)tr.GetObject(g.Value, Teigha.DatabaseServices.OpenMode.ForRead)).Data)
                    {
                        var e = ((Teigha.DatabaseServices.RasterImage)tr.GetObject((Teigha.DatabaseServices.ObjectId)tv.Value, Teigha.DatabaseServices.OpenMode.ForRead)).GeometricExtents;
                        list.Add((g.Key, e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y));
                    }
            }
            return list;
        }
    }

    public sealed class AcadMapLoadTests : MapLoadJobs
    {
        protected override StringWriter Open(string drawing, string input)
        {
            AutoCadHost.Host.Run(typeof(acad::Basemap.RastrCommands).Assembly, drawing, "");
            return SetCommandLine(typeof(Autodesk.AutoCAD.ApplicationServices.Document).Assembly, "Autodesk.AutoCAD.ApplicationServices", input);
        }

        protected override MapLoadSettings LoadSettings() => acad::Basemap.MapSettingsStore.LoadSettings();
        protected override void SaveSettings(MapLoadSettings s) => acad::Basemap.MapSettingsStore.SaveSettings(s);
        protected override Form NewForm(MapLoadSettings s) => new acad::RastrNet.Ui.MapLoadForm(s, s.LastProvider);

        protected override void RunMapLoad(MapService service) =>
            typeof(acad::Basemap.RastrCommands).GetMethod("OpenMapWindow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new acad::Basemap.RastrCommands(), new object[] { service });

        protected override List<(string Group, double MinX, double MinY, double MaxX, double MaxY)> Rasters()
        {
            var list = new List<(string, double, double, double, double)>();
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (!nod.Contains("RASTRNET_GROUPS")) return list;
                foreach (var g in (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(nod.GetAt("RASTRNET_GROUPS"), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                    foreach (Autodesk.AutoCAD.DatabaseServices.TypedValue tv in ((Autodesk.AutoCAD.DatabaseServices.Xrecord)tr.GetObject(g.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Data)
                    {
                        var e = ((Autodesk.AutoCAD.DatabaseServices.RasterImage)tr.GetObject((Autodesk.AutoCAD.DatabaseServices.ObjectId)tv.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).GeometricExtents;
                        list.Add((g.Key, e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y));
                    }
            }
            return list;
        }
    }
}
