extern alias acad;
extern alias nano;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GlyphRendering;
using Xunit;
using A = acad::Basemap;
using ADb = Autodesk.AutoCAD.DatabaseServices;
using N = nano::App.Map;
using NDb = Teigha.DatabaseServices;

namespace RastrNet.Tests.Plugins
{
    /// <summary>Jobs P5, P9–P11 of both hosts: the code behind the licence gate; dialogs are played by a timer.</summary>
    public class HubTests
    {
        /// <summary>What the tests need of one host: the command class, the drawing and its rasters.</summary>
        public sealed class Kit
        {
            public Type Commands;
            public Action<string, string, TextWriter> Open;
            public Action<string, double, double, double, double, string> Insert;
            public Action Flush, SaveMapLoad;
            public Func<bool[]> Shown;
            public Func<string, int> Members;
            public Func<string, bool> HasRecord;
            public string LoadAi, SaveAi, Clean, Toggle, RstzDiag, Verbose, NativeDiag, LicenseDiag;
        }

        static readonly Dictionary<string, Kit> Kits = new Dictionary<string, Kit>
        {
            ["nano"] = new Kit
            {
                Commands = typeof(N.MapCommands),
                Open = (dwg, input, w) => NanoCadHost.Host.Run(typeof(N.MapCommands).Assembly, dwg, new StringReader(input), w, true),
                Insert = (png, x1, y1, x2, y2, g) => N.RasterInserter.InsertRaster(png, x1, y1, x2, y2, g),
                Flush = N.RasterGroupManager.FlushPendingAssignments,
                SaveMapLoad = () => N.MapSettingsStore.SaveMapSettings(RastrNet.Core.Settings.MapLoadSettings.Defaults()),
                Shown = () => NRead((tr, db) => NSpace(tr, db).Select(id => tr.GetObject(id, NDb.OpenMode.ForRead, true)).OfType<NDb.RasterImage>().Where(r => !r.IsErased).Select(r => r.ShowImage).ToArray()),
                Members = g => NRead((tr, db) => NEntry(tr, db, "RASTRNET_GROUPS", g) is NDb.Xrecord x ? x.Data.AsArray().Count(v => v.TypeCode == 340) : -1),
                HasRecord = key => NRead((tr, db) => NEntry(tr, db, "RastrNet", key) != null),
                LoadAi = "LoadAiSettings", SaveAi = "SaveAiSettings", Clean = "CleanKey", Toggle = "ProcessGroup",
                RstzDiag = "RasterizeDiag", Verbose = "ToggleVerbose", NativeDiag = "NativeDiag", LicenseDiag = "LicenseDiag",
            },
            ["acad"] = new Kit
            {
                Commands = typeof(A.RastrCommands),
                Open = (dwg, input, w) => AutoCadHost.Host.Run(typeof(A.RastrCommands).Assembly, dwg, new StringReader(input), w, true),
                Insert = (png, x1, y1, x2, y2, g) => A.RasterInserter.InsertRaster(png, x1, y1, x2, y2, g),
                Flush = A.GroupManager.FlushPending,
                SaveMapLoad = () => A.MapSettingsStore.SaveSettings(RastrNet.Core.Settings.MapLoadSettings.Defaults()),
                Shown = () => ARead((tr, db) => ASpace(tr, db).Select(id => tr.GetObject(id, ADb.OpenMode.ForRead, true)).OfType<ADb.RasterImage>().Where(r => !r.IsErased).Select(r => r.ShowImage).ToArray()),
                Members = g => ARead((tr, db) => AEntry(tr, db, "RASTRNET_GROUPS", g) is ADb.Xrecord x ? x.Data.AsArray().Count(v => v.TypeCode == 340) : -1),
                HasRecord = key => ARead((tr, db) => AEntry(tr, db, "RastrNet", key) != null),
                LoadAi = "AIQ_LoadSettings", SaveAi = "AIQ_SaveSettings", Clean = "Rstr_Cln_Execute", Toggle = "Rstr_Rstz_Run",
                RstzDiag = "RunRasterizeDiagnostics", Verbose = "ToggleVerbose", NativeDiag = "RunNativeDiagnostics", LicenseDiag = "RunLicenseDiagnostics",
            },
        };

        static T NRead<T>(Func<NDb.Transaction, NDb.Database, T> read)
        {
            NDb.Database db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using (NDb.Transaction tr = db.TransactionManager.StartTransaction()) return read(tr, db);
        }

        static IEnumerable<NDb.ObjectId> NSpace(NDb.Transaction tr, NDb.Database db) =>
            (NDb.BlockTableRecord)tr.GetObject(((NDb.BlockTable)tr.GetObject(db.BlockTableId, NDb.OpenMode.ForRead))[NDb.BlockTableRecord.ModelSpace], NDb.OpenMode.ForRead);

        static NDb.DBObject NEntry(NDb.Transaction tr, NDb.Database db, string dict, string key)
        {
            var nod = (NDb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, NDb.OpenMode.ForRead);
            if (!nod.Contains(dict)) return null;
            var d = (NDb.DBDictionary)tr.GetObject(nod.GetAt(dict), NDb.OpenMode.ForRead);
            return d.Contains(key) ? tr.GetObject(d.GetAt(key), NDb.OpenMode.ForRead) : null;
        }

        static T ARead<T>(Func<ADb.Transaction, ADb.Database, T> read)
        {
            ADb.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (ADb.Transaction tr = db.TransactionManager.StartTransaction()) return read(tr, db);
        }

        static IEnumerable<ADb.ObjectId> ASpace(ADb.Transaction tr, ADb.Database db) =>
            (ADb.BlockTableRecord)tr.GetObject(((ADb.BlockTable)tr.GetObject(db.BlockTableId, ADb.OpenMode.ForRead))[ADb.BlockTableRecord.ModelSpace], ADb.OpenMode.ForRead);

        static ADb.DBObject AEntry(ADb.Transaction tr, ADb.Database db, string dict, string key)
        {
            var nod = (ADb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, ADb.OpenMode.ForRead);
            if (!nod.Contains(dict)) return null;
            var d = (ADb.DBDictionary)tr.GetObject(nod.GetAt(dict), ADb.OpenMode.ForRead);
            return d.Contains(key) ? tr.GetObject(d.GetAt(key), ADb.OpenMode.ForRead) : null;
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Cln_RemovesExactlyTheCheckedData(string host)
        {
            Kit k = Kits[host];
            string dir = NewDir(), raster = Path.Combine(dir, "plan_raster");
            k.Open(Path.Combine(dir, "plan.dwg"), "", new StringWriter());
            k.Insert(Png(Path.Combine(raster, "n.png"), 20, 10), 0, 0, 20, 10, "RSTR_NSPD");
            k.Insert(Png(Path.Combine(raster, "g.png"), 20, 10), 0, 10, 20, 20, "RSTR_GOOGLE");
            k.Flush();
            k.SaveMapLoad();
            foreach (string wf in new[] { "n.pgw", "g.pgw" }) File.WriteAllText(Path.Combine(raster, wf), "1\n0\n0\n-1\n0.5\n9.5\n");

            var clean = (Form)Activator.CreateInstance(k.Commands.Assembly.GetType("RastrNet.Ui.FrmClean"));
            Play(() => clean.ShowDialog(),
                (f => f == clean, f =>
                {
                    var list = Get<CheckedListBox>(f, "_clb");
                    list.SetItemChecked(list.Items.IndexOf("Растры группы «Google»"), false);
                    Get<CheckBox>(f, "_chkDelete").Checked = true;
                    Get<Button>(f, "_btnClean").PerformClick();
                }),
                (IsMessageBox, f => f.DialogResult = DialogResult.Yes));

            object cmds = Activator.CreateInstance(k.Commands);
            int total = ((IEnumerable<string>)clean.GetType().GetProperty("SelectedKeys").GetValue(clean)).Sum(key => (int)Call(cmds, k.Clean, key, true));
            Assert.Equal(3, total);
            Assert.Equal(new[] { true }, k.Shown());
            Assert.Equal(0, k.Members("RSTR_NSPD"));
            Assert.Equal(1, k.Members("RSTR_GOOGLE"));
            Assert.False(k.HasRecord("MapLoad"));
            Assert.Equal(new[] { "g.png" }, Directory.GetFiles(raster).Select(Path.GetFileName));
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void AiqSettings_OpenWithDefaults_SaveJson_ReadBack_ListSessions(string host)
        {
            Kit k = Kits[host];
            WithConfigHome(() =>
            {
                var settings = (DataSource)Call(k.Commands, k.LoadAi);
                string endpoint = Services();
                DataItem session = new ChatProvider().FetchItem(new DataSource { Endpoint = endpoint, ApiKey = "sk-test" }, null).Result;
                var form = (Form)Activator.CreateInstance(k.Commands.Assembly.GetType("RastrNet.Ui.FrmAiqSettings"), settings);
                Play(() => form.ShowDialog(),
                    (f => f == form, f =>
                    {
                        Assert.Equal("https://dashscope-intl.aliyuncs.com/compatible-mode/v1", Get<TextBox>(f, "_txtEndpoint").Text);
                        Get<TextBox>(f, "_txtEndpoint").Text = endpoint;
                        Get<TextBox>(f, "_txtApiKey").Text = "sk-test";
                        Get<Button>(f, "_btnLoadChats").PerformClick();
                    }),
                    (f => f.Text == "Выберите чат", f =>
                    {
                        var list = f.Controls.OfType<ListBox>().Single();
                        list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(session.Id));
                        f.Controls.OfType<Button>().Single().PerformClick();
                    }),
                    (f => f == form && Get<TextBox>(f, "_txtChatId").Text == session.Id, f => Get<Button>(f, "_btnOk").PerformClick()));
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Call(k.Commands, k.SaveAi, settings);

                var again = (DataSource)Call(k.Commands, k.LoadAi);
                Assert.Equal(new object[] { endpoint, "sk-test", session.Id, "qwen-vl-max", 0.2, 2048 },
                    new object[] { again.Endpoint, again.ApiKey, again.ChatId, again.ModelName, again.Temperature, again.MaxTokens });
            });
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void AiqSettings_LoadChatsFromSilentEndpoint_ShowsFormError(string host)
        {
            var settings = new DataSource { Endpoint = "http://127.0.0.1:" + FreePort() + "/v1", ApiKey = "sk-test", Temperature = 1, MaxTokens = 64 };
            var form = (Form)Activator.CreateInstance(Kits[host].Commands.Assembly.GetType("RastrNet.Ui.FrmAiqSettings"), settings);
            string error = null;
            Play(() => form.ShowDialog(),
                (f => f == form, f => Get<Button>(f, "_btnLoadChats").PerformClick()),
                (IsMessageBox, f => { error = Get<string>(f, "msgbox_text"); f.Close(); }),
                (f => f == form, f => f.Close()));
            Assert.StartsWith("Не удалось загрузить чаты: ", error);
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Diagnostics_Verbose_Native_RstzGridAndLayers_License(string host)
        {
            Kit k = Kits[host];
            string dir = NewDir();
            var output = new StringWriter();
            k.Open(Path.Combine(dir, "plan.dwg"), "LINE\n5,5\n15,15\n\n", output);
            k.Insert(Png(Path.Combine(dir, "a.png"), 200, 100), 1000, 2000, 1200, 2100, null);
            k.Insert(Png(Path.Combine(dir, "b.png"), 100, 100), 1200, 2000, 1250, 2050, null);
            object cmds = Activator.CreateInstance(k.Commands);
            foreach (string c in new[] { k.Verbose, k.RstzDiag, k.NativeDiag, k.LicenseDiag, k.Verbose }) Call(cmds, c);

            string text = output.ToString();
            Assert.Contains("Подробный вывод ВКЛЮЧЁН", text);
            Assert.Contains("\ngrid: 500x200\n  X0=1000.000  pxW=0.500000  Y0=2100.000  pxH=-0.500000", text);
            Assert.Contains("\nlayers with geometry: 1\n  0: 1", text);
            Assert.Contains("last grid: 500x200", text);
            Assert.Contains(RastrNet.Core.NativeMethods.Diag().Split('\n')[0].TrimEnd('\r'), text);
            Assert.Contains("\nIsRegistered = False", text);
            Assert.EndsWith("Тихий режим: в командной строке только важное, подробности в RastrNet_Map_runtime.log", text.TrimEnd());
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void RstzSv_TogglesGroupRstrRstz(string host)
        {
            Kit k = Kits[host];
            string dir = NewDir();
            var output = new StringWriter();
            k.Open(Path.Combine(dir, "plan.dwg"), "", output);
            k.Insert(Png(Path.Combine(dir, "r.png"), 10, 10), 0, 0, 10, 10, "RSTR_RSTZ");
            k.Insert(Png(Path.Combine(dir, "n.png"), 10, 10), 10, 0, 20, 10, "RSTR_NSPD");
            k.Flush();
            object cmds = Activator.CreateInstance(k.Commands);
            Call(cmds, k.Toggle, "Rstrz");
            Assert.Equal(new[] { false, true }, k.Shown());
            Call(cmds, k.Toggle, "Rstrz");
            Assert.Equal(new[] { true, true }, k.Shown());
            Assert.Matches("Скрыто: [0-9]+ растр\\(ов\\) 'RSTR_RSTZ'", output.ToString());
        }

        [Fact]
        public void ChatProvider_SendsImageToService_AndSurfacesRefusedKey()
        {
            var good = new DataSource { Endpoint = Services(), ApiKey = "sk-test", ModelName = "qwen-vl-max", Temperature = 0.2, MaxTokens = 2048 };
            var provider = new ChatProvider();
            DataItem session = provider.A(good, null, CancellationToken.None).Result;
            byte[] png;
            using (var b = new Bitmap(8, 8))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 2, 2, 4, 4); }
                b.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            Assert.EndsWith("POLYGON((2 2, 6 2, 6 6, 2 6, 2 2))", provider.SendAsync(good, session, "контур", png, CancellationToken.None).Result);
            Assert.Same(session, provider.A(good, session.Id, CancellationToken.None).Result);

            var bad = new DataSource { Endpoint = good.Endpoint, ApiKey = "sk-wrong-key", Temperature = 0.2, MaxTokens = 64 };
            var ex = Assert.Throws<AggregateException>(() => provider.SendAsync(bad, session, "контур", png, CancellationToken.None).Result);
            Assert.StartsWith("HTTP 401 Unauthorized: Incorrect API key provided: sk-***key.", ex.InnerException.Message);
        }

        // ── helpers ──

        /// <summary>Shows a dialog while a timer plays the steps in order: each waits for a visible open form it accepts,
        /// then acts on it outside the tick (Mono does not tick a timer again inside its own Tick, e.g. in a dialog opened there).
        /// After 30 s every open form is closed so that a stuck script fails instead of hanging.</summary>
        static void Play(Func<DialogResult> show, params (Func<Form, bool> on, Action<Form> act)[] steps)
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
                show();
            }
            Assert.Empty(queue);
        }

        static bool IsMessageBox(Form f) => f.GetType().Name == "MessageBoxForm";

        static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>Calls a (private) method of a type (static) or of an instance, matched by name and argument count.</summary>
        static object Call(object target, string name, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(x => x.Name == name && x.GetParameters().Length == args.Length && x.GetParameters().All(p => !p.ParameterType.IsByRef));
            try { return m.Invoke(m.IsStatic ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hub_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Png(string path, int w, int h)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>%APPDATA% (Mono: $XDG_CONFIG_HOME) in a fresh folder for the action.</summary>
        static void WithConfigHome(Action action)
        {
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());
            try { action(); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string endpoint;

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The AI service stand-in (stubs/Services, key sk-test), run once in this process on a background thread.</summary>
        static string Services()
        {
            if (endpoint != null) return endpoint;
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Services/bin/Debug/net48/services.exe"));
            MethodInfo main = Assembly.LoadFrom(exe).GetType("Services.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            int port = FreePort();
            new Thread(() => main.Invoke(null, new object[] { new[] { port.ToString(), "sk-test" } })) { IsBackground = true }.Start();
            for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
            return endpoint = $"http://127.0.0.1:{port}/v1";
        }
    }
}
