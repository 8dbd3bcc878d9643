extern alias nano;
extern alias acad;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using GlyphRendering;
using Xunit;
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
            public string Run, Draw;
            public Action<string> Open;
            public Action<string, double, double, double, double> Insert;
            public Func<object> Editor, Db;
            public Func<List<(bool Closed, string Xy)>> Polylines;
        }

        static readonly Dictionary<string, Kit> Kits = new Dictionary<string, Kit>
        {
            ["nano"] = new Kit
            {
                Commands = typeof(nano::App.Map.MapCommands), Run = "RunAiq", Draw = "DrawWkt",
                Open = dwg => NanoCadHost.Host.Run(typeof(nano::App.Map.MapCommands).Assembly, dwg, ""),
                Insert = (png, x1, y1, x2, y2) => nano::App.Map.RasterInserter.InsertRaster(png, x1, y1, x2, y2),
                Editor = () => HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor,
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
                Commands = typeof(acad::Basemap.RastrCommands), Run = "AIQ_Run", Draw = "AIQ_DrawWkt",
                Open = dwg => AutoCadHost.Host.Run(typeof(acad::Basemap.RastrCommands).Assembly, dwg, ""),
                Insert = (png, x1, y1, x2, y2) => acad::Basemap.RasterInserter.InsertRaster(png, x1, y1, x2, y2),
                Editor = () => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor,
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

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Aiq_DrawsServicePolygonOverRastersDarkArea_RefusedKeyDrawsNothing(string host)
        {
            Kit k = Kits[host];
            string dir = Path.Combine(Path.GetTempPath(), "aiq_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            k.Open(Path.Combine(dir, "plan.dwg"));
            string png = Path.Combine(dir, "nspd.png");
            using (var b = new Bitmap(100, 100))
            {
                using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.White); g.FillRectangle(Brushes.DarkRed, 20, 30, 50, 50); }
                b.Save(png, ImageFormat.Png);
            }
            k.Insert(png, 1000, 2000, 1200, 2200);

            var refused = Chat(() => Call(k.Commands, k.Run, k.Editor(), 1000.0, 2000.0, 1200.0, 2200.0, Settings("sk-wrong-key")));
            Assert.StartsWith("Ошибка: HTTP 401", refused.Status);
            Assert.Empty(k.Polylines());

            var done = Chat(() => Call(k.Commands, k.Run, k.Editor(), 1000.0, 2000.0, 1200.0, 2200.0, Settings("sk-test")));
            Assert.Equal(new Size(100, 100), done.Image);
            var (closed, xy) = Assert.Single(k.Polylines());
            Assert.True(closed);
            double[] v = xy.Split(' ', ',').Select(double.Parse).ToArray();
            double[] xs = v.Where((_, i) => i % 2 == 0).ToArray(), ys = v.Where((_, i) => i % 2 == 1).ToArray();
            // Pixels x 20..69, y 30..79 of a 2-unit pixel grid whose top left is (1000, 2200).
            Assert.Equal(new[] { 1040.0, 1140, 2040, 2140 }, new[] { xs.Min(), xs.Max(), ys.Min(), ys.Max() }, new Near(2.5));
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void DrawWkt_PolygonWithHole_KeepsBothRings_MappedThroughGeotransform(string host)
        {
            Kit k = Kits[host];
            k.Open(Path.Combine(Path.GetTempPath(), "aiq_wkt.dwg"));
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
            public int GetHashCode(double d) => 0;
        }

        /// <summary>
        /// Runs the start while a timer plays FrmAiqChat: once the chat is open, Send; the reply's question gets Yes;
        /// an error in the status (or 30 s) closes the form. Send is posted, not run inside the tick: a reply that comes at once
        /// opens its message box from the click, and the timer does not tick again until its tick handler returns.
        /// Returns the last status and the size of the picture shown.
        /// </summary>
        static (string Status, Size Image) Chat(Action run)
        {
            string status = null;
            Size image = default;
            bool sent = false;
            var clock = Stopwatch.StartNew();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                    if (f?.GetType().Name == "MessageBoxForm") { f.DialogResult = DialogResult.Yes; return; }
                    if (f?.GetType().Name != "FrmAiqChat") return;
                    status = Get<Label>(f, "_lblStatus").Text;
                    image = Get<PictureBox>(f, "_picRaster").Image?.Size ?? default;
                    if (status.StartsWith("Ошибка") || clock.Elapsed > TimeSpan.FromSeconds(30)) f.Close();
                    else if (status.StartsWith("Чат:") && !sent) { sent = true; f.BeginInvoke((Action)Get<Button>(f, "_btnSend").PerformClick); }
                };
                timer.Start();
                run();
            }
            return (status, image);
        }

        static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        static object Call(Type t, string name, params object[] args)
        {
            MethodInfo m = t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static DataSource Settings(string key) => new DataSource { Endpoint = Services(), ApiKey = key, ModelName = "qwen-vl-max" };

        static string endpoint;

        /// <summary>The AI service stand-in (stubs/Services, key sk-test) as a child process on a free port, once per run.</summary>
        static string Services()
        {
            if (endpoint != null) return endpoint;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Services/bin/Debug/net48/services.exe"));
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} sk-test") { UseShellExecute = false, RedirectStandardOutput = true });
            EventHandler stop = (s, e) => { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
            p.StandardOutput.ReadLine();
            return endpoint = $"http://127.0.0.1:{port}/v1";
        }
    }
}
