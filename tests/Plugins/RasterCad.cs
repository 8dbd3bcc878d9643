extern alias nano;
extern alias acad;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    /// <summary>One raster image of the active drawing as the tests read it.</summary>
    public struct Img
    {
        public string File; public double X0, Y0, X1, Y1, StepX; public bool Shown;
        public string Id;
    }

    /// <summary>The two host flavours for raster jobs: run a session, open the licence gate as its own cache does, read the drawing.</summary>
    public sealed class RasterCad
    {
        public Assembly Plugin;
        public Func<string, string, string> Run;
        Type gate;
        string appFolder;
        public Func<List<Img>> Rasters;
        /// <summary>The values of the Xrecord at NOD[dict][key], or null where there is none.</summary>
        public Func<string, string, List<string>> Record;
        public List<string> GroupIds(string group) => Record("RASTRNET_GROUPS", group) ?? new List<string>();
        public Func<string[]> Implied;
        public Func<object> Frame;
        public Action<short> SetFrame;

        public static RasterCad Get(string flavour) => flavour == "nano" ? Nano : Acad;

        static readonly RasterCad Nano = new RasterCad
        {
            Plugin = typeof(nano::App.Map.RasterInserter).Assembly,
            Run = (dwg, input) => NanoCadHost.Host.Run(Nano.Plugin, dwg, input),
            gate = typeof(nano::App.Map.LicenseGate),
            appFolder = "Rastr_net_Nano",
            Rasters = () =>
            {
                var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                    return ((Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(((Teigha.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead))[Teigha.DatabaseServices.BlockTableRecord.ModelSpace], Teigha.DatabaseServices.OpenMode.ForRead))
                        .Cast<Teigha.DatabaseServices.ObjectId>().Select(id => tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)).OfType<Teigha.DatabaseServices.RasterImage>()
                        .Select(r => new Img { File = ((Teigha.DatabaseServices.RasterImageDef)tr.GetObject(r.ImageDefId, Teigha.DatabaseServices.OpenMode.ForRead)).SourceFileName, X0 = r.GeometricExtents.MinPoint.X, Y0 = r.GeometricExtents.MinPoint.Y, X1 = r.GeometricExtents.MaxPoint.X, Y1 = r.GeometricExtents.MaxPoint.Y, StepX = r.Orientation.Xaxis.X, Shown = r.ShowImage, Id = r.ObjectId.ToString() }).ToList();
            },
            Record = (dict, key) =>
            {
                var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var nod = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
                    var d = nod.Contains(dict) ? (Teigha.DatabaseServices.DBDictionary)tr.GetObject(nod.GetAt(dict), Teigha.DatabaseServices.OpenMode.ForRead) : null;
                    if (d == null || !d.Contains(key)) return null;
                    return ((Teigha.DatabaseServices.Xrecord)tr.GetObject(d.GetAt(key), Teigha.DatabaseServices.OpenMode.ForRead)).Data.Cast<Teigha.DatabaseServices.TypedValue>().Select(v => v.Value.ToString()).ToList();
                }
            },
            Implied = () => ((Teigha.DatabaseServices.ObjectId[])ImpliedField(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor)).Select(i => i.ToString()).ToArray(),
            Frame = () => HostMgd.ApplicationServices.Application.GetSystemVariable("IMAGEFRAME"),
            SetFrame = v => HostMgd.ApplicationServices.Application.SetSystemVariable("IMAGEFRAME", v),
        };

        static readonly RasterCad Acad = new RasterCad
        {
            Plugin = typeof(acad::Basemap.RasterInserter).Assembly,
            Run = (dwg, input) => AutoCadHost.Host.Run(Acad.Plugin, dwg, input),
            gate = typeof(acad::Basemap.LicenseGate2),
            appFolder = "Rastr_net_Acad",
            Rasters = () =>
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                    return ((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(((Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                        .Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>().Select(id => tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).OfType<Autodesk.AutoCAD.DatabaseServices.RasterImage>()
                        .Select(r => new Img { File = ((Autodesk.AutoCAD.DatabaseServices.RasterImageDef)tr.GetObject(r.ImageDefId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).SourceFileName, X0 = r.GeometricExtents.MinPoint.X, Y0 = r.GeometricExtents.MinPoint.Y, X1 = r.GeometricExtents.MaxPoint.X, Y1 = r.GeometricExtents.MaxPoint.Y, StepX = r.Orientation.Xaxis.X, Shown = r.ShowImage, Id = r.ObjectId.ToString() }).ToList();
            },
            Record = (dict, key) =>
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var nod = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var d = nod.Contains(dict) ? (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(nod.GetAt(dict), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) : null;
                    if (d == null || !d.Contains(key)) return null;
                    return ((Autodesk.AutoCAD.DatabaseServices.Xrecord)tr.GetObject(d.GetAt(key), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Data.Cast<Autodesk.AutoCAD.DatabaseServices.TypedValue>().Select(v => v.Value.ToString()).ToList();
                }
            },
            Implied = () => ((Autodesk.AutoCAD.DatabaseServices.ObjectId[])ImpliedField(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor)).Select(i => i.ToString()).ToArray(),
            Frame = () => Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("IMAGEFRAME"),
            SetFrame = v => Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("IMAGEFRAME", v),
        };

        static object ImpliedField(object editor) => editor.GetType().GetField("Implied", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(editor);

        /// <summary>
        /// Behind the gate: the gate's own positive cache, with a placeholder (empty, never a key) at the key path
        /// in a private config folder, so its key-file presence check holds; the key check itself is never passed.
        /// </summary>
        public IDisposable OpenGate()
        {
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string home = Path.Combine(Path.GetTempPath(), "rn_gate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, appFolder));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            File.WriteAllText(Path.Combine(home, appFolder, "RegistrationKey.KadRegKey"), "");
            var f = BindingFlags.Static | BindingFlags.NonPublic;
            gate.GetField("cachedResult", f).SetValue(null, (bool?)true);
            gate.GetField("cachedAt", f).SetValue(null, DateTime.UtcNow);
            return new Undo(() =>
            {
                gate.GetMethod("ResetCache").Invoke(null, null);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                Directory.Delete(home, true);
            });
        }

        sealed class Undo : IDisposable
        {
            readonly Action a; public Undo(Action a) { this.a = a; }
            public void Dispose() => a();
        }

        /// <summary>A PNG of w×h px with its .pgw world file (A, D, B, E, C, F).</summary>
        public static string Png(string dir, string name, int w, int h, params double[] world)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            using (var b = new Bitmap(w, h)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.SeaGreen); b.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
            File.WriteAllLines(Path.ChangeExtension(path, ".pgw"), world.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            return path;
        }

        /// <summary>
        /// Answers the modal windows the commands open, in order: a file dialog gets the names typed into its
        /// "File name" box and its Open button pressed; a message box gets the button with that text pressed.
        /// </summary>
        public static IDisposable Dialogs(params string[] answers)
        {
            var queue = new Queue<string>(answers);
            var seen = new HashSet<Form>();
            EventHandler idle = (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (form == null || !form.Visible || !seen.Add(form) || queue.Count == 0) return;
                string answer = queue.Dequeue();
                var name = form.Controls.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                if (name != null)
                {
                    // The test's own folder is opened first: the dialog refuses names while it stands in a folder that is
                    // gone (Mono keeps the last one, e.g. an earlier test's), and that folder holds no images to preview.
                    name.Text = AppDomain.CurrentDomain.BaseDirectory;
                    ((Button)form.AcceptButton).PerformClick();
                    name.Text = answer;
                    ((Button)form.AcceptButton).PerformClick();
                }
                else form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer).PerformClick();
            };
            Application.Idle += idle;
            return new Undo(() => Application.Idle -= idle);
        }

        /// <summary>
        /// Runs the session while a timer plays the windows it opens, in order: each step waits for a visible open form it
        /// accepts, then acts on it outside the tick (Mono does not tick a timer again inside its own Tick, e.g. in a dialog
        /// opened there). After 30 s every open form is closed so that a stuck script fails instead of hanging.
        /// </summary>
        public static void Play(Action run, params (Func<Form, bool> on, Action<Form> act)[] steps)
        {
            var queue = new Queue<(Func<Form, bool> on, Action<Form> act)>(steps);
            var clock = Stopwatch.StartNew();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    if (clock.Elapsed > TimeSpan.FromSeconds(30))
                        foreach (Form open in Application.OpenForms.Cast<Form>().Reverse().ToList()) open.Close();
                    Form f = queue.Count == 0 ? null : Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && queue.Peek().on(x));
                    if (f == null) return;
                    Action<Form> act = queue.Dequeue().act;
                    f.BeginInvoke(new Action(() => act(f)));
                };
                timer.Start();
                run();
            }
            Assert.Empty(queue);
        }

        public static bool IsMessageBox(Form f) => f.GetType().Name == "MessageBoxForm";

        public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>The repository's root, seen from the test assembly in tests/bin/Debug/net48.</summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string services;

        /// <summary>The map servers and AI service stand-in (stubs/Services, AI key sk-test) as a child process on a free port, once per run: its root URL.</summary>
        public static string Services()
        {
            if (services != null) return services;
            int port = FreePort();
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs/Services/bin/Debug/net48/services.exe")}\" {port} sk-test") { UseShellExecute = false, RedirectStandardOutput = true });
            EventHandler stop = (s, e) => { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
            p.StandardOutput.ReadLine();
            System.Threading.Tasks.Task.Run(() => p.StandardOutput.ReadToEnd());   // its request log, read so that it never blocks
            return services = $"http://127.0.0.1:{port}";
        }

        /// <summary>Runs the UI message loop a while, as the host does between commands (deferred selections land then).</summary>
        public static void Pump(int ms = 600)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }
    }
}
