/*
 * Logs, once per process, what the host's drawing API looks like, using reflection. It checks
 * which named types exist in the assembly that defines Entity, which WorldDraw-related methods
 * DrawableOverrule declares, which drawing methods the WorldDraw.Geometry type offers, and whether
 * Entity has a Drawable property. RunProbe does all of this in one pass and sends each finding
 * through Log to the ProbeLogger delegate. The logger must be set before the first call, or the
 * output is lost and the probe never runs again.
 */
using System;
using System.Linq;
using System.Reflection;
using HostApp = HostMgd.ApplicationServices.Application;

namespace App.Map
{
    /// <summary>
    /// Диагностика: проверяем через рефлексию доступ к API отрисовки (DrawableOverrule/WorldDraw).
    /// </summary>
    public static class DrawableProbe
    {
        /// <summary>
        /// Set before any probing starts, so a probe that fails or finds no document still counts,
        /// and later calls return at once.
        /// </summary>
        private static bool attempted = false;
        private static Action<string> log;
        /// <summary>
        /// Plain accessor over the log field. A null value means messages are silently dropped.
        /// </summary>
        public static Action<string> ProbeLogger { get { return log; } set { log = value; } }

        public static void RunProbe()
        {
            if (attempted) return;
            attempted = true;
            try
            {
                var doc = HostApp.DocumentManager.MdiActiveDocument;
                // With no active document the probe stops here, but attempted is already true, so
                // it will not run when a document opens later.
                if (doc == null) { Log("[GiProbe] no document"); return; }
                var db = doc.Database;

                // 1) Ссылка на сборки
                var entType = typeof(Teigha.DatabaseServices.Entity);
                var hostAsm = entType.Assembly;
                Log("[GiProbe] host asm = " + hostAsm.GetName().Name);

                // 2) Можно ли найти тип DrawableOverrule через API?
                string[] typeNameCandidates = new[]
                {
                    "DrawableOverrule", "WorldDraw", "Geometry", "SubEntityFilters",
                    "FullSubEntityTraits", "Overrule", "Drawable"
                };
                foreach (var name in typeNameCandidates)
                {
                    var n = name;
                    // Matches on simple name only, so the first type with that name wins whatever
                    // its namespace. GetTypes is called again for each candidate, and any
                    // exception it throws ends the whole probe through the outer catch.
                    var t = hostAsm.GetTypes().FirstOrDefault(x => x.Name == n);
                    if (t != null) Log("[GiProbe] TYPE " + n + " : " + t.FullName);
                    else Log("[GiProbe] TYPE " + n + " : НЕТ в этом assembly");
                }

                // 3) Ищем рефлексивно методы отрисовки DrawableOverrule
                var overruleType = hostAsm.GetTypes().FirstOrDefault(x => x.Name == "DrawableOverrule");
                if (overruleType != null)
                {
                    // DeclaredOnly limits the list to methods DrawableOverrule itself declares and
                    // leaves out inherited ones. A method is logged if its name contains WorldDraw
                    // in any case, or equals SubEntityDraw, Text or RawGeometry.
                    foreach (var m in overruleType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name.IndexOf("WorldDraw", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.Name == "SubEntityDraw" || m.Name == "Text" || m.Name == "RawGeometry")
                        {
                            Log("[GiProbe] DrawableOverrule." + m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ") : ret=" + m.ReturnType.Name + " virtual=" + m.IsVirtual);
                        }
                    }
                }

                // 4) Проверяем WorldDraw параметр-тип
                var wdType = hostAsm.GetTypes().FirstOrDefault(x => x.Name == "WorldDraw");
                if (wdType != null)
                {
                    var geomProp = wdType.GetProperty("Geometry", BindingFlags.Public | BindingFlags.Instance);
                    Log("[GiProbe] WorldDraw.Geometry : " + (geomProp != null ? geomProp.PropertyType.Name : "НЕТ"));
                    if (geomProp != null)
                    {
                        var geomType = geomProp.PropertyType;
                        // Unlike step 3, this includes inherited public methods, and only exact
                        // names match.
                        foreach (var m in geomType.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(mm =>
                            mm.Name == "Draw" || mm.Name == "Text" || mm.Name == "Polyline" || mm.Name == "RawGeometry"))
                        {
                            Log("[GiProbe]   Geometry." + m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + ") : ret=" + m.ReturnType.Name);
                        }
                    }
                }

                // 5) Проверяем Entity.Drawable property
                var drawProp = entType.GetProperty("Drawable", BindingFlags.Public | BindingFlags.Instance);
                Log("[GiProbe] Entity.Drawable : " + (drawProp != null ? drawProp.PropertyType.Name : "НЕТ"));
            }
            catch (Exception ex) { Log("[GiProbe] fail: " + ex.Message); }
        }

        private static void Log(string s)
        {
            // Exceptions thrown by the logger are swallowed, so a failing log sink cannot abort
            // the probe.
            try { if (log != null) log(s); } catch { }
        }
    }
}
