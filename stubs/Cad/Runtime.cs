// Stand-in for the CAD host API (nanoCAD Teigha.Runtime / AutoCAD Autodesk.AutoCAD.Runtime), not the real host.
#if NANOCAD
namespace Teigha.Runtime
#else
namespace Autodesk.AutoCAD.Runtime
#endif
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, InvalidInput = 5, KeyNotFound = 31, WasErased = 67, WasOpenedForWrite = 76, FileNotFound = 84, NotOpenForWrite = 77, NullObjectId = 106, DuplicateKey = 138 }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public class DisposableWrapper : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    public sealed class RXClass : RXObject
    {
        internal RXClass(Type type) { Type = type; }
        internal Type Type { get; }
    }

    public abstract class Overrule : RXObject
    {
        internal static readonly List<(RXClass Class, Overrule Rule)> Registered = new List<(RXClass, Overrule)>();
        public static bool Overruling { get; set; }
        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
        {
            if (addAtHead) Registered.Insert(0, (targetClass, overrule)); else Registered.Add((targetClass, overrule));
        }
        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) => Registered.RemoveAll(r => r.Rule == overrule && r.Class.Type == targetClass.Type);
    }
}
