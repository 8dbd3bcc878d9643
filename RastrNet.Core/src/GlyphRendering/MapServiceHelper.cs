/*
 * Maps MapService values to display names, configuration keys and provider ids, and keeps
 * per-service layer settings in a ServiceLayerConfig. BuildLayerOptions merges the layers each
 * provider reports with the custom layers stored for the service into one list of LayerOption. The
 * other methods read and update the configuration: custom layers are matched by Key, while
 * selections and merge flags are stored under the service's enum name. In each switch, any value
 * that is not listed falls to the default branch, which is the Google or Secondary entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using RastrNet.Core.Map;
using RastrNet.Core.Models;

namespace GlyphRendering
{
    /// <summary>
    /// Конфиг сервиса для глобальных настроек: сборка (служба), слои сборок, пользовательские слои.
    /// </summary>
    public static class MapServiceHelper
    {
        /// <summary>
        /// Secondary, like any value not listed, falls to the default branch and is shown as
        /// Google.
        /// </summary>
        public static string ServiceDisplayName(MapService s)
        {
            switch (s)
            {
                case MapService.Default: return "НСПД";
                case MapService.Alternative: return "ФГИС ЛК";
                case MapService.Primary: return "Яндекс";
                default: return "Google";
            }
        }

        /// <summary>
        /// Fixed key for each service; the default branch also covers Secondary.
        /// </summary>
        public static string ServiceKey(MapService s)
        {
            switch (s)
            {
                case MapService.Default: return "RSTR_NSPD";
                case MapService.Alternative: return "RSTR_FGISLK";
                case MapService.Primary: return "RSTR_YANDEX";
                default: return "RSTR_GOOGLE";
            }
        }

        /// <summary>
        /// Inverse of ProvidersOf: both providers in a pair map to the same service. Any provider
        /// id that is not listed, GoogleHybrid included, counts as Secondary.
        /// </summary>
        public static MapService ProviderService(MapProviderId id)
        {
            switch (id)
            {
                case MapProviderId.NspdEgrn:
                case MapProviderId.NspdBase:
                    return MapService.Default;
                case MapProviderId.FgislkForest:
                case MapProviderId.FgislkBase:
                    return MapService.Alternative;
                case MapProviderId.YandexSat:
                case MapProviderId.YandexMap:
                    return MapService.Primary;
                default:
                    return MapService.Secondary;
            }
        }

        /// <summary>
        /// Returns a new list on each call. BuildLayerOptions attaches custom layers to the first
        /// entry of this list.
        /// </summary>
        public static List<MapProviderId> ProvidersOf(MapService s)
        {
            switch (s)
            {
                case MapService.Default:
                    return new List<MapProviderId> { MapProviderId.NspdEgrn, MapProviderId.NspdBase };
                case MapService.Alternative:
                    return new List<MapProviderId> { MapProviderId.FgislkForest, MapProviderId.FgislkBase };
                case MapService.Primary:
                    return new List<MapProviderId> { MapProviderId.YandexSat, MapProviderId.YandexMap };
                default:
                    return new List<MapProviderId> { MapProviderId.GoogleHybrid };
            }
        }

        public static string ProviderLabel(MapProviderId id)
        {
            switch (id)
            {
                case MapProviderId.NspdEgrn: return "ЕГРН";
                case MapProviderId.NspdBase: return "Картоснова";
                case MapProviderId.FgislkForest: return "Лес";
                case MapProviderId.FgislkBase: return "Основа";
                case MapProviderId.YandexSat: return "Спутник";
                case MapProviderId.YandexMap: return "Карта";
                default: return "Гибрид";
            }
        }

        /// <summary>Шаблон пользовательского слоя сервиса (WMS с {LAYERS}/{BBOX} или TMS {x}{y}{z}).</summary>
        public static string TileUrl(MapService s, string kind)
        {
            // Kind is compared without regard to case, and only "TMS" selects a tile template; any
            // other value, null included, gets a WMS template. For TMS, Primary and Secondary each
            // have their own template, and the other services get the OpenStreetMap template.
            if (string.Equals(kind, "TMS", StringComparison.OrdinalIgnoreCase))
            {
                if (s == MapService.Primary) return "https://core-renderer-tiles.maps.yandex.net/tiles?l=map&x={x}&y={y}&z={z}&scale=1&lang=ru_RU";
                if (s == MapService.Secondary) return "https://mt{s}.google.com/vt/lyrs=y&x={x}&y={y}&z={z}&s=Galileo&hl=ru";
                return "https://tile.openstreetmap.org/{z}/{x}/{y}.png"; // запасной
            }
            // Alternative gets the ФГИС ЛК GeoServer template. Every other service, Primary and
            // Secondary included, gets the НСПД template, where {LAYERS} also appears in the path.
            if (s == MapService.Alternative)
                return "https://pub.fgislk.gov.ru/map/geo/geoserver/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&FORMAT=image%2Fpng&TRANSPARENT=true&layers={LAYERS}&featureId=&STYLES={STYLES}&CRS=EPSG%3A3857&WIDTH={WIDTH}&HEIGHT={HEIGHT}&BBOX={BBOX}";
            return "https://nspd.gov.ru/api/aeggis/v4/{LAYERS}/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image/png&STYLES={STYLES}&TRANSPARENT=true&LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&CRS=EPSG:3857&BBOX={BBOX}";
        }

        /// <summary>
        /// Creates a layer but does not add it to any configuration; SaveCustomLayer does that. The
        /// key is "custom:" plus the first 8 hex digits of a new GUID. The projection is EPSG:3395
        /// for Primary and EPSG:3857 otherwise, and the referer is the Yandex maps page for Primary
        /// and the Google maps page for every other service.
        /// </summary>
        public static CustomWmsLayer CreateCustomLayer(MapService s)
        {
            string proj = s == MapService.Primary ? "EPSG:3395" : "EPSG:3857";
            return new CustomWmsLayer
            {
                Key = "custom:" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Service = s.ToString(),
                Title = "Мой слой",
                UrlTemplate = TileUrl(s, "WMS"),
                Projection = proj,
                Referer = s == MapService.Primary ? "https://yandex.ru/maps/" : "https://www.google.com/maps/",
                FilePrefix = "Rastr_Custom",
            };
        }

        /// <summary>Варианты слоёв сервиса: встроенные сборки + пользовательские.</summary>
        public static List<LayerOption> BuildLayerOptions(MapService s, ServiceLayerConfig cfg)
        {
            var items = new List<LayerOption>();
            foreach (var bid in ProvidersOf(s))
            {
                foreach (var li in MapProviders.GetProviderLayers(bid))
                {
                    // Null entries and built-in layers whose id starts with "custom:" are skipped;
                    // custom layers come only from cfg. A key has the form "L:" + provider enum
                    // name + ":" + layer id, for example "L:YandexSat:" followed by the id.
                    if (li == null || li.Id.StartsWith("custom:", StringComparison.OrdinalIgnoreCase)) continue;
                    items.Add(new LayerOption { Key = "L:" + bid + ":" + li.Id, Label = ProviderLabel(bid) + " — " + li.Title, ProviderId = bid, IsCustom = false, LayerId = li.Id, LayerInfo = li });
                }
            }
            // A custom layer is listed only when its Service string equals the enum name, ignoring
            // case. Its label is the Title, or the Key when the title is blank, followed by a TMS
            // or WMS tag. It is attached to the service's first provider.
            if (cfg?.Layers != null)
                foreach (var cl in cfg.Layers)
                    if (cl != null && string.Equals(cl.Service, s.ToString(), StringComparison.OrdinalIgnoreCase))
                        items.Add(new LayerOption { Key = cl.Key, Label = (string.IsNullOrWhiteSpace(cl.Title) ? cl.Key : cl.Title) + (string.Equals(cl.Kind, "TMS", StringComparison.OrdinalIgnoreCase) ? "  [свой TMS]" : "  [свой WMS]"), ProviderId = ProvidersOf(s)[0], IsCustom = true, LayerId = cl.Key, CustomLayer = cl });
            return items;
        }

        /// <summary>
        /// Replaces the first entry that has the same Key, or appends the layer when there is none.
        /// A null configuration or layer does nothing.
        /// </summary>
        public static void SaveCustomLayer(ServiceLayerConfig cfg, CustomWmsLayer l)
        {
            if (cfg == null || l == null) return;
            if (cfg.Layers == null) cfg.Layers = new List<CustomWmsLayer>();
            int idx = cfg.Layers.FindIndex(x => x != null && x.Key == l.Key);
            if (idx >= 0) { cfg.Layers[idx] = l; } else { cfg.Layers.Add(l); }
        }

        public static void RemoveCustomLayer(ServiceLayerConfig cfg, string key)
        {
            // Removes every entry with this Key; a null configuration or list is ignored.
            cfg?.Layers?.RemoveAll(x => x != null && x.Key == key);
        }

        /// <summary>Копия выбранных ключей сервиса или null.</summary>
        public static List<string> GetSelectedLayers(ServiceLayerConfig cfg, MapService s)
        {
            // Null means nothing is stored for the service, which is different from a stored empty
            // list.
            List<string> list;
            if (cfg?.Selected != null && cfg.Selected.TryGetValue(s.ToString(), out list) && list != null)
                return list.ToList();
            return null;
        }

        /// <summary>
        /// Replaces the stored selection with a snapshot of keys; keys must not be null, because
        /// ToList is called on it.
        /// </summary>
        public static void SetSelectedLayers(ServiceLayerConfig cfg, MapService s, IEnumerable<string> keys)
        {
            if (cfg == null) return;
            // A missing dictionary is recreated with the same case-insensitive comparer as the
            // ServiceLayerConfig initializer.
            if (cfg.Selected == null) cfg.Selected = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            cfg.Selected[s.ToString()] = keys.ToList();
        }

        /// <summary>
        /// Merging defaults to true when the configuration is null or holds no flag for the
        /// service.
        /// </summary>
        public static bool GetMergeFlag(ServiceLayerConfig cfg, MapService s)
        {
            bool v;
            if (cfg?.Merge != null && cfg.Merge.TryGetValue(s.ToString(), out v)) return v;
            return true;
        }

        public static void SetMergeFlag(ServiceLayerConfig cfg, MapService s, bool v)
        {
            if (cfg == null) return;
            if (cfg.Merge == null) cfg.Merge = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            cfg.Merge[s.ToString()] = v;
        }
    }
}
