using System;
using System.Reflection;
using Teigha.DatabaseServices;

namespace App.Map;

/// <summary>
/// Одноразовая диагностика: какие поля видимости реально есть у entity и ее
/// слоя на nanoCAD (по образцу дампа свойств в TextEntityFinder). Логирует
/// ТОЛЬКО булевы поля; выход — через GetProbeLogger().
/// </summary>
public static class LayerVisibility
{
    private static bool probeDone;
    private static System.Action<string>? probeLogger;

    /// <summary>
    /// Видимость entity + слоя. false, если кандидат нужно пропустить.
    /// Кэширует проверку слоя по имени (одна проверка на уникальное имя слоя).
    /// </summary>
    public static bool IsEntityVisible(
        Entity entity, Transaction tr, System.Collections.Generic.Dictionary<string, bool[]> layerCache)
    {
        if (entity == null) return false;

        // 1) Личная видимость самой entity (рады, если API доступен)
        try
        {
            if (!entity.Visible) return false;
        }
        catch
        {
            /* нет Visible — допускаем, будем ориентироваться на слой */
        }

        // 2) Имя слоя entity
        string? lname = null;
        try { lname = entity.Layer; }
        catch { /* нет слоя */ }

        if (string.IsNullOrEmpty(lname)) return true; // нечем фильтровать — оставляем

        if (layerCache == null)
        {
            layerCache = new System.Collections.Generic.Dictionary<string, bool[]>(System.StringComparer.OrdinalIgnoreCase);
        }
        if (!layerCache.TryGetValue(lname, out bool[]? cached))
        {
            // 3) Видимость ЕЕ СЛОЯ (LayerTableRecord: IsOff, IsFrozen)
            cached = new bool[2]; // [0] = IsOff, [1] = IsFrozen
            try
            {
                Database? db = entity.Database;
                if (db != null && tr != null)
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (lt.Has(lname))
                    {
                        var ltr = (LayerTableRecord)tr.GetObject(lt[lname], OpenMode.ForRead);
                        cached[0] = ltr.IsOff;
                        cached[1] = ltr.IsFrozen;
                    }
                }
            }
            catch { /* ошибка — не прячем слой */ }
            layerCache[lname] = cached;
        }

        if (cached[0] || cached[1]) return false; // IsOff или IsFrozen — слой скрыт, прочь

        return true;
    }

    /// <summary>
    /// Дампит булевы свойства entity и её слоя: выдают факт существования
    /// конкретных имён полей (Visible/IsVisible/IsOff/IsFrozen). Срабатывает один раз.
    /// </summary>
    public static void ProbeVisibility(Entity entity, Transaction tr)
    {
        if (probeDone) return; // одноразовый дамп за сессию
        if (entity == null || tr == null) return;
        probeDone = true;

        try
        {
            Type t = entity.GetType();
            foreach (string name in new[] { "Visible", "IsVisible", "Visibility" })
            {
                PropertyInfo? p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (p == null) continue;
                object? v;
                try { v = p.GetValue(entity, null); }
                catch { v = "GET-FAIL"; }
                GetProbeLogger()?.Invoke($"[VisProbe] Entity.{name} : {p.PropertyType.Name} = {v}");
            }

            string? lname = null;
            try { lname = entity.Layer; } catch { /* нет слоя */ }
            if (string.IsNullOrEmpty(lname))
            {
                GetProbeLogger()?.Invoke("[VisProbe] entity.Layer пусто");
                return;
            }

            Database? db = entity.Database;
            if (db == null) return;
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(lname))
            {
                GetProbeLogger()?.Invoke($"[VisProbe] слой '{lname}' нет в LayerTable");
                return;
            }
            ObjectId layerId = lt[lname];
            DBObject ltr = tr.GetObject(layerId, OpenMode.ForRead);
            Type layerType = ltr.GetType();
            foreach (string name in new[] { "IsOff", "IsFrozen", "IsLocked", "IsHidden", "IsPlottable" })
            {
                PropertyInfo? p = layerType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (p == null) continue;
                object? v;
                try { v = p.GetValue(ltr, null); }
                catch { v = "GET-FAIL"; }
                GetProbeLogger()?.Invoke($"[VisProbe] LayerTableRecord('{lname}').{name} : {p.PropertyType.Name} = {v}");
            }
        }
        catch (System.Exception ex)
        {
            GetProbeLogger()?.Invoke($"[VisProbe] fail: {ex.Message}");
        }
    }

    public static System.Action<string>? GetProbeLogger() { return probeLogger; }

    public static void SetProbeLogger(System.Action<string> value) { probeLogger = value; }
}
