/*
 * Keeps map-load settings in the active drawing as one Xrecord reached through the named objects
 * dictionary, then the RastrNet dictionary, then MapLoad, with the settings stored as JSON in a
 * single text value. LoadSettings walks that chain read-only and returns MapLoadSettings.Defaults
 * at each missing link, at an empty buffer or after an exception, logging which case applied.
 * SaveSettings locks the document, creates the dictionary and the record when they are absent,
 * replaces the record's data and commits. Both methods log the area fields and the last window
 * through Trace.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using RastrNet.Core.Settings;
using APPL = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Basemap;

/// <summary>
/// Хранилище настроек загрузки карты в чертеже: Xrecord в named-objects-dictionary
/// (RastrNet → MapLoad), JSON в текстовом значении.
/// Defaults — если запись отсутствует или чтение не удалось.
/// </summary>
public static class MapSettingsStore
{
    /// <summary>
    /// These two keys form the lookup path; renaming either makes records saved under the old names
    /// invisible to LoadSettings.
    /// </summary>
    private const string DictionaryName = "RastrNet";
    private const string RecordName     = "MapLoad";

    private static void Trace(string why, MapLoadSettings s)
    {
        // Any exception is swallowed, so logging can never abort a load or a save.
        try
        {
            RuntimeLog.WriteLine($"[AreaTrace] {why}: use={s.AreaUsePreset} lat={s.AreaLat:F6} lon={s.AreaLon:F6} " +
                             $"side={s.AreaSideM:F1} refine={s.AreaRefinePicker} " +
                             $"lastWin={(s.HasLastWindow() ? $"[{s.LastWinX0:F2}..{s.LastWinX1:F2}]x[{s.LastWinY0:F2}..{s.LastWinY1:F2}]" : "нет")}");
        }
        catch { }
    }

    /// <summary>Читает сохранённые настройки. При любой ошибке → defaults.</summary>
    public static MapLoadSettings LoadSettings()
    {
        try
        {
            Document? doc = APPL.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                RuntimeLog.WriteLine("[AreaTrace] load: нет документа -> Defaults");
                return MapLoadSettings.Defaults();
            }

            // Xrecord из named-objects-dictionary.
            var db = doc.Database;
            using var tr = db.TransactionManager.StartTransaction();

            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(DictionaryName))
            {
                tr.Commit();
                RuntimeLog.WriteLine("[AreaTrace] load: нет словаря RastrNet -> Defaults");
                return MapLoadSettings.Defaults();
            }
            var root = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryName), OpenMode.ForRead);
            if (!root.Contains(RecordName))
            {
                tr.Commit();
                RuntimeLog.WriteLine("[AreaTrace] load: нет Xrecord MapLoad -> Defaults");
                return MapLoadSettings.Defaults();
            }
            var rec = (Xrecord)tr.GetObject(root.GetAt(RecordName), OpenMode.ForRead);

            using ResultBuffer? rb = rec.Data;
            if (rb == null)
            {
                tr.Commit();
                RuntimeLog.WriteLine("[AreaTrace] load: пустой ResultBuffer -> Defaults");
                return MapLoadSettings.Defaults();
            }

            // Only the first Text-typed value holding a string is parsed; other typed values are
            // skipped, and a buffer with none falls through to the defaults.
            var it = rb.GetEnumerator();
            while (it.MoveNext())
            {
                TypedValue tv = it.Current;
                if (tv.TypeCode != (int)DxfCode.Text) continue;
                string? json = tv.Value as string;
                if (json == null) continue;
                // The commit comes before FromJson, so a parse exception is caught below and
                // yields the defaults.
                tr.Commit();
                var fromDb = MapLoadSettings.FromJson(json);
                RuntimeLog.WriteLine($"[AreaTrace] load: json {json.Length} симв.");
                Trace("", fromDb);
                return fromDb;
            }

            tr.Commit();
        }
        catch (Exception ex)
        {
            // Bad casts, such as an entry of an unexpected type under either key, also end here
            // and return the defaults.
            RuntimeLog.WriteLine("[AreaTrace] load EX: " + ex.Message);
        }

        return MapLoadSettings.Defaults();
    }

    public static void SaveSettings(MapLoadSettings s)
    {
        // Unlike LoadSettings, saving throws when no document is active instead of falling back
        // quietly.
        Document doc = APPL.DocumentManager.MdiActiveDocument
            ?? throw new InvalidOperationException("Нет документа.");
        var db = doc.Database;

        Trace("", s);

        // В словарь чертежа.
        using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The named objects dictionary is opened for write from the start because the
                // RastrNet dictionary may have to be added to it.
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary root;
                if (nod.Contains(DictionaryName))
                    root = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryName), OpenMode.ForWrite);
                else
                {
                    root = new DBDictionary();
                    nod.SetAt(DictionaryName, root);
                    tr.AddNewlyCreatedDBObject(root, true);
                }

                Xrecord rec;
                if (root.Contains(RecordName))
                    rec = (Xrecord)tr.GetObject(root.GetAt(RecordName), OpenMode.ForWrite);
                else
                {
                    rec = new Xrecord();
                    root.SetAt(RecordName, rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }

                string json = s.ToJson();
                // Assigning a new buffer drops the record's earlier values, so after a save it
                // holds exactly one text value.
                rec.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, json));

                tr.Commit();
                RuntimeLog.WriteLine($"[AreaTrace] save: COMMIT ok, json {json.Length} симв.");
            }
    }
}
