/*
 * Logs, at most once per process, which graphics-interface types exist in the assembly that
 * defines Entity. It also logs the signatures of selected DrawableOverrule methods, the Geometry
 * methods reachable from WorldDraw, and whether Entity has a Drawable property. Types are looked
 * up by short name through reflection, so an absent type produces a log line instead of a load
 * failure. Output goes through its own settable sink, separate from the one in GeometryCapture.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Basemap
{
    /// <summary>
    /// Диагностика: существуют ли DrawableOverrule / WorldDraw в сборке хоста
    /// и какая у них сигнатура. Используем reflection чтобы не падать на
    /// сборке без типа.
    /// </summary>
    public static class GraphicsProbe
    {
        /// <summary>
        /// Set before any work is done, so a probe that returns early or fails is never retried.
        /// </summary>
        private static bool _done;
        private static Action<string> _logSink;

        public static void RunProbe()
        {
            if (_done) return;
            _done = true;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Because _done is already set, a call made before any document is open uses up
                // the single run.
                if (doc == null) { Log("[GiProbe] no document"); return; }
                var db = doc.Database;
                var ent = typeof(Entity);
                // Only this one assembly is scanned, so types defined in other assemblies are
                // reported as absent.
                var asm = ent.Assembly;
                Log("[GiProbe] host asm = " + asm.GetName().Name);

                // 1) Список типов по частям: AcGi.
                string[] probes = { "DrawableOverrule", "WorldDraw", "Geometry",
                                    "SubEntityFilters", "FullSubEntityTraits",
                                    "Overrule", "Drawable" };
                foreach (var pname in probes)
                {
                    // Takes the first type with a matching short name, whatever its namespace. If
                    // GetTypes throws, the outer catch ends the whole probe with one log line.
                    var t = System.Linq.Enumerable.FirstOrDefault(asm.GetTypes(), a => a.Name == pname);
                    Log(t == null ? $"[GiProbe] TYPE {pname} : НЕТ в этом assembly"
                                  : $"[GiProbe] TYPE {pname} : {t.FullName}");
                }

                // 2) Методы DrawableOverrule.
                var overruleType = System.Linq.Enumerable.FirstOrDefault(asm.GetTypes(), a => a.Name == "DrawableOverrule");
                if (overruleType != null)
                {
                    // DeclaredOnly limits the list to members declared on DrawableOverrule itself,
                    // not inherited ones.
                    var ms = overruleType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    foreach (var m in ms)
                    {
                        // The WorldDraw match ignores case and also accepts names that merely
                        // contain it; the other three names must match exactly.
                        if (m.Name.IndexOf("WorldDraw", StringComparison.OrdinalIgnoreCase) >= 0
                         || m.Name == "SubEntityDraw" || m.Name == "Text" || m.Name == "RawGeometry")
                        {
                            Log($"[GiProbe] DrawableOverrule.{m.Name}({string.Join(",", System.Linq.Enumerable.Select(m.GetParameters(),
                                                                                      pp => pp.ParameterType.Name + " " + pp.Name))}) : ret={m.ReturnType.Name}"
                                + $" virtual={m.IsVirtual}");
                        }
                    }
                }

                // 3) Тип аргумента WorldDraw.
                var wdType = System.Linq.Enumerable.FirstOrDefault(asm.GetTypes(), a => a.Name == "WorldDraw");
                if (wdType != null)
                {
                    // Only the property type is reported, together with selected public instance
                    // methods on that type.
                    var geomProp = wdType.GetProperty("Geometry", BindingFlags.Public | BindingFlags.Instance);
                    Log("[GiProbe] WorldDraw.Geometry : " + (geomProp != null ? geomProp.PropertyType.Name : "НЕТ"));
                    if (geomProp != null)
                    {
                        // Overloads are listed separately, each with its parameter type names.
                        var gms = System.Linq.Enumerable.Where(geomProp.PropertyType.GetMethods(BindingFlags.Public | BindingFlags.Instance),
                            m => m.Name == "Draw" || m.Name == "Text" || m.Name == "Polyline" || m.Name == "RawGeometry");
                        foreach (var m in gms)
                            Log($"[GiProbe]   Geometry.{m.Name}({string.Join(",", System.Linq.Enumerable.Select(m.GetParameters(), pp => pp.ParameterType.Name))}) : ret={m.ReturnType.Name}");
                    }
                }

                // 4) Свойство Entity.Drawable — жив ли?
                var drProp = ent.GetProperty("Drawable", BindingFlags.Public | BindingFlags.Instance);
                // Reports the property's type name, or the missing marker if Entity exposes no
                // such public instance property.
                Log("[GiProbe] Entity.Drawable : " + (drProp != null ? drProp.PropertyType.Name : "НЕТ"));
            }
            catch (System.Exception ex) { Log("[GiProbe] fail: " + ex.Message); }
        }
        private static void Log(string s)
        {
            // Exceptions from the sink are swallowed so logging cannot abort the probe.
            try { GetProbeLogSink()?.Invoke(s); } catch { }
        }
        public static Action<string> GetProbeLogSink()
        {
            return _logSink;
        }
        /// <summary>
        /// Passing null turns probe output off.
        /// </summary>
        public static void SetProbeLogSink(Action<string> sink)
        {
            _logSink = sink;
        }
    }
}
