/*
 * Stores rasterize settings as JSON inside the drawing. A dictionary under the drawing's
 * named-objects dictionary holds one Xrecord whose text value is the serialized settings. Loading
 * only reads, and falls back to defaults on any gap or error. Saving locks the document and
 * creates the dictionary and the Xrecord the first time, so a load after a save in the same
 * drawing returns the saved values.
 */
using RastrNet.Ui;
using Teigha.DatabaseServices;

namespace App.Map;

/// <summary>Установки растеризации в чертеже: Xrecord RastrNet/RasterizeSettings, JSON (как MapSettingsStore для MapLoad).</summary>
public static partial class AppConstants
{
    /// <summary>Нет записи или ошибка чтения — установки по умолчанию.</summary>
    public static RasterizeSettings LoadRasterizeSettings(Database db)
    {
        try
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(ProductName))
            {
                var root = (DBDictionary)tr.GetObject(nod.GetAt(ProductName), OpenMode.ForRead);
                // Only the first Text-coded value is parsed; a record with no text value falls
                // through to the defaults.
                if (root.Contains(SettingsKey) && ((Xrecord)tr.GetObject(root.GetAt(SettingsKey), OpenMode.ForRead)).Data is ResultBuffer rb)
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == (int)DxfCode.Text && tv.Value is string json) return RasterizeSettings.FromJson(json);
            }
            tr.Commit();
        }
        catch (System.Exception ex) { DiagnosticLog.LogLine("[Rstz] load settings EX: " + ex.Message); }
        // Reached when the product dictionary, the key or a text value is missing, or when reading
        // threw.
        return new RasterizeSettings();
    }

    public static void SaveRasterizeSettings(HostMgd.ApplicationServices.Document doc, RasterizeSettings s)
    {
        Database db = doc.Database;
        using (doc.LockDocument())
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary root;
            if (nod.Contains(ProductName))
                root = (DBDictionary)tr.GetObject(nod.GetAt(ProductName), OpenMode.ForWrite);
            else { root = new DBDictionary(); nod.SetAt(ProductName, root); tr.AddNewlyCreatedDBObject(root, true); }
            Xrecord xrec;
            if (root.Contains(SettingsKey))
                xrec = (Xrecord)tr.GetObject(root.GetAt(SettingsKey), OpenMode.ForWrite);
            else { xrec = new Xrecord(); root.SetAt(SettingsKey, xrec); tr.AddNewlyCreatedDBObject(xrec, true); }
            // Replaces the whole buffer with a single text value, so anything the record held
            // before is dropped.
            xrec.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, s.ToJson()));
            tr.Commit();
        }
    }
}
