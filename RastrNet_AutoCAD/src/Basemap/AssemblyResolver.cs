/*
 * Installs process-wide hooks that control where a plugin assembly's managed and native
 * dependencies are loaded from. Install runs once. It records the plugin's folder in the shared
 * pluginDir, attaches ResolveManaged to the plugin's load context and ResolveNative as its
 * DllImport resolver, then logs the state of key host assemblies. ResolveManaged sends host-only
 * names to copies the host already has. For a fixed list of dependencies it accepts a loaded copy
 * that is new enough, and otherwise searches runtime subfolders and the plugin root. ResolveNative
 * leaves system libraries to the default search and loads only libraries with RastrNet or Quaberia
 * prefixes from the plugin folder tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Basemap;

public static partial class AssemblyResolver
{
    /// <summary>
    /// Guarded by installLock and never reset, so Install does its work at most once per process.
    /// </summary>
    private static bool installed;
    /// <summary>
    /// Folder of the assembly passed to Install, read by both resolvers; when empty, CandidatePaths
    /// yields nothing.
    /// </summary>
    private static string pluginDir = "";
    private static readonly object installLock = new object();

    /// <summary>
    /// Names that ResolveManaged resolves only to a copy the host has already loaded, never to a
    /// file.
    /// </summary>
    private static readonly HashSet<string> hostOnlyAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "System.Windows.Forms", "System.Windows.Forms.Primitives", "System.Windows.Forms.Design", "System.Drawing.Design", "System.Design", "Accessibility"
    };

    /// <summary>
    /// Both the bare and the .dll forms are listed because ResolveNative checks the raw name and
    /// the name with .dll appended.
    /// </summary>
    private static readonly HashSet<string> systemNativeLibraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "kernel32", "kernel32.dll", "user32", "user32.dll", "gdi32", "gdi32.dll", "advapi32", "advapi32.dll",
        "shell32", "shell32.dll", "ole32", "ole32.dll", "oleaut32", "oleaut32.dll", "msvcrt", "msvcrt.dll",
        "ws2_32", "ws2_32.dll", "crypt32", "crypt32.dll", "bcrypt", "bcrypt.dll", "ncrypt", "ncrypt.dll",
        "winhttp", "winhttp.dll", "wininet", "wininet.dll", "gdiplus", "gdiplus.dll", "version", "version.dll",
        "dbghelp", "dbghelp.dll", "psapi", "psapi.dll"
    };

    /// <summary>
    /// Each step after the flag has its own try, so a failure in one step does not stop the later
    /// ones.
    /// </summary>
    public static void Install(Assembly assembly)
    {
        lock (installLock)
        {
            // The flag is set before any work, so a second call returns at once even if the first
            // call failed partway.
            if (installed)
            {
                return;
            }
            installed = true;
        }

        try
        {
            // If Location cannot be turned into a folder, pluginDir stays empty and the file
            // search in CandidatePaths is skipped.
            pluginDir = Path.GetDirectoryName(assembly.Location) ?? "";
        }
        catch
        {
            pluginDir = "";
        }

        // The handler goes on the plugin assembly's own load context, or the default one;
        // Resolving is raised only after that context's normal probing fails.
        try
        {
            (AssemblyLoadContext.GetLoadContext(assembly) ?? AssemblyLoadContext.Default).Resolving += (context, name) => ResolveManaged(name);
        }
        catch
        {
        }

        try
        {
            // This throws if a resolver is already set for the assembly; the error is swallowed.
            NativeLibrary.SetDllImportResolver(assembly, ResolveNative);
        }
        catch
        {
        }

        try
        {
            // Hands the same folder to the core library's native-method class.
            RastrNet.Core.NativeMethods.PluginDirHint = pluginDir;
        }
        catch
        {
        }

        Log("Install: asm=" + assembly.GetName().Name + " dir=" + pluginDir);
        try
        {
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(assembly) ?? AssemblyLoadContext.Default;
            Log("ALC = " + (string.IsNullOrEmpty(context.Name) ? "(default)" : context.Name));
        }
        catch
        {
        }

        // Only writes diagnostics; it does not change how anything resolves.
        ProbeHostAssemblies();
    }

    /// <summary>
    /// For each of three names, logs whether the assembly is loaded, plus each copy's version and
    /// location. Any exception is swallowed, so it can be called at any time.
    /// </summary>
    public static void ProbeHostAssemblies()
    {
        try
        {
            string[] names = new string[] { "System.Windows.Forms", "System.Drawing.Common", "System.Drawing.Primitives" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                // Dynamic assemblies are skipped; they have no file location to report.
                List<Assembly> loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (loaded.Count == 0)
                {
                    Log("[Asm] " + name + ": ещё не загружена");
                }
                else
                {
                    foreach (Assembly asm in loaded)
                    {
                        Log($"[Asm] {name} v{asm.GetName().Version} loc={DescribeLocation(asm)}");
                    }
                    // More than one copy of the same assembly means types from the two copies do
                    // not match.
                    if (loaded.Count > 1)
                    {
                        Log("[Asm] ⚠ " + name + ": ДВЕ КОПИИ — возможны MissingMethodException");
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static Assembly ResolveManaged(AssemblyName requested)
    {
        string name = requested.Name ?? "";
        if (name.Length == 0)
        {
            return null;
        }

        // Host-only assemblies are never loaded from the plugin folder. If the host has not loaded
        // one, this returns null and leaves it unresolved by this handler.
        if (hostOnlyAssemblies.Contains(name))
        {
            Assembly host = FindLoaded(name);
            Log(host != null ? $"[host-only] {name} → хост v{host.GetName().Version}" : "[host-only] " + name + " → дефолтный контекст");
            return host;
        }

        if (!IsPluginDependency(name))
        {
            return null;
        }

        Assembly loaded = FindLoaded(name);
        if (loaded != null)
        {
            Version hostVersion = loaded.GetName().Version;
            // A loaded copy is accepted when either version is unknown or the host's version is at
            // least the requested one.
            if (requested.Version == null || hostVersion == null || hostVersion >= requested.Version)
            {
                return loaded;
            }
            Log($"[dep] {name}: хост v{hostVersion} < нужен v{requested.Version} → грузим из папки плагина");
        }

        // A file that exists but fails to load is logged, and the next candidate is tried.
        foreach (string path in CandidatePaths(name))
        {
            if (File.Exists(path))
            {
                try
                {
                    // Files are loaded into this assembly's own load context, not the context that
                    // raised the event.
                    Assembly fromFile = (AssemblyLoadContext.GetLoadContext(Assembly.GetExecutingAssembly()) ?? AssemblyLoadContext.Default).LoadFromAssemblyPath(path);
                    Log($"[dep] {name} v{fromFile.GetName().Version} ← {path}");
                    return fromFile;
                }
                catch (Exception ex)
                {
                    Log("[dep] FAIL " + path + ": " + ex.Message);
                }
            }
        }

        // If no file is found, an older loaded copy is still better than failing the load.
        if (loaded != null)
        {
            Log($"[dep] {name}: файл не найден, используем загруженную v{loaded.GetName().Version}");
            return loaded;
        }

        Log($"[dep] NOT FOUND {name} v{requested.Version}");
        return null;
    }

    /// <summary>
    /// The switch matches names exactly, including case, unlike the case-insensitive host-only set.
    /// Any name not listed makes ResolveManaged return null, so this handler does not resolve it.
    /// </summary>
    private static bool IsPluginDependency(string name)
    {
        switch (name)
        {
            case "RastrNet.Core":
            case "System.Memory":
            case "System.Drawing.Common":
            case "Microsoft.Win32.SystemEvents":
            case "Microsoft.Win32.Registry":
            case "System.Management":
            case "System.ValueTuple":
            case "System.CodeDom":
            case "System.Buffers":
            case "System.Text.Encoding.CodePages":
            case "System.Text.Json":
            case "System.Text.Encodings.Web":
            case "BouncyCastle.Cryptography":
            case "System.Numerics.Vectors":
            case "System.Runtime.CompilerServices.Unsafe":
            case "System.Threading.Tasks.Extensions":
            case "System.Security.Cryptography.ProtectedData":
            case "System.Security.Cryptography.Xml":
            case "System.Security.Permissions":
            case "System.Configuration.ConfigurationManager":
            case "Microsoft.Bcl.AsyncInterfaces":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Names are compared without regard to case, and the first match is returned. If two copies
    /// are loaded, which one comes back depends on enumeration order.
    /// </summary>
    private static Assembly FindLoaded(string name)
    {
        try
        {
            // The default context is checked first, then every loaded assembly in any context.
            Assembly found = AssemblyLoadContext.Default.Assemblies
                .FirstOrDefault(a => !a.IsDynamic && string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return found;
            }
        }
        catch
        {
        }

        try
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => !a.IsDynamic && string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Paths are tried in order: net8.0, net6.0, netstandard2.0 runtime folders, then the plugin
    /// root. The first one that exists and loads wins.
    /// </summary>
    private static IEnumerable<string> CandidatePaths(string name)
    {
        // With no plugin folder, no paths are produced, so ResolveManaged falls back to a loaded
        // copy or null.
        if (string.IsNullOrEmpty(pluginDir))
        {
            yield break;
        }

        yield return Path.Combine(pluginDir, "runtimes", "win", "lib", "net8.0", name + ".dll");
        yield return Path.Combine(pluginDir, "runtimes", "win", "lib", "net6.0", name + ".dll");
        yield return Path.Combine(pluginDir, "runtimes", "win", "lib", "netstandard2.0", name + ".dll");
        yield return Path.Combine(pluginDir, name + ".dll");
    }

    /// <summary>
    /// Returns a native handle or zero; zero lets the runtime continue with its default search. For
    /// example, "kernel32" becomes "kernel32.dll", matches the system set, and returns zero without
    /// touching the disk.
    /// </summary>
    private static nint ResolveNative(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        try
        {
            // .dll is appended only when it is missing, so "x" and "x.dll" map to the same file
            // name.
            string fileName = libraryName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? libraryName : libraryName + ".dll";
            // Returning zero hands the name back to the default native search. System libraries
            // always take that path.
            if (systemNativeLibraries.Contains(libraryName) || systemNativeLibraries.Contains(fileName))
            {
                return IntPtr.Zero;
            }

            // Names that are neither system nor plugin libraries are also left to the default
            // search.
            if (!IsPluginNative(fileName))
            {
                return IntPtr.Zero;
            }

            // x64 folders are tried before x32. A file that exists but fails TryLoad is skipped
            // and the next path is tried.
            foreach (string path in new string[]
            {
                Path.Combine(pluginDir, fileName),
                Path.Combine(pluginDir, "x64", fileName),
                Path.Combine(pluginDir, "x64_1", fileName),
                Path.Combine(pluginDir, "x32", fileName),
                Path.Combine(pluginDir, "x32_1", fileName)
            })
            {
                if (File.Exists(path) && NativeLibrary.TryLoad(path, out nint handle))
                {
                    Log("[native] " + fileName + " ← " + path);
                    return handle;
                }
            }
        }
        catch (Exception ex)
        {
            Log("[native] " + ex.Message);
        }

        // Reached when no candidate loads or an exception was logged; the default search then
        // applies.
        return IntPtr.Zero;
    }

    private static bool IsPluginNative(string fileName)
    {
        // Only the last extension is removed; for example, "RastrNet.Core.dll" becomes
        // "RastrNet.Core", which still matches the prefix check (ignoring case).
        string name = Path.GetFileNameWithoutExtension(fileName);
        // Only libraries whose names start with these prefixes are searched for in the plugin
        // folder.
        return name.StartsWith("RastrNet", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Quaberia", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every diagnostic in this class goes through RuntimeLog.WriteLine.
    /// </summary>
    private static void Log(string message) => RuntimeLog.WriteLine(message);

    /// <summary>
    /// An empty Location, as for assemblies loaded from memory, is shown as "(in-memory)". Any
    /// exception while reading it is shown as "(n/a)".
    /// </summary>
    private static string DescribeLocation(Assembly assembly)
    {
        try
        {
            return string.IsNullOrEmpty(assembly.Location) ? "(in-memory)" : assembly.Location;
        }
        catch
        {
            return "(n/a)";
        }
    }
}
