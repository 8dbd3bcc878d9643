/*
 * Reads text-related data from AutoCAD entities by reflection and decides whether an entity is
 * shown. EntityReflector looks up public instance properties by name from fixed candidate lists
 * and takes the first one that yields a usable value. A missing or throwing property is swallowed,
 * and the next candidate is tried. EntityVisibility checks the entity's own Visible flag, then its
 * layer's off and frozen state, remembering each layer's result in a caller-supplied dictionary.
 * Both classes send diagnostics only through their optional LogSink delegates, which do nothing
 * while null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace Basemap;

/// <summary>
/// Чтение свойств текстовых сущностей (содержимое, позиция, высота, угол, цвет, атрибуты)
/// и карта их свойств — всё через рефлексию для устойчивости.
/// </summary>
public static partial class EntityReflector
{
    private static bool _dumped;

    /// <summary>Лог диагностики текста. null — отключено.</summary>
    public static Action<string>? LogSink { get; set; }

    /// <summary>Фрагменты имени типа, по которым сущность считается текстовой.</summary>
    private static readonly string[] TextTypeMarkers = { "Text", "MText", "Attribute" };

    /// <summary>Свойства-содержимое, которые пробуем по порядку (первое непустое).</summary>
    private static readonly string[] ContentProps = { "TextString", "Contents", "Text" };

    /// <summary>Свойства-позиции в порядке предпочтения.</summary>
    private static readonly string[] PositionProps = { "Position", "Location", "TextLocation", "InsertionPoint" };

    /// <summary>Свойства-высоты в порядке предпочтения.</summary>
    private static readonly string[] HeightProps = { "Height", "TextHeight", "CharacterHeight", "NomTextHeight" };

    /// <summary>Свойства-угла в порядке предпочтения.</summary>
    private static readonly string[] RotationProps = { "Rotation", "TextRotation", "RotationAngle" };

    /// <summary>Свойства-цвета в порядке предпочтения (возвращаем как RGB).</summary>
    private static readonly string[] ColorProps = { "Color", "TextColor", "EntityColor" };

    /// <summary>Содержит ли имя типа один из текстовых маркеров.</summary>
    private static bool IsTextTypeName(string typeName)
    {
        // Matching is a case-insensitive substring test, so a type name such as "DBText" or
        // "AttributeReference" counts as text because it contains "Text" or "Attribute"; the first
        // marker found ends the loop.
        foreach (string marker in TextTypeMarkers)
        {
            if (typeName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Снять карту свойств текстовой сущности и собрать лог — всё рефлексией.
    /// </summary>
    private static void EntityDump(Entity ent)
    {
        // Any exception from reflecting over this type is caught and reported through LogSink
        // instead of reaching the caller.
        try
        {
            var sb = new StringBuilder();
            sb.Append($"[TextProbe-MAP] {ent.GetType().Name} props: ");
            // Each public instance property is appended as Name:TypeName followed by a space,
            // producing one log line per entity dumped.
            foreach (PropertyInfo p in ent.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                sb.Append(p.Name).Append(':').Append(p.PropertyType.Name).Append(' ');
            LogSink?.Invoke(sb.ToString());
        }
        catch (System.Exception ex) { LogSink?.Invoke("[TextProbe] dump fail: " + ex.Message); }
    }

    /// <summary>
    /// Сущности-атрибуты из свойства Attributes (неудалённые, открытые на чтение).
    /// </summary>
    private static IEnumerable<Entity> EnumerateAttributes(Transaction tr, Entity ent)
    {
        // Attributes is looked up by name, so entity types without such a property yield no
        // attributes rather than failing.
        PropertyInfo? attributesProp = ent.GetType().GetProperty("Attributes", BindingFlags.Public | BindingFlags.Instance);
        object? attrs = null;
        // A throwing getter is treated the same as a missing property.
        try { attrs = attributesProp?.GetValue(ent, null); } catch { }
        if (attrs == null) yield break;

        // This is an iterator, so GetObject below runs only as the caller enumerates; the
        // transaction must still be usable at that point.
        foreach (ObjectId id in EnumerateEntityIds(attrs))
        {
            // Null or invalid ids, ids that fail to open, objects that are not entities and erased
            // entities are each skipped, so the sequence may be shorter than the collection.
            if (id == ObjectId.Null || !id.IsValid) continue;
            Entity? ae = null;
            try { ae = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
            if (ae == null || ae.IsErased) continue;
            yield return ae;
        }
    }

    /// <summary>
    /// Универсально перебирает ObjectId внутри любой коллекции.
    /// </summary>
    private static IEnumerable<ObjectId> EnumerateEntityIds(object collection)
    {
        // Anything that is not IEnumerable yields nothing, and elements that are not boxed
        // ObjectId values are skipped.
        if (collection is System.Collections.IEnumerable enumerable)
            foreach (object? o in enumerable)
                if (o is ObjectId id) yield return id;
    }

    /// <summary>
    /// Первое содержательное текстовое свойство из списка.
    /// </summary>
    private static string? ReadContent(Entity ent)
    {
        Type type = ent.GetType();
        foreach (string name in ContentProps)
        {
            PropertyInfo? p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // Only string-typed properties are considered; a property with a matching name but
            // another type is passed over.
            if (p == null || p.PropertyType != typeof(string)) continue;
            try
            {
                // Null or empty values fall through to the next name, e.g. TextString "" and
                // Contents "A" gives "A".
                if (p.GetValue(ent, null) is string s && !string.IsNullOrEmpty(s))
                    return s;
            }
            catch { /* свойство индексированное / недоступное */ }
        }
        // Null means no candidate produced non-empty text.
        return null;
    }

    /// <summary>
    /// Читает позицию из любого из поддерживаемых свойств.
    /// </summary>
    private static bool ReadPosition(Entity ent, out double px, out double py)
    {
        // Both outputs start at zero before any candidate property is tried.
        px = py = 0;
        Type type = ent.GetType();
        foreach (string name in PositionProps)
        {
            PropertyInfo? p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) continue;
            object? pos;
            try { pos = p.GetValue(ent, null); }
            catch { continue; }
            if (pos == null) continue;
            // The point is read through its X and Y properties rather than a fixed type, so any
            // returned object exposing both works; Z is ignored.
            PropertyInfo? ax = pos.GetType().GetProperty("X");
            PropertyInfo? ay = pos.GetType().GetProperty("Y");
            if (ax == null || ay == null) continue;
            // A conversion failure moves on to the next candidate property.
            try
            {
                px = Convert.ToDouble(ax.GetValue(pos, null));
                py = Convert.ToDouble(ay.GetValue(pos, null));
                return true;
            }
            catch { continue; }
        }
        return false;
    }

    /// <summary>
    /// Первая положительная высота из списка. 0 — не нашли.
    /// </summary>
    private static double ReadHeight(Entity ent, string[] propNames)
    {
        Type type = ent.GetType();
        foreach (string name in propNames)
        {
            PropertyInfo? p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) continue;
            try
            {
                object? v = p.GetValue(ent, null);
                if (v == null) continue;
                double h = Convert.ToDouble(v);
                // Zero and negative values are skipped, so Height 0 and TextHeight 2.5 gives 2.5;
                // a value Convert cannot handle throws and falls through to the next name.
                if (h > 0) return h;
            }
            catch { }
        }
        // 0 is the not-found result; because only positive heights are returned above, it cannot
        // be confused with a real height.
        return 0;
    }

    /// <summary>
    /// Первый числовой параметр (без фильтра по положительности) — для углов и т. д.
    /// </summary>
    private static double ReadNumeric(Entity ent, string[] propNames)
    {
        Type type = ent.GetType();
        foreach (string name in propNames)
        {
            PropertyInfo? p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) continue;
            try
            {
                object? v = p.GetValue(ent, null);
                // Unlike ReadHeight, the first non-null value wins even when it is zero or
                // negative, so a Rotation of 0 stops the search.
                if (v != null) return Convert.ToDouble(v);
            }
            catch { }
        }
        // A missing value also reads as 0, indistinguishable from a real zero angle.
        return 0;
    }

    /// <summary>
    /// Read color from first matching property name (object with Red/Green/Blue → RGB bytes).
    /// </summary>
    private static (byte R, byte G, byte B)? ReadColor(Entity ent, string[] propNames)
    {
        Type type = ent.GetType();
        foreach (string name in propNames)
        {
            PropertyInfo? p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) continue;
            object? col;
            try { col = p.GetValue(ent, null); }
            catch { continue; }
            if (col == null) continue;

            // The color object is probed for Red, Green and Blue properties; a candidate lacking
            // any of the three is skipped.
            Type colType = col.GetType();
            PropertyInfo? pr = colType.GetProperty("Red");
            PropertyInfo? pg = colType.GetProperty("Green");
            PropertyInfo? pb = colType.GetProperty("Blue");
            if (pr == null || pg == null || pb == null) continue;
            try
            {
                // Each channel goes through Convert.ToInt32 and then a byte cast, e.g. Red 200
                // gives 200; a failed conversion moves on to the next name.
                return (
                    (byte)Convert.ToInt32(pr.GetValue(col, null)),
                    (byte)Convert.ToInt32(pg.GetValue(col, null)),
                    (byte)Convert.ToInt32(pb.GetValue(col, null)));
            }
            catch { continue; }
        }
        // Null means no candidate exposed readable RGB channels.
        return null;
    }
}

/// <summary>
/// Причина невидимости сущности — сама скрыта или её слой выключен/заморожен.
/// </summary>
public static class EntityVisibility
{
    /// <summary>Пробовался ли дамп видимости.</summary>
    private static bool _probed;

    /// <summary>Лог диагностики видимости. null — отключено.</summary>
    public static Action<string>? LogSink { get; set; }

    /// <summary>
    /// Проверка видимости.
    /// </summary>
    public static bool IsEntityVisible(Entity ent, Transaction tr, Dictionary<string, bool[]>? cache)
    {
        if (ent == null) return false;

        // A throwing Visible getter is ignored and the layer check still runs; an entity reporting
        // itself hidden returns false without touching the layer table.
        try { if (!ent.Visible) return false; } catch { }

        string? layer = null;
        try { layer = ent.Layer; } catch { }
        // With no layer name there is no layer state to check, so the entity counts as visible.
        if (string.IsNullOrEmpty(layer)) return true;

        // With a null cache, a fresh dictionary is made on each call, so nothing is remembered
        // between calls; passing the same dictionary across calls reuses layer lookups. Keys
        // compare case-insensitively.
        cache ??= new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
        if (!cache.TryGetValue(layer, out bool[]? flags))
        {
            // flags[0] holds the layer's off state and flags[1] its frozen state; both start
            // false.
            flags = new bool[2];
            try
            {
                Database db = ent.Database;
                if (db != null && tr != null)
                {
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // A layer missing from the table, a null database or transaction, or any
                    // exception leaves both flags false, so the entity is reported visible.
                    if (lt.Has(layer))
                    {
                        var ltr = (LayerTableRecord)tr.GetObject(lt[layer], OpenMode.ForRead);
                        flags[0] = ltr.IsOff;
                        flags[1] = ltr.IsFrozen;
                    }
                }
            }
            catch { }
            // The result is stored even when the lookup failed, so later calls with the same cache
            // do not retry that layer.
            cache[layer] = flags;
        }

        // Example: layer "A" off but not frozen gives flags {true, false}, so the entity is
        // reported hidden.
        if (flags[0] || flags[1]) return false;
        return true;
    }

    /// <summary>
    /// Диагностический дамп полей видимости.
    /// </summary>
    public static void ProbeVisibility(Entity ent, Transaction tr)
    {
        // The flag is set before any work, so the dump runs at most once even if it fails or
        // returns early; calls with a null entity or transaction return without setting it.
        if (_probed || ent == null || tr == null) return;
        _probed = true;
        try
        {
            Type et = ent.GetType();
            // Each property found is logged with its type name and value; a throwing getter is
            // logged as GET-FAIL instead of ending the dump.
            foreach (string pn in new[] { "Visible", "IsVisible", "Visibility" })
            {
                PropertyInfo? p = et.GetProperty(pn, BindingFlags.Public | BindingFlags.Instance);
                if (p == null) continue;
                object? val;
                try { val = p.GetValue(ent, null); }
                catch { val = "GET-FAIL"; }
                LogSink?.Invoke($"[VisProbe] Entity.{pn} : {p.PropertyType.Name} = {val}");
            }

            string? layer = null;
            try { layer = ent.Layer; } catch { }
            if (string.IsNullOrEmpty(layer)) { LogSink?.Invoke("[VisProbe] entity.Layer пусто"); return; }

            Database db = ent.Database;
            if (db == null) return;
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layer)) { LogSink?.Invoke("[VisProbe] слой '" + layer + "' нет в LayerTable"); return; }

            // The record is read as a DBObject through reflection, so flags its type lacks are
            // simply not logged.
            DBObject rec = tr.GetObject(lt[layer], OpenMode.ForRead);
            Type rt = rec.GetType();
            foreach (string pn in new[] { "IsOff", "IsFrozen", "IsLocked", "IsHidden", "IsPlottable" })
            {
                PropertyInfo? p = rt.GetProperty(pn, BindingFlags.Public | BindingFlags.Instance);
                if (p == null) continue;
                object? val;
                try { val = p.GetValue(rec, null); }
                catch { val = "GET-FAIL"; }
                LogSink?.Invoke($"[VisProbe] LayerTableRecord('{layer}').{pn} : {p.PropertyType.Name} = {val}");
            }
        }
        catch (System.Exception ex) { LogSink?.Invoke("[VisProbe] fail: " + ex.Message); }
    }
}
