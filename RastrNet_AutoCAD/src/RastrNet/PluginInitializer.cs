/*
 * Runs when AutoCAD loads the plugin. The first call hooks the default load context so that a
 * fixed list of managed dependencies is loaded from the plugin folder. Every call then sets the
 * AutoCAD flag and routes the logging sinks of several components to RuntimeLog.WriteLine. Hooked
 * dependencies go into a separate, non-collectible context that probes the runtimes\win\lib
 * subfolders before the plugin folder itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Reflection;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using RastrNet;
using ApplicationServ = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RastrNet
{
    // IExtensionApplication — инициализация сборки плагина и разрешение её зависимостей
    public partial class PluginInitializer : IExtensionApplication
    {
        /// <summary>
        /// A static guard makes the Resolving handler subscribe once per process even if Initialize
        /// runs again; the rest of Initialize is repeated on each call.
        /// </summary>
        private static bool _installed;
        private static string _pluginDir = "";
        private static DependencyLoadContext? _deps;

        public void Initialize()
        {
            if (!_installed)
            {
                _installed = true;
                _pluginDir = Path.GetDirectoryName(typeof(PluginInitializer).Assembly.Location) ?? "";
                _deps = new DependencyLoadContext(_pluginDir);
                // Resolving fires only after the default context fails to find an assembly. Names
                // outside IsManagedDep get null so other handlers or the normal failure apply, and
                // a listed name found in no candidate path also yields null.
                AssemblyLoadContext.Default.Resolving += (context, name) => name.Name != null && IsManagedDep(name.Name) ? _deps.TryLoadFromCandidates(name.Name) : null;
            }
            Basemap.AssemblyResolver.Install(typeof(PluginInitializer).Assembly);
            App.LicenseBootstrap.Ensure("PluginInitializer.Initialize");
            // IsAutoCAD is set before ApplyAutoCadFlag copies it into the core's NativeMethods, so
            // these two lines must keep this order.
            Basemap.RasterState.IsAutoCAD = true;
            Basemap.LicenseGate.ApplyAutoCadFlag();
            Basemap.GeometryCapture.SetLogSink(Basemap.RuntimeLog.WriteLine);
            Basemap.GraphicsProbe.SetProbeLogSink(Basemap.RuntimeLog.WriteLine);
            Basemap.EntityReflector.LogSink = Basemap.RuntimeLog.WriteLine;
            Basemap.EntityVisibility.LogSink = Basemap.RuntimeLog.WriteLine;
            App.Map.MapOverlayRenderer.Logger = Basemap.RuntimeLog.WriteLine;
        }

        public void Terminate()
        {
        }

        #region AssemblyResolvingContext — .NET 8 dependency loading

        private sealed class DependencyLoadContext : AssemblyLoadContext
        {
            private readonly string _baseDirectory;

            public DependencyLoadContext(string baseDirectory)
                : base("RastrNet.Deps", isCollectible: false)
            {
                this._baseDirectory = baseDirectory;
            }

            // Загружает сборку из первого существующего пути-кандидата
            public System.Reflection.Assembly TryLoadFromCandidates(string assemblyName)
            {
                // Candidates are tried in CandidatePaths order, and the first existing file is
                // loaded into this context without checking the requested version.
                foreach (var path in this.CandidatePaths(assemblyName))
                {
                    if (File.Exists(path))
                    {
                        return LoadFromAssemblyPath(path);
                    }
                }
                return null;
            }

            /// <summary>
            /// This is called when an assembly already in this context resolves a reference. Unlike
            /// the hook, it probes any name, and returning null falls back to the default context.
            /// </summary>
            protected override System.Reflection.Assembly Load(System.Reflection.AssemblyName assemblyName)
            {
                if (assemblyName.Name == null)
                    return null;

                foreach (var path in this.CandidatePaths(assemblyName.Name))
                {
                    if (File.Exists(path))
                    {
                        return LoadFromAssemblyPath(path);
                    }
                }
                return null;
            }

            private IEnumerable<string> CandidatePaths(string assemblyName)
            {
                // The order sets preference: the net8.0, net6.0 and netstandard2.0 runtime folders
                // first, then the plugin folder itself.
                yield return Path.Combine(this._baseDirectory, "runtimes", "win", "lib", "net8.0", assemblyName + ".dll");
                yield return Path.Combine(this._baseDirectory, "runtimes", "win", "lib", "net6.0", assemblyName + ".dll");
                yield return Path.Combine(this._baseDirectory, "runtimes", "win", "lib", "netstandard2.0", assemblyName + ".dll");
                yield return Path.Combine(this._baseDirectory, assemblyName + ".dll");
            }
        }

        /// <summary>
        /// Matches exact, case-sensitive simple names only; any other name, including other System
        /// assemblies, returns false and is not redirected.
        /// </summary>
        private static bool IsManagedDep(string name)
        {
            return name switch
            {
                "System.Management"       => true,
                "System.ValueTuple"       => true,
                "System.CodeDom"          => true,
                "System.Buffers"          => true,
                "System.Text.Encoding.CodePages" => true,
                "System.Text.Json"        => true,
                "System.Text.Encodings.Web" => true,
                "BouncyCastle.Cryptography" => true,
                "System.Memory" => true,
                "System.Numerics.Vectors" => true,
                "System.Runtime.CompilerServices.Unsafe" => true,
                "System.Threading.Tasks.Extensions" => true,
                "Microsoft.Bcl.AsyncInterfaces" => true,
                "System.Drawing.Common"   => true,
                "Microsoft.Win32.Registry" => true,
                _ => false
            };
        }

        #endregion
    }
}
