// Stand-in for the CAD host program (nanoCAD / AutoCAD), not the real host: its command line.
// `mono <host>.exe <plugin.dll> [drawing]` loads the plugin, runs its IExtensionApplication.Initialize once,
// then reads commands and prompt answers from stdin; text sent with SendStringToExecute is read first.
using System.IO;
using System.Reflection;
#if NANOCAD
using Teigha.Runtime;
namespace NanoCadHost
#else
using Autodesk.AutoCAD.Runtime;
namespace AutoCadHost
#endif
{
    public static class Host
    {
        static readonly Dictionary<Assembly, Dictionary<string, MethodInfo>> commands = new Dictionary<Assembly, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: mono " + Path.GetFileName(typeof(Host).Assembly.Location) + " <plugin.dll> [drawing]"); return 2; }
            Run(Assembly.LoadFrom(args[0]), args.Length > 1 ? args[1] : null, Console.In, Console.Out, Console.IsInputRedirected);
            return 0;
        }

        /// <summary>Runs a session over the given text and returns what the command line printed.</summary>
        public static string Run(Assembly plugin, string drawing, string input)
        {
            var output = new StringWriter();
            Run(plugin, drawing, new StringReader(input), output, true);
            return output.ToString();
        }

        /// <summary>Opens a new document named <paramref name="drawing"/>, loads the plugin (Initialize runs once per process) and runs commands until the input ends.</summary>
        public static void Run(Assembly plugin, string drawing, TextReader input, TextWriter output, bool echo)
        {
            CommandLine.Current = new CommandLine(input, output, echo);
            Application.DocumentManager.MdiActiveDocument = new Document(drawing);
            Load(plugin);
            var line = CommandLine.Current;
            while (true)
            {
                line.Write("\nCommand: ");
                string name = line.ReadAnswer();
                if (name == null) break;
                name = name.Trim().TrimStart('_', '.');
                if (name.Length > 0) Execute(plugin, name);
            }
            line.Write("\n");
        }

        static void Load(Assembly plugin)
        {
            if (commands.ContainsKey(plugin)) return;
            Type[] types;
            try { types = plugin.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var table = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>()) table[a.GlobalName] = m;
            commands[plugin] = table;
            var app = plugin.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type
                      ?? types.FirstOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            if (app != null) Guard(() => ((IExtensionApplication)Instance(app)).Initialize());
        }

        static object Instance(Type type)
        {
            if (!instances.TryGetValue(type, out var o)) instances[type] = o = Activator.CreateInstance(type, true);
            return o;
        }

        static void Execute(Assembly plugin, string name)
        {
            if (commands[plugin].TryGetValue(name, out var m))
                Guard(() => m.Invoke(m.IsStatic ? null : Instance(m.DeclaringType), null));
            else if (HostCommands.TryGetValue(name, out var builtin))
                Guard(builtin);
            else
                CommandLine.Current.Write("\nUnknown command \"" + name.ToUpperInvariant() + "\".  Press F1 for help.");
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (System.Exception ex)
            {
                var e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                CommandLine.Current.Write("\nUnhandled exception: " + e);
            }
        }

        static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;
        static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        static readonly Dictionary<string, Action> HostCommands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
        {
            ["LINE"] = () =>
            {
                var p = Ed.GetPoint("\nSpecify first point: ");
                for (var q = p; q.Status == PromptStatus.OK; p = q)
                    if ((q = Ed.GetPoint("\nSpecify next point: ")).Status == PromptStatus.OK) Append(new Line(p.Value, q.Value));
            },
            ["PLINE"] = () =>
            {
                var pl = new Polyline();
                var o = new PromptPointOptions("\nSpecify start point: ");
                for (var r = Ed.GetPoint(o); r.Status == PromptStatus.OK || r.Status == PromptStatus.Keyword; r = Ed.GetPoint(o))
                {
                    if (r.Status == PromptStatus.Keyword) { pl.Closed = true; break; }
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(r.Value.X, r.Value.Y), 0, 0, 0);
                    o = new PromptPointOptions("\nSpecify next point or [Close]: ");
                    if (pl.NumberOfVertices > 2) o.Keywords.Add("Close");
                }
                if (pl.NumberOfVertices > 1) Append(pl);
            },
            ["TEXT"] = () =>
            {
                var p = Ed.GetPoint("\nSpecify start point of text: ");
                if (p.Status != PromptStatus.OK) return;
                var h = Ed.GetDouble(new PromptDoubleOptions("\nSpecify height <2.5000>: ") { UseDefaultValue = true, DefaultValue = 2.5 });
                if (h.Status != PromptStatus.OK) return;
                var s = Ed.GetString("\nEnter text: ");
                if (s.Status == PromptStatus.OK && s.StringResult.Length > 0) Append(new DBText { Position = p.Value, Height = h.Value, TextString = s.StringResult });
            },
            ["ROTATE"] = () =>
            {
                // Only what the tries need: turns the last raster image drawn (the "Last" selection) about a base point.
                var img = Db.ModelSpace.Entities.OfType<RasterImage>().LastOrDefault(e => !e.IsErased);
                var b = Ed.GetPoint("\nSpecify base point: ");
                if (b.Status != PromptStatus.OK) return;
                var a = Ed.GetDouble(new PromptDoubleOptions("\nSpecify rotation angle: "));
                if (a.Status != PromptStatus.OK || img == null) return;
                double r = a.Value * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
                Vector3d Turn(Vector3d v) => new Vector3d(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
                var o = img.Orientation;
                img.Orientation = new CoordinateSystem3d(b.Value + Turn(o.Origin - b.Value), Turn(o.Xaxis), Turn(o.Yaxis));
            },
            ["GROUP"] = () =>
            {
                var s = Ed.GetString("\nEnter a group name: ");
                if (s.Status != PromptStatus.OK || s.StringResult.Length == 0) return;
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var groups = (DBDictionary)tr.GetObject(Db.GroupDictionaryId, OpenMode.ForWrite);
                    var g = new Group(s.StringResult, true);
                    groups.SetAt(s.StringResult, g);
                    tr.AddNewlyCreatedDBObject(g, true);
                    foreach (var id in Ed.Implied) g.Append(id);
                    tr.Commit();
                    CommandLine.Current.Write("\nGroup \"" + s.StringResult + "\" has been created (" + g.NumEntities + " objects).");
                }
            },
            ["CLASSICGROUP"] = () =>
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                    foreach (var e in (DBDictionary)tr.GetObject(Db.GroupDictionaryId, OpenMode.ForRead))
                        CommandLine.Current.Write("\n" + e.Key + "  " + ((Group)tr.GetObject(e.Value, OpenMode.ForRead)).NumEntities);
            },
        };

        static void Append(Entity entity)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                entity.Layer = (string)Application.GetSystemVariable("CLAYER");
                ms.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                tr.Commit();
            }
        }
    }
}
