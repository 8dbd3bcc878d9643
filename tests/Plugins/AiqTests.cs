/*
 * Runs the Rstr_Aiq command on both CAD hosts. The test loads a raster, opens the licence gate and
 * writes a settings file pointing at a local service. It then drives the chat form through Play
 * and checks the polylines drawn in model space. Kit collects the per-host pieces: the command
 * type, the name of its WKT drawing method, a database getter, and a reader that lists model-space
 * polylines as a closed flag and "x,y" text. A second test calls the drawing method directly by
 * reflection.
 */
extern alias nano;
extern alias acad;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GlyphRendering;
using Xunit;
using static RastrNet.Tests.Plugins.RasterCad;
using ADb = Autodesk.AutoCAD.DatabaseServices;
using NDb = Teigha.DatabaseServices;

namespace RastrNet.Tests.Plugins
{
    /// <summary>P13 Rstr_Aiq on both hosts, behind the licence gate: base map of the window → FrmAiqChat → WKT drawn as polylines.</summary>
    public class AiqTests
    {
        sealed class Kit
        {
            public Type Commands;
            public string Draw;
            public Func<object> Db;
            public Func<List<(bool Closed, string Xy)>> Polylines;
        }

        /// <summary>
        /// Both readers open a transaction, walk model space and keep only Polyline entities,
        /// listing vertices in order.
        /// </summary>
        static readonly Dictionary<string, Kit> Kits = new Dictionary<string, Kit>
        {
            ["nano"] = new Kit
            {
                Commands = typeof(nano::App.Map.MapCommands), Draw = "DrawWkt",
                Db = () => HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database,
                Polylines = () =>
                {
                    var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                        return ((NDb.BlockTableRecord)tr.GetObject(((NDb.BlockTable)tr.GetObject(db.BlockTableId, NDb.OpenMode.ForRead))[NDb.BlockTableRecord.ModelSpace], NDb.OpenMode.ForRead))
                            .Cast<NDb.ObjectId>().Select(id => tr.GetObject(id, NDb.OpenMode.ForRead)).OfType<NDb.Polyline>()
                            .Select(p => (p.Closed, Xy(Enumerable.Range(0, p.NumberOfVertices).Select(i => (p.GetPoint2dAt(i).X, p.GetPoint2dAt(i).Y))))).ToList();
                },
            },
            ["acad"] = new Kit
            {
                Commands = typeof(acad::Basemap.RastrCommands), Draw = "AIQ_DrawWkt",
                Db = () => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database,
                Polylines = () =>
                {
                    var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                        return ((ADb.BlockTableRecord)tr.GetObject(((ADb.BlockTable)tr.GetObject(db.BlockTableId, ADb.OpenMode.ForRead))[ADb.BlockTableRecord.ModelSpace], ADb.OpenMode.ForRead))
                            .Cast<ADb.ObjectId>().Select(id => tr.GetObject(id, ADb.OpenMode.ForRead)).OfType<ADb.Polyline>()
                            .Select(p => (p.Closed, Xy(Enumerable.Range(0, p.NumberOfVertices).Select(i => (p.GetPoint2dAt(i).X, p.GetPoint2dAt(i).Y))))).ToList();
                },
            },
        };

        /// <summary>
        /// Matches the chat form by type name and by the start of its status label text.
        /// </summary>
        static bool IsChat(Form f, string status) => f.GetType().Name == "FrmAiqChat" && Get<Label>(f, "_lblStatus").Text.StartsWith(status);

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Aiq_DrawsServicePolygonOverRastersDarkArea_RefusedKeyDrawsNothing(string host)
        {
            Kit k = Kits[host];
            var cad = RasterCad.Get(host);
            string dir = Path.Combine(Path.GetTempPath(), "aiq_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // 100×100 px at 2 units over 1000..1200 × 2000..2200, dark at pixels x 20..69, y 30..79.
            string png = RasterCad.Png(dir, "nspd.png", 100, 100, 2, 0, 0, -2, 1001, 2199);
            using (var b = new Bitmap(100, 100))
            {
                using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.White); g.FillRectangle(Brushes.DarkRed, 20, 30, 50, 50); }
                b.Save(png, ImageFormat.Png);
            }
            // The session loads the raster, starts Rstr_Aiq and enters the window corners
            // 1000,2000 and 1200,2200.
            const string session = "Rstr_Load_Wrd\nRstr_Aiq\n1000,2000\n1200,2200\n";
            string status = null, output = null;
            Size image = default;
            using (cad.OpenGate())
            {
                string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RastrNet", "aiq-settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                // Each call overwrites the settings file with the local service endpoint and the
                // given API key.
                void Key(string key) => File.WriteAllText(settings, System.Text.Json.JsonSerializer.Serialize(new DataSource { Endpoint = Services() + "/v1", ApiKey = key, ModelName = "qwen-vl-max" }));
                // A rejected key must leave the form showing "Ошибка: HTTP 401" and draw no
                // polyline.
                Key("sk-wrong-key");
                using (RasterCad.Dialogs(png))
                    Play(() => cad.Run(Path.Combine(dir, "plan.dwg"), session),
                        (f => IsChat(f, "Ошибка"), f => { status = Get<Label>(f, "_lblStatus").Text; f.Close(); }));
                Assert.StartsWith("Ошибка: HTTP 401", status);
                Assert.Empty(k.Polylines());

                Key("sk-test");
                // With the accepted key, the test records the picture size, presses send and
                // answers Yes to the message box.
                using (RasterCad.Dialogs(png))
                    Play(() => output = cad.Run(Path.Combine(dir, "plan.dwg"), session),
                        (f => IsChat(f, "Чат:"), f => { image = Get<PictureBox>(f, "_picRaster").Image.Size; Get<Button>(f, "_btnSend").PerformClick(); }),
                        (IsMessageBox, f => f.DialogResult = DialogResult.Yes));
            }

            Assert.Contains("✅ AI: нарисовано полилиний: 1", output);
            Assert.Equal(new Size(100, 100), image);
            var (closed, xy) = Assert.Single(k.Polylines());
            Assert.True(closed);
            // The text alternates x and y, so even indices are x values and odd indices are y
            // values.
            double[] v = xy.Split(' ', ',').Select(double.Parse).ToArray();
            double[] xs = v.Where((_, i) => i % 2 == 0).ToArray(), ys = v.Where((_, i) => i % 2 == 1).ToArray();
            // Pixels x 20..69, y 30..79 of a 2-unit pixel grid whose top left is (1000, 2200).
            Assert.Equal(new[] { 1040.0, 1140, 2040, 2140 }, new[] { xs.Min(), xs.Max(), ys.Min(), ys.Max() }, new Near(2.5));
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void DrawWkt_PolygonWithHole_KeepsBothRings_MappedThroughGeotransform(string host)
        {
            Kit k = Kits[host];
            RasterCad.Get(host).Run(Path.Combine(Path.GetTempPath(), "aiq_wkt.dwg"), "");
            // The geotransform gives x = 500 + 2·px and y = 900 − 2·py, so (10,10) maps to
            // (520,880) and the hole point (4,4) to (508,892). Each ring becomes its own closed
            // polyline, and the repeated closing vertex is dropped, so the rings have 4 and 3
            // points.
            int n = (int)Call(k.Commands, k.Draw, k.Db(), "Контур (WKT, пиксели):\nPOLYGON((0 0, 10 0, 10 10, 0 10, 0 0), (2 2, 4 2, 4 4, 2 2))",
                new double[] { 500, 2, 0, 900, 0, -2 });
            Assert.Equal(2, n);
            Assert.Equal(new[] { (true, "500,900 520,900 520,880 500,880"), (true, "504,896 508,896 508,892") }, k.Polylines());
        }

        // ── helpers ──

        static string Xy(IEnumerable<(double X, double Y)> points) => string.Join(" ", points.Select(p => p.X + "," + p.Y));

        sealed class Near : IEqualityComparer<double>
        {
            readonly double tol; public Near(double tol) { this.tol = tol; }
            public bool Equals(double a, double b) => Math.Abs(a - b) <= tol;
            /// <summary>
            /// The constant hash puts every value in one bucket, so only the tolerance in Equals
            /// decides a match.
            /// </summary>
            public int GetHashCode(double d) => 0;
        }

        static object Call(Type t, string name, params object[] args)
        {
            // Picks the static non-public method with that name and that number of parameters.
            MethodInfo m = t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            // A failure inside the invoked method is rethrown as its inner exception, so the test
            // sees the original exception.
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}
