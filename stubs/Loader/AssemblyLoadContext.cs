// Stand-in for System.Runtime.Loader.AssemblyLoadContext (.NET Core); net48 and Mono's 4.x profile lack it.
// One AppDomain holds everything: AppDomain.AssemblyResolve asks every context's Load, then every Resolving handler.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Runtime.Loader
{
    public class AssemblyLoadContext
    {
        static readonly Dictionary<Assembly, AssemblyLoadContext> owners = new Dictionary<Assembly, AssemblyLoadContext>();
        static readonly List<AssemblyLoadContext> contexts = new List<AssemblyLoadContext>();

        static AssemblyLoadContext() => AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext("Default", false);

        public string Name { get; }

        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving;

        /// <summary>
        /// isCollectible is ignored, so no context can be unloaded, whereas in .NET Core a
        /// collectible context and its assemblies can be unloaded.
        /// </summary>
        public AssemblyLoadContext(string name, bool isCollectible = false)
        {
            Name = name;
            lock (contexts) contexts.Add(this);
        }

        public IEnumerable<Assembly> Assemblies
        {
            get
            {
                lock (owners)
                    return AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => (owners.TryGetValue(a, out var owner) ? owner : Default) == this).ToList();
            }
        }

        public static AssemblyLoadContext GetLoadContext(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            lock (owners)
                return owners.TryGetValue(assembly, out var owner) ? owner : Default;
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            if (!IO.Path.IsPathRooted(assemblyPath)) throw new ArgumentException("Path must be absolute: " + assemblyPath, nameof(assemblyPath));
            // Assembly.LoadFrom loads a given path once per AppDomain, so a second context loading
            // the same file gets the same Assembly and keeps the first owner; in .NET Core each
            // context loads its own copy.
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            lock (owners)
                if (!owners.ContainsKey(assembly)) owners[assembly] = this;
            return assembly;
        }

        protected virtual Assembly Load(AssemblyName assemblyName) => null;

        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            AssemblyLoadContext[] all;
            lock (contexts) all = contexts.ToArray();
            foreach (AssemblyLoadContext context in all)
            {
                Assembly found = context.Load(name);
                if (found != null) return found;
            }
            foreach (AssemblyLoadContext context in all)
                foreach (Func<AssemblyLoadContext, AssemblyName, Assembly> handler in context.Resolving?.GetInvocationList() ?? new Delegate[0])
                {
                    Assembly found = handler(context, name);
                    if (found != null) return found;
                }
            return null;
        }
    }
}
