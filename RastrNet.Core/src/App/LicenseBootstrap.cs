using System;
using RastrNet.Core;

namespace App
{
    public static class LicenseBootstrap
    {
        private static bool initialized;

        private static readonly object syncRoot = new object();

        public static void Ensure(string caller = "")
        {
            lock (syncRoot)
            {
                if (initialized)
                    return;
                // The flag is set before initialization runs, so a failing NativeLoader.Initialize
                // is only logged and never retried by later callers.
                initialized = true;
                try
                {
                    NativeLoader.Initialize();
                    try { Logger.Write("[LicenseBootstrap] Ensure OK caller=" + caller + " (native + resolver, no ModuleInitializer)"); } catch { }
                }
                catch (Exception ex)
                {
                    try { Logger.WriteException("LicenseBootstrap.Ensure", ex); } catch { }
                }
            }
        }
    }
}
