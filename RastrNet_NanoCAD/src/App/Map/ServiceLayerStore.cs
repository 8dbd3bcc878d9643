using Teigha.DatabaseServices;
using RastrNet.Core.Map;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace App.Map;

/// <summary>Персистентность сервисных карт: слои, выборы и объединение хранятся в словаре чертежа.</summary>
public static class ServiceLayerStore
{
    private const string RootDictionaryName = "RastrNet";
    private const string RecordName = "ServiceLayers";

    /// <summary>Загружает конфиг из Named Object Dictionary; пустой конфиг — если чего-то нет.</summary>
    public static ServiceLayerConfig Load()
    {
        ServiceLayerConfig config = new ServiceLayerConfig();
        HostMgd.ApplicationServices.Document doc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return config;
        try
        {
            using (doc.LockDocument())
            using (Teigha.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Teigha.DatabaseServices.DBDictionary nod = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
                // A missing root dictionary or record is not an error; the caller gets an empty
                // config.
                if (!nod.Contains(RootDictionaryName)) { tr.Commit(); return config; }
                Teigha.DatabaseServices.DBDictionary pluginRoot = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(nod.GetAt(RootDictionaryName), Teigha.DatabaseServices.OpenMode.ForRead);
                if (!pluginRoot.Contains(RecordName)) { tr.Commit(); return config; }
                Teigha.DatabaseServices.Xrecord xr = (Teigha.DatabaseServices.Xrecord)tr.GetObject(pluginRoot.GetAt(RecordName), Teigha.DatabaseServices.OpenMode.ForRead);
                if (xr.Data != null)
                {
                    Teigha.DatabaseServices.ResultBufferEnumerator it = xr.Data.GetEnumerator();
                    while (it.MoveNext())
                    {
                        Teigha.DatabaseServices.TypedValue tv = it.Current;
                        // Only text entries (type code 1) are parsed. Any other entries are
                        // ignored.
                        if (tv.TypeCode == (int)Teigha.DatabaseServices.DxfCode.Text) ParseLine(tv.Value as string, config);
                    }
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            // Load failures are only logged. Lines parsed before the failure stay in the returned
            // config.
            DiagnosticLog.LogLine("[SvcStore] Load fail: " + ex.Message);
        }
        return config;
    }

    public static void Save(ServiceLayerConfig config)
    {
        if (config == null) return;
        HostMgd.ApplicationServices.Document doc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        try
        {
            List<string> lines = new List<string>();
            foreach (CustomWmsLayer L in config.Layers)
            {
                if (L == null) continue;
                // Fields are positional. ParseLine reads them by index, so a new field must go at
                // the end and the 21-field check must grow with it. Sanitize removes tabs so a
                // value cannot shift the columns after it.
                lines.Add(string.Join("\t", new string[] { "L", Sanitize(L.Key), Sanitize(L.Service), Sanitize(L.Title), Sanitize(L.LayerId), Sanitize(L.UrlTemplate), Sanitize(L.Crs), Sanitize(L.Format), Sanitize(L.Styles), Sanitize(L.Version), L.Transparent ? "1" : "0", Sanitize(L.Kind), Sanitize(L.Servers), L.MinZ.ToString(CultureInfo.InvariantCulture), L.MaxZ.ToString(CultureInfo.InvariantCulture), Sanitize(L.Projection), L.FlipY ? "1" : "0", Sanitize(L.Referer), Sanitize(L.UserAgent), Sanitize(L.Accept), Sanitize(L.FilePrefix) }));
            }
            foreach (KeyValuePair<string, List<string>> kv in config.Selected)
            {
                lines.Add("S\t" + Sanitize(kv.Key) + "\t" + string.Join("|", kv.Value ?? new List<string>()));
            }
            foreach (KeyValuePair<string, bool> kv in config.Merge)
            {
                lines.Add("M\t" + Sanitize(kv.Key) + "\t" + (kv.Value ? "1" : "0"));
            }
            using (doc.LockDocument())
            using (Teigha.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Teigha.DatabaseServices.DBDictionary nod = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
                Teigha.DatabaseServices.DBDictionary pluginRoot;
                if (nod.Contains(RootDictionaryName))
                {
                    pluginRoot = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(nod.GetAt(RootDictionaryName), Teigha.DatabaseServices.OpenMode.ForWrite);
                }
                else
                {
                    // The NOD is opened for read and upgraded only when the plugin dictionary has
                    // to be created.
                    nod.UpgradeOpen();
                    pluginRoot = new Teigha.DatabaseServices.DBDictionary();
                    nod.SetAt(RootDictionaryName, pluginRoot);
                    tr.AddNewlyCreatedDBObject(pluginRoot, true);
                }
                Teigha.DatabaseServices.Xrecord xr;
                if (pluginRoot.Contains(RecordName))
                {
                    xr = (Teigha.DatabaseServices.Xrecord)tr.GetObject(pluginRoot.GetAt(RecordName), Teigha.DatabaseServices.OpenMode.ForWrite);
                }
                else
                {
                    xr = new Teigha.DatabaseServices.Xrecord();
                    pluginRoot.SetAt(RecordName, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                // Each serialized line becomes one text value in the Xrecord.
                Teigha.DatabaseServices.TypedValue[] tvs = new Teigha.DatabaseServices.TypedValue[lines.Count];
                for (int i = 0; i < lines.Count; i++) tvs[i] = new Teigha.DatabaseServices.TypedValue((int)Teigha.DatabaseServices.DxfCode.Text, lines[i]);
                // Replaces the whole record, so layers, selections and merge flags missing from
                // config are dropped from the drawing.
                xr.Data = new Teigha.DatabaseServices.ResultBuffer(tvs);
                tr.Commit();
            }
            DiagnosticLog.LogLine($"[SvcStore] saved: layers={config.Layers.Count}");
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.LogLine("[SvcStore] Save fail: " + ex.Message);
        }
    }

    private static void ParseLine(string line, ServiceLayerConfig config)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        // Split keeps empty entries, so an empty value still holds its column. For example,
        // "L\tk\t\tT" gives p[2] == "".
        string[] p = line.Split('\t');
        try
        {
            // An "L" line needs at least 11 fields; only lines with 21 or more also set Kind
            // through FilePrefix. Shorter lines leave those at the object's defaults. Indexes here
            // must match the field order written in Save.
            if (p[0] == "L" && p.Length >= 11)
            {
                CustomWmsLayer L = new CustomWmsLayer
                {
                    Key = p[1],
                    Service = p[2],
                    Title = p[3],
                    LayerId = p[4],
                    UrlTemplate = p[5],
                    Crs = string.IsNullOrWhiteSpace(p[6]) ? "EPSG:3857" : p[6],
                    Format = string.IsNullOrWhiteSpace(p[7]) ? "image/png" : p[7],
                    Styles = p[8],
                    Version = string.IsNullOrWhiteSpace(p[9]) ? "1.3.0" : p[9],
                    Transparent = p[10] == "1"
                };
                if (p.Length >= 21)
                {
                    L.Kind = string.IsNullOrWhiteSpace(p[11]) ? "WMS" : p[11];
                    L.Servers = p[12];
                    // TryParse sets the value to 0 on failure, so a malformed zoom loads as 0.
                    int.TryParse(p[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mz);
                    L.MinZ = mz;
                    int.TryParse(p[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out int xz);
                    L.MaxZ = xz;
                    L.Projection = string.IsNullOrWhiteSpace(p[15]) ? "EPSG:3857" : p[15];
                    L.FlipY = p[16] == "1";
                    L.Referer = p[17];
                    L.UserAgent = p[18];
                    L.Accept = p[19];
                    L.FilePrefix = p[20];
                }
                config.Layers.Add(L);
            }
            else if (p[0] == "S" && p.Length >= 3)
            {
                List<string> keys = new List<string>();
                // Blank entries are dropped, so an empty selection saves as "S\tkey\t" and loads
                // back as an empty list.
                foreach (string s in p[2].Split('|')) if (!string.IsNullOrWhiteSpace(s)) keys.Add(s);
                // If a key appears on more than one line, the last line wins.
                config.Selected[p[1]] = keys;
            }
            else if (p[0] == "M" && p.Length >= 3)
            {
                config.Merge[p[1]] = p[2] == "1";
            }
        }
        catch { }
    }

    /// <summary>Снимает запрещённые в строке разделители/переносы.</summary>
    private static string Sanitize(string s)
    {
        // A null becomes an empty string, so null fields load back as "" rather than null.
        StringBuilder sb = new StringBuilder(s ?? "");
        sb.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        return sb.ToString();
    }
}
