// Stand-in for the CAD host API (nanoCAD HostMgd.ApplicationServices / AutoCAD Autodesk.AutoCAD.ApplicationServices), not the real host:
// the application, its documents and the command line they print to and read from.
using System.IO;
using System.Windows.Forms;
#if NANOCAD
namespace HostMgd.ApplicationServices
#else
namespace Autodesk.AutoCAD.ApplicationServices.Core
#endif
{
    public class Application
    {
        protected Application() { }
        static readonly Dictionary<string, object> sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["IMAGEFRAME"] = (short)1, ["CLAYER"] = "0"
        };
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static object GetSystemVariable(string name) =>
            sysvars.TryGetValue(name, out var v) ? v : throw new RX.Exception(RX.ErrorStatus.InvalidInput);
        public static void SetSystemVariable(string name, object value)
        {
            if (!sysvars.TryGetValue(name, out var old)) throw new RX.Exception(RX.ErrorStatus.InvalidInput);
            sysvars[name] = Convert.ChangeType(value, old.GetType());
        }
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }
}

#if NANOCAD
namespace HostMgd.ApplicationServices
#else
namespace Autodesk.AutoCAD.ApplicationServices
#endif
{
#if !NANOCAD
    public sealed class Application : Core.Application { Application() { } }
#endif

    public sealed class DocumentCollection
    {
        internal DocumentCollection() { }
        public Document MdiActiveDocument { get; internal set; }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class Document
    {
        /// <summary>The drawing name only names the document; nothing is read from the file.</summary>
        internal Document(string drawing)
        {
            Database = new Database(true, false);
            Editor = new Editor(this);
            Name = string.IsNullOrEmpty(drawing) ? "Drawing1.dwg" : Path.GetFullPath(drawing);
            Database.Filename = string.IsNullOrEmpty(drawing) ? "" : Name;
        }
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public DocumentLock LockDocument() => new DocumentLock();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => CommandLine.Current.Queue(command);
    }

    /// <summary>The host's command line: prompts go to the output, answers come from queued text first, then from the input.</summary>
    internal sealed class CommandLine
    {
        internal static CommandLine Current = new CommandLine(TextReader.Null, Console.Out, false);
        readonly TextReader input;
        readonly TextWriter output;
        readonly bool echo;
        readonly Queue<string> queued = new Queue<string>();
        internal CommandLine(TextReader input, TextWriter output, bool echo) { this.input = input; this.output = output; this.echo = echo; }
        internal void Write(string text) { output.Write(text); output.Flush(); }
        internal string ReadAnswer()
        {
            string answer = queued.Count > 0 ? queued.Dequeue() : input.ReadLine();
            if (echo && answer != null) Write(answer);
            return answer;
        }
        /// <summary>As typed text: a space or a line break ends an answer (so "_GROUP " runs GROUP).</summary>
        internal void Queue(string text)
        {
            var parts = text.Split(' ', '\n', '\r');
            for (int i = 0; i < parts.Length - (parts.Length > 1 && parts[parts.Length - 1] == "" ? 1 : 0); i++) queued.Enqueue(parts[i]);
        }
    }
}
