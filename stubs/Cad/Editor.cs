// Stand-in for the CAD host API (nanoCAD HostMgd.EditorInput / AutoCAD Autodesk.AutoCAD.EditorInput), not the real host:
// the editor prints to the host command line and reads prompt answers from it.
using System.Globalization;
#if NANOCAD
namespace HostMgd.EditorInput
#else
namespace Autodesk.AutoCAD.EditorInput
#endif
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public sealed class KeywordCollection
    {
        readonly List<string> items = new List<string>();
        public string Default { get; set; }
        public void Add(string globalName) => items.Add(globalName);
        /// <summary>An answer picks the keyword it names, or the one it is the only prefix of.</summary>
        internal string Match(string answer)
        {
            var exact = items.FirstOrDefault(k => string.Equals(k, answer, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var pre = items.Where(k => k.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
            return answer.Length > 0 && pre.Count == 1 ? pre[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public sealed class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string text, Point3d value) : base(status, text) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string text, double value) : base(status, text) { Value = value; }
        public double Value { get; }
    }

    public sealed class JigPrompts
    {
        readonly Editor editor;
        internal JigPrompts(Editor editor) { this.editor = editor; }
        public PromptPointResult AcquirePoint(string message) => editor.GetPoint(new PromptPointOptions(message));
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        internal abstract void Update(Editor editor);
    }

    public abstract class DrawJig : Jig
    {
        protected internal abstract bool WorldDraw(WorldDraw draw);
        internal override void Update(Editor editor) => WorldDraw(new WorldDraw());
    }

    public sealed class Editor
    {
        internal Editor(Document document) { Document = document; }
        public Document Document { get; }
        internal ObjectId[] Implied = new ObjectId[0];
        static CommandLine Line => CommandLine.Current;

        public void WriteMessage(string message) => Line.Write(message);
        public void WriteMessage(string format, params object[] args) => Line.Write(string.Format(format, args));

        /// <summary>Prints the prompt and reads answers until one fits: null = EOF (Cancel), "" = Enter.</summary>
        T Ask<T>(PromptOptions options, Func<string, T> parse) where T : PromptResult
        {
            while (true)
            {
                Line.Write(options.Message);
                string answer = Line.ReadAnswer();
                var result = parse(answer);
                if (result != null) return result;
                Line.Write("\nInvalid input.");
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options) => Ask(options, a =>
        {
            if (a == null) return new PromptPointResult(PromptStatus.Cancel, null, default);
            if (a.Length == 0) return new PromptPointResult(PromptStatus.None, "", default);
            var kw = options.Keywords.Match(a);
            if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw, default);
            return TryPoint(a, out var p) ? new PromptPointResult(PromptStatus.OK, null, p) : null;
        });
        /// <summary>The base point only draws the rubber band on screen, so the corner is read as a point.</summary>
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptPointOptions(message));

        public PromptResult GetKeywords(PromptKeywordOptions options) => Ask(options, a =>
        {
            if (a == null) return new PromptResult(PromptStatus.Cancel, null);
            if (a.Length == 0)
                return options.Keywords.Default != null ? new PromptResult(PromptStatus.OK, options.Keywords.Default)
                    : options.AllowNone ? new PromptResult(PromptStatus.None, "") : null;
            var kw = options.Keywords.Match(a);
            return kw != null ? new PromptResult(PromptStatus.OK, kw) : null;
        });

        public PromptResult GetString(string message) => Ask(new PromptKeywordOptions(message), a =>
            new PromptResult(a == null ? PromptStatus.Cancel : PromptStatus.OK, a));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => Ask(options, a =>
            a == null ? new PromptDoubleResult(PromptStatus.Cancel, null, 0)
            : a.Length == 0 ? (options.UseDefaultValue ? new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue) : new PromptDoubleResult(PromptStatus.None, "", 0))
            : double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? new PromptDoubleResult(PromptStatus.OK, a, v) : null);

        internal static bool TryPoint(string text, out Point3d point)
        {
            point = default;
            var parts = text.Split(',');
            var v = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        /// <summary>One answer is one cursor sample: the jig samples it, redraws, and the drag ends there.</summary>
        public PromptResult Drag(Jig jig)
        {
            var status = jig.Sampler(new JigPrompts(this));
            if (status == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            jig.Update(this);
            return new PromptResult(PromptStatus.OK, null);
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => Implied = selectedObjects ?? new ObjectId[0];

        /// <summary>Draws every model-space entity, through the first registered drawable overrule that applies to it.</summary>
        public void Regen()
        {
            var db = Document.Database;
            foreach (var ent in db.ModelSpace.Entities.ToList())
            {
                if (ent.IsErased || !ent.Visible) continue;
                var wd = new WorldDraw();
                wd.SubEntityTraits.TrueColor = new EntityColor(ent.Color);
                wd.SubEntityTraits.LineWeight = ent.LineWeight;
                var rule = !RX.Overrule.Overruling ? null : RX.Overrule.Registered
                    .Where(r => r.Rule is DrawableOverrule && r.Class.Type.IsInstanceOfType(ent)).Select(r => (DrawableOverrule)r.Rule).FirstOrDefault();
                if (rule != null) rule.WorldDraw(ent, wd); else ent.DrawSelf(wd);
            }
            Line.Write("\nRegenerating model.");
        }
    }
}
