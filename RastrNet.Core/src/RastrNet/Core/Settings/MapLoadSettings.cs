/*
 * Holds map-loading preferences that round-trip through System.Text.Json: the local coordinate
 * system, the provider and its selected layers, WMS request sizes, and the last area and window.
 * Layer selections are kept per provider, keyed by the enum name, and a flat legacy list is
 * mirrored on every write and used as a fallback on read. The last window is stored as min/max
 * corners in local grid units, and RememberWindow also converts its centre to WGS-84 degrees for
 * the Area properties. FromJson falls back to defaults on blank or unreadable input, restores some
 * null collections and clamps sizes to fixed ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App;
using RastrNet.Core.Map;
using RastrNet.Core.Models;

namespace RastrNet.Core.Settings
{
    public class MapLoadSettings
    {
        /// <summary>
        /// Property initialisers act as defaults: the serializer builds the object first, so keys
        /// missing from the JSON keep these values.
        /// </summary>
        public int SchemaVer { get; set; } = 5;

        public string LocalCsName { get; set; } = "МСК-50 зона 2";
        public string LocalCsKey { get; set; } = "Msk50Zone2";
        public string LocalCsProj4 { get; set; } = "";

        public MapProviderId LastProvider { get; set; } = MapProviderId.NspdEgrn;

        /// <summary>
        /// Legacy flat selection. Unless it is overwritten, GetSelectedLayers returns this one id
        /// for any provider without its own entry.
        /// </summary>
        public List<string> SelectedLayerIds { get; set; } = new List<string> { "36048" };

        public Dictionary<string, List<string>> SelectedLayersByProvider { get; set; }
            = new Dictionary<string, List<string>>();

        /// <summary>
        /// FromJson clamps WmsSize to 512..2048 and OutScale to 1..2.
        /// </summary>
        public int WmsSize { get; set; } = 1024;
        public int OutScale { get; set; } = 2;
        public bool SaveWorldFile { get; set; } = true;
        public string RasterSubfolder { get; set; } = "_raster";

        public Dictionary<string, string> LayerUrlTemplates { get; set; }
            = new Dictionary<string, string>();

        public int WmsZoomExtra { get; set; } = 0; 

        public List<CustomWmsLayer> CustomLayers { get; set; } = new List<CustomWmsLayer>();

        public Dictionary<string, List<string>> SelectedByService { get; set; }
            = new Dictionary<string, List<string>>();

        public Dictionary<string, bool> MergeByService { get; set; }
            = new Dictionary<string, bool>();

        // область карты из последней рамки
        public double AreaLat { get; set; } = 55.0;
        public double AreaLon { get; set; } = 37.5;
        public double AreaSideM { get; set; } = 1000.0;

        public bool AreaRefinePicker { get; set; } = true;
        public bool AreaUsePreset { get; set; } = false;

        /// <summary>
        /// All null means no saved window. SetLastWindow and RememberWindow store them so that X0 ≤
        /// X1 and Y0 ≤ Y1.
        /// </summary>
        public double? LastWinX0 { get; set; }
        public double? LastWinY0 { get; set; }
        public double? LastWinX1 { get; set; }
        public double? LastWinY1 { get; set; }

        /// <summary>
        /// True only when all four bounds exist and the window is both wider and taller than 1e-9.
        /// For example, SetLastWindow(10, 0, 10, 5) stores a zero-width window, so this returns
        /// false.
        /// </summary>
        public bool HasLastWindow()
        {
            if (!LastWinX0.HasValue || !LastWinY0.HasValue || !LastWinX1.HasValue || !LastWinY1.HasValue)
                return false;

            return (LastWinX1.Value - LastWinX0.Value) > 1e-9
                && (LastWinY1.Value - LastWinY0.Value) > 1e-9;
        }

        public bool TryGetLastWindow(out double x0, out double y0, out double x1, out double y1)
        {
            // Outputs are zeroed before the check, so a false result still leaves defined values.
            x0 = y0 = x1 = y1 = 0.0;
            if (!HasLastWindow()) return false;

            x0 = LastWinX0.Value;
            y0 = LastWinY0.Value;
            x1 = LastWinX1.Value;
            y1 = LastWinY1.Value;
            return true;
        }

        /// <summary>
        /// X bounds come from x0 and x1, Y bounds from y0 and y1, each ordered min/max, so the
        /// corners may be passed in any order.
        /// </summary>
        public void SetLastWindow(double x0, double y0, double x1, double y1)
        {
            LastWinX0 = Math.Min(x0, x1);
            LastWinY0 = Math.Min(y0, y1);
            LastWinX1 = Math.Max(x0, x1);
            LastWinY1 = Math.Max(y0, y1);
        }

        public void ClearLastWindow()
        {
            LastWinX0 = LastWinY0 = LastWinX1 = LastWinY1 = null;
        }

        /// <summary>
        /// Stores the window as SetLastWindow does, then projects its centre from cs to WGS-84
        /// degrees at height 0 and keeps the longer side. For example, corners (0, 0) and (400,
        /// 1000) give centre (200, 500) and AreaSideM = 1000. AreaSideM is clamped only in
        /// FromJson, not here.
        /// </summary>
        public void RememberWindow(double x0, double y0, double x1, double y1, GeodeticTransforms.Projection cs)
        {
            LastWinX0 = Math.Min(x0, x1);
            LastWinY0 = Math.Min(y0, y1);
            LastWinX1 = Math.Max(x0, x1);
            LastWinY1 = Math.Max(y0, y1);

            double cx = (LastWinX0.Value + LastWinX1.Value) / 2.0;
            double cy = (LastWinY0.Value + LastWinY1.Value) / 2.0;
            var (gLat, gLon) = GeodeticTransforms.ProjectToWgs84(cx, cy, cs);

            AreaLat = gLat;
            AreaLon = gLon;
            AreaSideM = Math.Max(LastWinX1.Value - LastWinX0.Value, LastWinY1.Value - LastWinY0.Value);
        }

        public static MapLoadSettings Defaults() => new MapLoadSettings();

        /// <summary>
        /// Returns a new list, so callers may change it freely. An absent, null or empty
        /// per-provider list falls back to SelectedLayerIds, and an empty list is returned only
        /// when both are empty.
        /// </summary>
        public List<string> GetSelectedLayers(MapProviderId provider)
        {
            string key = provider.ToString();
            if (SelectedLayersByProvider != null &&
                SelectedLayersByProvider.TryGetValue(key, out var listByProvider) &&
                listByProvider != null && listByProvider.Count > 0)
                return listByProvider.ToList();

            // фоллбэк (старый формат)
            if (SelectedLayerIds != null && SelectedLayerIds.Count > 0)
                return SelectedLayerIds.ToList();

            return new List<string>();
        }

        /// <summary>
        /// Drops null or blank ids and duplicates, and a null ids gives an empty list. The result
        /// is also copied into SelectedLayerIds, so GetSelectedLayers for another provider without
        /// its own entry returns this selection.
        /// </summary>
        public void SetSelectedLayers(MapProviderId provider, IEnumerable<string> ids)
        {
            string key = provider.ToString();
            if (SelectedLayersByProvider == null)
                SelectedLayersByProvider = new Dictionary<string, List<string>>();

            SelectedLayersByProvider[key] = ids?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList() ?? new List<string>();

            // обратная совместимость со старым форматом
            SelectedLayerIds = SelectedLayersByProvider[key].ToList();
            LastProvider = provider;
        }

        public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = false });

        public static MapLoadSettings FromJson(string json)
        {
            // Whitespace-only input, or a JSON literal null handled below, gives Defaults().
            if (string.IsNullOrWhiteSpace(json))
                return Defaults();

            try
            {
                MapLoadSettings s = JsonSerializer.Deserialize<MapLoadSettings>(json);
                s ??= Defaults();

                // An explicit null in the JSON overrides the initialisers, so these collections
                // and the proj string are put back.
                if (s.LayerUrlTemplates == null) s.LayerUrlTemplates = new Dictionary<string, string>();
                if (s.SelectedLayerIds == null) s.SelectedLayerIds = new List<string>();
                if (s.SelectedLayersByProvider == null) s.SelectedLayersByProvider = new Dictionary<string, List<string>>();
                if (s.LocalCsProj4 == null) s.LocalCsProj4 = "";

                // Out-of-range values are pinned rather than rejected: WmsSize 4096 becomes 2048,
                // OutScale 0 becomes 1, and AreaSideM 50 becomes 100.
                if (s.OutScale < 1) s.OutScale = 1;
                if (s.OutScale > 2) s.OutScale = 2;
                if (s.WmsSize < 512) s.WmsSize = 512;
                if (s.WmsSize > 2048) s.WmsSize = 2048;

                if (s.AreaSideM < 100) s.AreaSideM = 100;
                if (s.AreaSideM > 100_000) s.AreaSideM = 100_000;

                return s;
            }
            catch
            {
                // Any exception, such as from malformed JSON, is swallowed and yields a fresh
                // Defaults().
                return Defaults();
            }
        }
    }
}
