// Stand-in for System.Runtime.InteropServices.NativeLibrary and DllImportResolver (.NET Core); net48 and Mono's 4.x profile lack them.
// TryLoad opens the file with dlopen (LoadLibrary on Windows); SetDllImportResolver keeps one resolver per assembly as the real one does.
using System.Collections.Generic;
using System.Reflection;

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    public static class NativeLibrary
    {
        static readonly Dictionary<Assembly, DllImportResolver> resolvers = new Dictionary<Assembly, DllImportResolver>();

        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (resolver == null) throw new ArgumentNullException(nameof(resolver));
            lock (resolvers)
            {
                if (resolvers.ContainsKey(assembly)) throw new InvalidOperationException("A resolver is already set for the assembly.");
                resolvers[assembly] = resolver;
            }
        }

        public static bool TryLoad(string libraryPath, out IntPtr handle)
        {
            if (libraryPath == null) throw new ArgumentNullException(nameof(libraryPath));
            handle = Environment.OSVersion.Platform == PlatformID.Win32NT ? LoadLibrary(libraryPath) : dlopen(libraryPath, RTLD_NOW);
            return handle != IntPtr.Zero;
        }

        const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string fileName);
    }
}
