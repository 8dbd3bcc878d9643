/*
 * Reads and writes map-load settings as one JSON string kept in an Xrecord under a "RastrNet"
 * dictionary in the active drawing's named objects dictionary. LoadMapSettings opens everything
 * read-only without a document lock and returns defaults when the document, dictionary, record or
 * data is missing, or when anything throws. SaveMapSettings locks the document, creates the
 * dictionary and Xrecord on first use and replaces the record's data each time. Both write trace
 * lines through DiagnosticLog.
 */
using System;
using Teigha.DatabaseServices;
using RastrNet.Core.Settings;

namespace App.Map;

/// <summary>
/// Сохраняет настройки загрузки карты в Named Object Dictionary чертежа.
/// Ключ: RastrNet/MapLoad. Формат — JSON (через MapLoadSettings.ToJson).
/// </summary>
public static class MapSettingsStore
{
    private const string NOD_ROOT = "RastrNet";
    private const string RECORD_KEY = "MapLoad";

    private static void LogArea(string msg, MapLoadSettings cfg)
    {
        // Logging failures are swallowed, so a trace problem never breaks a load or a save.
        try { DiagnosticLog.LogLine(FormatLine(msg, cfg)); } catch { }
    }

    /// <summary>Загрузка настроек из NOD RastrNet/MapLoad; при отсутствии записи или ошибке — Defaults.</summary>
    public static MapLoadSettings LoadMapSettings()
    {
        try
        {
            var doc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { DiagnosticLog.LogLine("[AreaTrace] load: нет документа -> Defaults"); return MapLoadSettings.Defaults(); }
            Database db = doc.Database;
            using Transaction tr = db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // Each early exit ends the read-only transaction with a commit before returning
            // defaults.
            if (!nod.Contains(NOD_ROOT)) { tr.Commit(); DiagnosticLog.LogLine("[AreaTrace] load: нет словаря RastrNet -> Defaults"); return MapLoadSettings.Defaults(); }
            var root = (DBDictionary)tr.GetObject(nod.GetAt(NOD_ROOT), OpenMode.ForRead);
            if (!root.Contains(RECORD_KEY)) { tr.Commit(); DiagnosticLog.LogLine("[AreaTrace] load: нет Xrecord MapLoad -> Defaults"); return MapLoadSettings.Defaults(); }
            var xrec = (Xrecord)tr.GetObject(root.GetAt(RECORD_KEY), OpenMode.ForRead);
            ResultBuffer? rb = xrec.Data;
            if (rb == null) { tr.Commit(); DiagnosticLog.LogLine("[AreaTrace] load: пустой ResultBuffer -> Defaults"); return MapLoadSettings.Defaults(); }
            // Only the first Text entry is read and other type codes are skipped. With no Text
            // entry, the loop ends and defaults are returned below.
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (int)DxfCode.Text && tv.Value is string s) // строковое значение
                {
                    // The transaction is finished before parsing. If FromJson throws, the catch
                    // below logs it and defaults are returned.
                    tr.Commit();
                    var cfg = MapLoadSettings.FromJson(s);
                    DiagnosticLog.LogLine($"[AreaTrace] load: json {s.Length} симв.");
                    LogArea("", cfg);
                    return cfg;
                }
            }
            tr.Commit();
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogLine("[AreaTrace] load EX: " + ex.Message);
        }
        return MapLoadSettings.Defaults();
    }

    /// <summary>Сохранить настройки в NOD под RastrNet/MapLoad.</summary>
    public static void SaveMapSettings(MapLoadSettings cfg)
    {
        var doc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        // Unlike loading, saving with no active document throws instead of falling back.
        if (doc == null) throw new InvalidOperationException("Нет документа.");
        Database db = doc.Database;
        LogArea("", cfg);
        // Writing to the database needs the document lock, which covers the whole transaction.
        using (doc.LockDocument())
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary root;
            // On the first save, the root dictionary and then the Xrecord are created and added to
            // the transaction.
            if (nod.Contains(NOD_ROOT))
                root = (DBDictionary)tr.GetObject(nod.GetAt(NOD_ROOT), OpenMode.ForWrite);
            else { root = new DBDictionary(); nod.SetAt(NOD_ROOT, root); tr.AddNewlyCreatedDBObject(root, true); }
            Xrecord xrec;
            if (root.Contains(RECORD_KEY))
                xrec = (Xrecord)tr.GetObject(root.GetAt(RECORD_KEY), OpenMode.ForWrite);
            else { xrec = new Xrecord(); root.SetAt(RECORD_KEY, xrec); tr.AddNewlyCreatedDBObject(xrec, true); }
            string json = cfg.ToJson();
            // Any earlier data is replaced by a single Text entry, which is the shape
            // LoadMapSettings reads back.
            xrec.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, json));
            tr.Commit();
            DiagnosticLog.LogLine($"[AreaTrace] save: COMMIT ok, json {json.Length} симв.");
        }
    }

    private static string FormatLine(string msg, MapLoadSettings c)
    {
        // Window bounds print with two decimals, so 12.345 shows as 12.35, and "нет" is used when
        // there is no last window.
        string win = c.HasLastWindow()
            ? $"[{c.LastWinX0:F2}..{c.LastWinX1:F2}]x[{c.LastWinY0:F2}..{c.LastWinY1:F2}]"
            : "нет";
        return $"[AreaTrace] {msg}: use={c.AreaUsePreset} lat={c.AreaLat:F6} lon={c.AreaLon:F6} " +
               $"side={c.AreaSideM:F1} refine={c.AreaRefinePicker} lastWin={win}";
    }
}
