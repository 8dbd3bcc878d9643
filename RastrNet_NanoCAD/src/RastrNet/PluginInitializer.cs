/*
 * Makes bundled managed dependencies loadable from the plugin folder. Install runs once, guarded
 * by _installed. It records the plugin folder, hands the folder to NativeMethods.PluginDirHint and
 * creates a non-collectible load context. It then hooks the default context's Resolving event. The
 * hook answers only for names on the IsManagedDep allow list and returns null for every other
 * name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;
using Teigha;
using Teigha.Runtime;
using RastrNet.Core;

namespace RastrNet
{
    public partial class PluginInitializer
    {
        static bool _installed;
        static DependencyLoadContext _deps;

        public void Terminate() {}

        /// <summary>
        /// Called from PluginApplication.Initialize, the plugin's one start: bundled dependencies
        /// are loaded from the plugin folder through the RastrNet.Deps context.
        /// </summary>
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            // Falls back to "" when no folder can be derived from the assembly location, so the
            // field never holds null.
            _pluginDir = Path.GetDirectoryName(typeof(PluginInitializer).Assembly.Location) ?? "";
            NativeMethods.PluginDirHint = _pluginDir;
            _deps = new DependencyLoadContext(_pluginDir);
            // Resolving fires only after default probing has failed, so a copy that the host
            // already provides takes precedence over the bundled one.
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name != null && IsManagedDep(name.Name) ? _deps.LoadFromCandidates(name.Name) : null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the simple assembly name; the requested version is not
        /// compared.
        /// </summary>
        static bool IsManagedDep(string name)
        {
            switch (name)
            {
                case "System.Management": case "System.ValueTuple": case "System.CodeDom":
                case "System.Buffers": case "System.Text.Encoding.CodePages":
                case "System.Text.Json": case "System.Text.Encodings.Web":
                case "BouncyCastle.Cryptography":
                case "System.Memory": case "System.Numerics.Vectors": case "System.Runtime.CompilerServices.Unsafe":
                case "System.Threading.Tasks.Extensions": case "Microsoft.Bcl.AsyncInterfaces":
                case "System.Drawing.Common": case "Microsoft.Win32.Registry":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Set once by Install and also used as the base folder of the dependency context.
        /// </summary>
        static string _pluginDir = "";

        /// <summary>
        /// Its Load override resolves the dependencies of assemblies loaded into this context from
        /// the same candidate paths. Returning null there leaves the request to the default
        /// context.
        /// </summary>
        sealed class DependencyLoadContext : AssemblyLoadContext
        {
            readonly string baseDir;
            public DependencyLoadContext(string directory) : base("RastrNet.Deps", isCollectible: false) { baseDir = directory; }

            public Assembly LoadFromCandidates(string name)
            {
                foreach (var path in CandidatePaths(name))
                    if (File.Exists(path)) return LoadFromAssemblyPath(path);
                return null;
            }

            protected override Assembly Load(AssemblyName assemblyName)
            {
                if (assemblyName.Name == null) return null;
                foreach (var path in CandidatePaths(assemblyName.Name))
                    if (File.Exists(path)) return LoadFromAssemblyPath(path);
                return null;
            }
            /// <summary>
            /// Paths are tried in order: net8.0, net6.0, netstandard2.0, then the plugin folder
            /// itself, and the first existing file wins. For example, System.Memory is first looked
            /// for at &lt;plugin&gt;\runtimes\win\lib\net8.0\System.Memory.dll, so a runtimes copy
            /// shadows a flat one.
            /// </summary>
            IEnumerable<string> CandidatePaths(string name)
            {
                // Канон RN-бандла: зависимости хранятся в runtimes/win/lib/<tfm>/.
                yield return Path.Combine(baseDir, "runtimes", "win", "lib", "net8.0", name + ".dll");
                yield return Path.Combine(baseDir, "runtimes", "win", "lib", "net6.0", name + ".dll");
                yield return Path.Combine(baseDir, "runtimes", "win", "lib", "netstandard2.0", name + ".dll");
                // Плоская раскладка без runtimes/.
                yield return Path.Combine(baseDir, name + ".dll");
            }
        }
    }
}
