// Stand-in for the product's native string table and checks in RastrNetC64.dll, which is not available:
// GMST returns "" for every index, so no hidden string is decoded or replaced.
using System.Text;

namespace RastrNet.Core
{
    public static class NativeMethods
    {
        public static bool IsAutoCAD { get; set; }

        public static bool AntiDebugBypassActive => false;

        public static string PluginDirHint { get; set; } = "";

        public static string GMST(int index, bool reg) => "";

        public static string Diag()
        {
            var sb = new StringBuilder();
            sb.Append("Библиотека: ").Append(NativeLoader.LibraryPath ?? "не найдена (" + NativeLoader.LibraryName + ")").Append('\n');
            sb.Append("Искали в: ").Append(string.Join("; ", NativeLoader.SearchedDirs)).Append('\n');
            sb.Append("Строки GMST: заглушка, все пустые\n");
            sb.Append("PluginDirHint: ").Append(PluginDirHint).Append('\n');
            sb.Append("IsAutoCAD: ").Append(IsAutoCAD).Append('\n');
            sb.Append("Анти-отладка обойдена: ").Append(AntiDebugBypassActive);
            return sb.ToString();
        }
    }
}
