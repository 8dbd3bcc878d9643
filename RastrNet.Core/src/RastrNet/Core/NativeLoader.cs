// Stand-in for the loader of the product's native library RastrNetC64.dll, which is not available: Initialize
// only looks for the file beside the plugin and logs what it found; nothing is loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App;

namespace RastrNet.Core
{
    /// <summary>Поиск нативной библиотеки плагина рядом со сборкой (x64, x64_1, x32, x32_1); результат — в лог.</summary>
    public static class NativeLoader
    {
        public const string LibraryName = "RastrNetC64.dll";

        public static string LibraryPath { get; private set; }

        public static IReadOnlyList<string> SearchedDirs { get; private set; } = new string[0];

        public static void Initialize()
        {
            var dirs = new List<string>();
            foreach (var root in new[] { NativeMethods.PluginDirHint, Path.GetDirectoryName(typeof(NativeLoader).Assembly.Location) })
            {
                if (string.IsNullOrEmpty(root)) continue;
                foreach (var sub in new[] { "", "x64", "x64_1", "x32", "x32_1" })
                {
                    var d = Path.Combine(root, sub);
                    if (!dirs.Contains(d, StringComparer.OrdinalIgnoreCase)) dirs.Add(d);
                }
            }
            SearchedDirs = dirs;
            LibraryPath = dirs.Select(d => Path.Combine(d, LibraryName)).FirstOrDefault(File.Exists);
            Logger.Write(LibraryPath != null
                ? "[Native] " + LibraryName + " найдена: " + LibraryPath + " (не загружается: строки GMST — заглушка)"
                : "[Native] " + LibraryName + " не найдена на этой машине; искали: " + string.Join("; ", dirs));
        }
    }
}
