/*
 * Reads label data from drawing entities by reflection: each reader walks a list of candidate
 * property names in order and takes the first one that gives a usable value. When nothing fits,
 * the readers return null, 0 or false and do not throw. Attribute entities are reached through the
 * Attributes collection and opened inside the caller's transaction. Diagnostic output goes through
 * a delegate set with SetLogger; until then, logging does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace App.Map;

/// <summary>
/// Доставание полей Text-entity через рефлексию по списку кандидатов имён
/// (API менялось между версиями); если ни одно не нашлось — null/0,
/// чтобы карта не упала, а подпись просто пропала.
/// </summary>
public static partial class TextEntityFinder
{
    private static bool dumpDone;
    /// <summary>
    /// Stays null until SetLogger is called, and every call site uses GetLogger()?.Invoke, so
    /// logging silently does nothing before that.
    /// </summary>
    private static System.Action<string>? logger;

    /// <summary>true, если имя типа похоже на текстовый entity (Text/MText/Attribute).</summary>
    private static bool IsTextTypeName(string typeName)
    {
        // Case-insensitive substring match, so a name such as "MText" already matches on the
        // "Text" marker.
        foreach (string marker in typeNameMarkers)
        {
            if (typeName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lazy iterator: the Attributes property is read and the ids are opened only while the caller
    /// enumerates, so outerTr must still be open at that point. An entity without such a property
    /// yields nothing.
    /// </summary>
    private static IEnumerable<Entity> EnumerateAttributes(
        Transaction outerTr, Entity entity)
    {
        PropertyInfo? attrsProp =
            entity.GetType().GetProperty("Attributes",
                BindingFlags.Public | BindingFlags.Instance);
        object? attrs = null;
        try { attrs = attrsProp?.GetValue(entity, null); }
        catch { /* может не быть */ }
        if (attrs == null) yield break;

        // Null, invalid or erased ids are skipped without error, as are ids that fail to open or
        // do not open as an Entity.
        foreach (ObjectId id in EnumerateObjectIds(attrs))
        {
            if (id == ObjectId.Null || !id.IsValid) continue;
            Entity? attr = null;
            try { attr = outerTr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch { /* удалён/другая БД */ }
            if (attr is null || attr.IsErased) continue;
            yield return attr;
        }
    }

    private static IEnumerable<ObjectId> EnumerateObjectIds(object source)
    {
        // A source that is not enumerable yields nothing, and elements that are not ObjectId are
        // dropped, so a collection of some other element type gives an empty sequence.
        if (source is not System.Collections.IEnumerable e) yield break;
        foreach (object o in e)
            if (o is ObjectId id) yield return id;
    }

    /// <summary>Текст entity через первое непустое строковое свойство.</summary>
    private static string? ReadText(Entity entity)
    {
        Type t = entity.GetType();
        // The array order sets the priority: TextString wins over Contents, and Contents over
        // Text. A property whose declared type is not string, or whose value is empty, lets the
        // next name be tried.
        foreach (string name in textPropNames)
        {
            PropertyInfo? p =
                t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || p.PropertyType != typeof(string)) continue;
            try
            {
                string? s = p.GetValue(entity, null) as string;
                if (!string.IsNullOrEmpty(s))
                {
                    return s;
                }
            }
            catch
            {
                continue;
            }
        }
        return null;
    }

    private static bool TryReadPoint(Entity entity, out double x, out double y)
    {
        x = y = 0;
        Type t = entity.GetType();
        foreach (string name in pointPropNames)
        {
            PropertyInfo? p =
                t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) continue;
            object? v = null;
            try { v = p.GetValue(entity, null); }
            catch
            {
                continue;
            }
            if (v == null) continue;
            // The point value is inspected by reflection too, so no particular point struct is
            // required.
            PropertyInfo? px = v.GetType().GetProperty("X");
            PropertyInfo? py = v.GetType().GetProperty("Y");
            if (px is null || py is null) continue;
            try
            {
                x = Convert.ToDouble(px.GetValue(v, null));
                y = Convert.ToDouble(py.GetValue(v, null));
                return true;
            }
            catch
            {
                continue;
            }
        }
        return false;
    }

    /// <summary>Первое ненулевое число у Text entity (высота/размер шрифта).</summary>
    private static double ReadPositiveNumber(Entity entity, string[] names)
    {
        Type t = entity.GetType();
        // Zero and negative values are skipped. For example, Height = 0 with TextHeight = 2.5
        // returns 2.5. The result 0 means that no candidate gave a positive number.
        foreach (string name in names)
        {
            PropertyInfo? p =
                t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p is null) continue;
            try
            {
                object? v = p.GetValue(entity, null);
                if (v is null) continue;
                double d = Convert.ToDouble(v);
                if (d > 0)
                {
                    return d;
                }
            }
            catch
            {
                continue;
            }
        }
        return 0;
    }

    /// <summary>Число как есть (без фильтра &gt;0).</summary>
    private static double ReadNumber(Entity entity, string[] names)
    {
        Type t = entity.GetType();
        // Unlike ReadPositiveNumber, the first readable value is returned even if it is 0 or
        // negative. A Rotation of 0 therefore ends the search instead of falling through to
        // TextRotation. The result is also 0 when no name resolves.
        foreach (string name in names)
        {
            PropertyInfo? p =
                t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p is null) continue;
            try
            {
                object? v = p.GetValue(entity, null);
                if (v is null) continue;
                return Convert.ToDouble(v);
            }
            catch
            {
                continue;
            }
        }
        return 0;
    }

    /// <summary>Распаковывает byte-цвет из объекта со свойствами Red/Green/Blue.</summary>
    private static (byte R, byte G, byte B)? ReadColor(Entity entity, string[] names)
    {
        Type t = entity.GetType();
        // A candidate counts only if its value has all three of Red, Green and Blue. The result is
        // null when no candidate gives such an object or all conversions fail.
        foreach (string name in names)
        {
            PropertyInfo? p =
                t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p is null) continue;
            object? v;
            try { v = p.GetValue(entity, null); }
            catch { continue; }
            if (v is null) continue;

            Type vt = v.GetType();
            PropertyInfo? r = vt.GetProperty("Red");
            PropertyInfo? g = vt.GetProperty("Green");
            PropertyInfo? b = vt.GetProperty("Blue");
            if (r is not null && g is not null && b is not null)
            {
                try
                {
                    // Each channel goes through Convert.ToInt32 and is then cast to byte. A
                    // conversion exception skips to the next candidate name.
                    return ((byte)Convert.ToInt32(r.GetValue(v, null)),
                            (byte)Convert.ToInt32(g.GetValue(v, null)),
                            (byte)Convert.ToInt32(b.GetValue(v, null)));
                }
                catch { continue; }
            }
        }
        return null;
    }

    /// <summary>
    /// Дамп свойств Text entity в лог (через <see cref="GetLogger"/>) — чтобы понять
    /// имена API на реальной nanoCAD.
    /// </summary>
    private static void DumpProperties(Entity entity)
    {
        // Reflection errors are caught here and logged as a single line, so a dump never breaks
        // the caller.
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"[TextProbe-MAP] {entity.GetType().Name} props: ");
            // Only property names and their type names are listed, as space-separated Name:Type
            // pairs. No getter is invoked, so no value is read.
            foreach (PropertyInfo p in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                sb.Append(p.Name).Append(':').Append(p.PropertyType.Name).Append(' ');
            }
            GetLogger()?.Invoke(sb.ToString());
        }
        catch (System.Exception ex)
        {
            GetLogger()?.Invoke($"[TextProbe] dump fail: {ex.Message}");
        }
    }

    // ————————————————————— Имена, встречающиеся в разных моделях -—

    private static readonly string[] typeNameMarkers = { "Text", "MText", "Attribute" };
    /// <summary>
    /// The order in each of these arrays is the lookup priority used by the reader that consumes
    /// it.
    /// </summary>
    private static readonly string[] textPropNames = { "TextString", "Contents", "Text" };
    private static readonly string[] pointPropNames = { "Position", "Location", "TextLocation", "InsertionPoint" };
    private static readonly string[] heightPropNames = { "Height", "TextHeight", "CharacterHeight", "NomTextHeight" };
    private static readonly string[] rotationPropNames = { "Rotation", "TextRotation", "RotationAngle" };
    private static readonly string[] colorPropNames = { "Color", "TextColor", "EntityColor" };

    public static System.Action<string>? GetLogger()
    {
        return logger;
    }

    /// <summary>
    /// Replaces any previous delegate. Passing a delegate that writes to a file, for example
    /// CrashLogger.AppendLog, sends the probe output there.
    /// </summary>
    public static void SetLogger(System.Action<string> value)
    {
        logger = value;
    }
}
