/*
 * Lists map layers for each provider and turns a set of chosen layer ids plus a Web Mercator
 * bounding box into request URLs. GetProviderLayers picks a static built-in list by provider and
 * merges in any entries returned by the ExtraLayerProvider hook, matching them by Id. HasTmsLayer
 * and BuildLayerUrls both look layers up through GetProviderLayers. BuildLayerUrls formats the box
 * once, then for each requested id picks a URL template, fills it through FillUrlTemplate, and for
 * the two NSPD providers appends a random query value. The static hooks are process-wide state
 * read on every call, so assigning them changes the results of later calls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using RastrNet.Core.Models;
using GlyphRendering;

namespace App {
    /// <summary>
    /// The lists and the dictionary start out empty rather than null, so they can be filled without
    /// checks. GeometryType has no default value.
    /// </summary>
    public class RequestBatch {
        /// <summary>
        /// Plain caller-assigned identifier with no checks here; defaults to 0.
        /// </summary>
        public ulong Id;
        public ZoomLevel GeometryType;
        public List<int> Tags = new List<int>();
        public List<int> Geometry = new List<int>();
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// Each inner list is one sequence of integer pairs. An empty outer list means no parts
        /// have been added yet.
        /// </summary>
        public List<List<(int, int)>> Parts = new List<List<(int, int)>>();
    }

    /// <summary>
    /// Holds only static data and functions. The layer lists below are built once, when the class
    /// is first used, and are shared by all callers.
    /// </summary>
    public static class MapProviders {
        /// <summary>
        /// Each entry sets only Id, Title and WmsLayers, and the same value is used for Id and
        /// WmsLayers. Kind stays unset, so HasTmsLayer returns false for these unless LayerCache
        /// knows the id. GetProviderLayers also falls back to this list for any provider value it
        /// does not match.
        /// </summary>
        private static readonly List<MapLayerInfo> NspdEgrnLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "36048", Title = "ЗУ ЕГРН (границы)", WmsLayers = "36048" },

            
            new MapLayerInfo { Id = "876367", Title = "ЗУ ЕГРН (подписи)", WmsLayers = "876367" },

            
            new MapLayerInfo { Id = "36049", Title = "Здания", WmsLayers = "36049" },
            
            
            new MapLayerInfo { Id = "36326", Title = "Здания (подписи)", WmsLayers = "36326" },


            
            new MapLayerInfo { Id = "36328", Title = "Сооружения", WmsLayers = "36328" },

            
            new MapLayerInfo { Id = "36329", Title = "Объекты незавершенного строительства", WmsLayers = "36329" },

            
            new MapLayerInfo { Id = "36071", Title = "Кадастровые кварталы", WmsLayers = "36071" },
            new MapLayerInfo { Id = "36070", Title = "Кадастровые районы", WmsLayers = "36070" },
            new MapLayerInfo { Id = "36945", Title = "Кадастровые округа", WmsLayers = "36945" },

            
            new MapLayerInfo { Id = "37313", Title = "Государственная граница Российской Федерации", WmsLayers = "37313" },
            new MapLayerInfo { Id = "37314", Title = "Границы между субъектами Российской Федерации (линии)", WmsLayers = "37314" },
            new MapLayerInfo { Id = "36279", Title = "Границы муниципальных образований (линии)", WmsLayers = "36279" },
            new MapLayerInfo { Id = "37316", Title = "Границы населенных пунктов (линии)", WmsLayers = "37316" },

            
            new MapLayerInfo { Id = "37581", Title = "Иные ЗОУИТ", WmsLayers = "37581" },
            new MapLayerInfo { Id = "37579", Title = "ЗОУИТ охраняемых объектов и безопасности", WmsLayers = "37579" },
            new MapLayerInfo { Id = "37580", Title = "ЗОУИТ природных территорий", WmsLayers = "37580" },

            
            new MapLayerInfo { Id = "36315", Title = "Территориальные зоны", WmsLayers = "36315" },

            
            new MapLayerInfo { Id = "37293", Title = "Красные линии", WmsLayers = "37293" },

            
            new MapLayerInfo { Id = "37577", Title = "ЗОУИТ ОКН", WmsLayers = "37577" },
            new MapLayerInfo { Id = "37578", Title = "ЗОУИТ энергетика/связь", WmsLayers = "37578" },

            
            new MapLayerInfo { Id = "36317", Title = "ООПТ", WmsLayers = "36317" },

            
            new MapLayerInfo { Id = "36314", Title = "Лесничества (НСПД)", WmsLayers = "36314" }
        };

        /// <summary>
        /// Only the first two entries set Kind and UrlBase. BuildLayerUrls reads neither of them:
        /// it fills the NspdBase WMS template with WmsLayers. Kind matters only to HasTmsLayer, and
        /// "WMS" there yields false.
        /// </summary>
        private static readonly List<MapLayerInfo> NspdBaseLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "eeko",  Title = "ЕЭКО", WmsLayers = "38", Kind = "WMS", UrlBase = "https://nspd.gov.ru/cgk/map/38/tms/" },
            new MapLayerInfo { Id = "eeko_orto",  Title = "ЕЭКО ортофото", WmsLayers = "39", Kind = "WMS", UrlBase = "https://nspd.gov.ru/cgk/map/39/tms/" },
            new MapLayerInfo { Id = "orto2k",  Title = "Ортофото 1:2000", WmsLayers = "36344" },
            new MapLayerInfo { Id = "orto10k", Title = "Ортофото 1:10000", WmsLayers = "36345" }
        };

        /// <summary>
        /// Each pair of ids such as "FORESTRY" and "FORESTRY-label" shares one WmsLayers value and
        /// differs only in Styles. The style value fills the {STYLES} placeholder of the
        /// FgislkForest template. Because that template contains "layers={LAYERS}", FillUrlTemplate
        /// percent-escapes both values, so the colon in "FOREST_LAYERS:FORESTRY" becomes "%3A".
        /// </summary>
        private static readonly List<MapLayerInfo> FgislkForestLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "FORESTRY", Title = "Границы лесничеств - контуры", WmsLayers = "FOREST_LAYERS:FORESTRY", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "FORESTRY-label", Title = "Границы лесничеств - названия", WmsLayers = "FOREST_LAYERS:FORESTRY", Styles = "FOREST_LAYERS:label-FORESTRY" },
            new MapLayerInfo { Id = "DISTRICT_FORESTRY", Title = "Границы участковых лесничеств - контуры", WmsLayers = "FOREST_LAYERS:DISTRICT_FORESTRY", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "DISTRICT_FORESTRY-label", Title = "Границы участковых лесничеств - названия", WmsLayers = "FOREST_LAYERS:DISTRICT_FORESTRY", Styles = "FOREST_LAYERS:label-DISTRICT_FORESTRY" },
            new MapLayerInfo { Id = "QUARTER", Title = "Лесные кварталы - контуры", WmsLayers = "FOREST_LAYERS:QUARTER", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "QUARTER-label", Title = "Лесные кварталы - номера", WmsLayers = "FOREST_LAYERS:QUARTER", Styles = "FOREST_LAYERS:label-QUARTER" },
            new MapLayerInfo { Id = "TAXATION_PIECE", Title = "Таксационные выделы - контуры", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TAXATION_PIECE-label", Title = "Таксационные выделы - номера", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE", Styles = "FOREST_LAYERS:label-TAXATION_PIECE" },
            new MapLayerInfo { Id = "FOREST_STEAD", Title = "Лесные участки", WmsLayers = "FOREST_LAYERS:FOREST_STEAD", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PART_FOREST_STEAD", Title = "Части лесных участков", WmsLayers = "FOREST_LAYERS:PART_FOREST_STEAD", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "CLEARCUT", Title = "Лесосеки", WmsLayers = "FOREST_LAYERS:CLEARCUT", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "CLEARCUT_ARCHIVE", Title = "Архивные лесосеки", WmsLayers = "FOREST_LAYERS:CLEARCUT_ARCHIVE", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "FIRES", Title = "Пожары", WmsLayers = "FOREST_LAYERS:FIRES", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "NOT_OPERATIONAL_SQUARE_CLEARCUT_BIODIVERSITY_OBJECTS", Title = "Неэксплуатационные площади лесосеки и объекты биоразнообразия", WmsLayers = "FOREST_LAYERS:NOT_OPERATIONAL_SQUARE_CLEARCUT_BIODIVERSITY_OBJECTS", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "SCHEDULED_FOREST_ROAD", Title = "Планируемые к созданию лесные дороги", WmsLayers = "FOREST_LAYERS:SCHEDULED_FOREST_ROAD", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PARK_AREA", Title = "Лесопарковые зоны", WmsLayers = "FOREST_LAYERS:PARK_AREA", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "GREEN_AREA", Title = "Зелёные зоны", WmsLayers = "FOREST_LAYERS:GREEN_AREA", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "SPECIAL_CONDITION_AREA", Title = "Зоны с особыми условиями использования территорий", WmsLayers = "FOREST_LAYERS:SPECIAL_CONDITION_AREA", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "SPECIAL_PROTECT_STEAD", Title = "Особо защитные участки лесов", WmsLayers = "FOREST_LAYERS:SPECIAL_PROTECT_STEAD", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "FOREST_PURPOSE", Title = "Виды лесов в соответствии с их целевым назначением", WmsLayers = "FOREST_LAYERS:FOREST_PURPOSE", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PROTECTIVE_FOREST", Title = "Категории защитных лесов", WmsLayers = "FOREST_LAYERS:PROTECTIVE_FOREST", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PROTECTIVE_FOREST_SUBCATEGORY", Title = "Запись о ценных лесах и лесах, выполняющих функции защиты природных и иных объектов", WmsLayers = "FOREST_LAYERS:PROTECTIVE_FOREST_SUBCATEGORY", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TIMBER_YARD", Title = "Пункты складирования древесины", WmsLayers = "FOREST_LAYERS:TIMBER_YARD", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PROCESSING_OBJECT", Title = "Объекты лесоперерабатывающей инфраструктуры", WmsLayers = "FOREST_LAYERS:PROCESSING_OBJECT", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "OTHER_OBJECT", Title = "Объекты, не связанные с созданием лесной инфраструктуры (ОКС)", WmsLayers = "FOREST_LAYERS:OTHER_OBJECT", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "FORESTRY_BOUNDARY", Title = "Границы МК", WmsLayers = "FOREST_LAYERS:FORESTRY_BOUNDARY", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TAXATION_PIECE_EVENT_TYPE", Title = "Границы лесных участков, на которых проведены мероприятия по сохранению лесов", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE_EVENT_TYPE", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "QUARTER_FIRE_DANGER", Title = "Классы природной пожарной опасности лесов", WmsLayers = "FOREST_LAYERS:QUARTER_FIRE_DANGER", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TAXATION_PIECE_PVS", Title = "Преобладающие породы и группы возраста", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE_PVS", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TAXATION_PIECE_BONITET", Title = "Классы бонитета", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE_BONITET", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PHOTOFIXATION_DATE_TAXATION_PIECE", Title = "Материалы фотофиксации лесотаксационного выдела", WmsLayers = "FOREST_LAYERS:PHOTOFIXATION_DATE_TAXATION_PIECE", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TAXATION_PIECE_TIMBER_STOCK", Title = "Запас древесины, куб.м/га", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE_TIMBER_STOCK", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PHOTOFIXATION_DATE_FOREST_STEAD", Title = "Материалы фотофиксации лесного участка", WmsLayers = "FOREST_LAYERS:PHOTOFIXATION_DATE_FOREST_STEAD", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "TAXATION_PIECE_EVENT_SCORE", Title = "Информация о результатах оценки лесохозяйственных мероприятий", WmsLayers = "FOREST_LAYERS:TAXATION_PIECE_EVENT_SCORE", Styles = "FOREST_LAYERS:SELECTION" },
            new MapLayerInfo { Id = "PHOTOFIXATION_DATE_CLEARCUT", Title = "Материалы фотофиксации лесосеки", WmsLayers = "FOREST_LAYERS:PHOTOFIXATION_DATE_CLEARCUT", Styles = "FOREST_LAYERS:SELECTION" }
        };

        /// <summary>
        /// These entries are marked WMTS and carry a UrlBase, but BuildLayerUrls ignores both.
        /// Unless a caller template is given, it uses the FgislkBase WMS template with LAYERS set
        /// to the layer id, e.g. "eeko-topo".
        /// </summary>
        private static readonly List<MapLayerInfo> FgislkBaseLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "eeko-topo",  Title = "ЕЭКО топо (ФГИС)", WmsLayers = "eeko-topo",  Kind = "WMTS", UrlBase = "https://pub1.fgislk.gov.ru/plk/mapproxy/wmts/eeko-topo/webmercator/" },
            new MapLayerInfo { Id = "eeko-orto",  Title = "ЕЭКО орто (ФГИС)",  WmsLayers = "eeko-orto",  Kind = "WMTS", UrlBase = "https://pub.fgislk.gov.ru/plk/mapproxy/wmts/eeko-orto/webmercator/" }
        };

        /// <summary>
        /// Kind "TMS" makes HasTmsLayer return true for both ids. The {s}, {x}, {y} and {z}
        /// placeholders in UrlBase are not filled by anything in this class; FillUrlTemplate
        /// replaces only BBOX, WIDTH, HEIGHT, LAYERS and STYLES.
        /// </summary>
        private static readonly List<MapLayerInfo> GoogleHybridLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "google_hybrid_hd",    Title = "Google Гибрид HD (lyrs=y)",                   WmsLayers = "y", Kind = "TMS", UrlBase = "https://mt{s}.google.com/vt/lyrs=y&x={x}&y={y}&z={z}&s=Galileo&hl=ru" },
            new MapLayerInfo { Id = "google_hybrid_hd_en", Title = "Google Гибрид HD (English, lyrs=y)",        WmsLayers = "y", Kind = "TMS", UrlBase = "https://mt{s}.google.com/vt/lyrs=y&x={x}&y={y}&z={z}&s=Galileo&hl=en" }
        };

        /// <summary>
        /// One-entry list. Its Kind "TMS" makes HasTmsLayer true for "yandex_sat" under the
        /// YandexSat provider.
        /// </summary>
        private static readonly List<MapLayerInfo> YandexSatLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "yandex_sat", Title = "Yandex — Спутник", WmsLayers = "sat", Kind = "TMS", UrlBase = "https://core-sat.maps.yandex.net/tiles?l=sat&x={x}&y={y}&z={z}&scale=1&lang=ru_RU" }
        };

        /// <summary>
        /// Both entries use the same WmsLayers value and differ only in the lang parameter of
        /// UrlBase. BuildLayerUrls tells them apart by Id.
        /// </summary>
        private static readonly List<MapLayerInfo> YandexMapLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "yandex_map_en", Title = "Yandex — Карта (English)", WmsLayers = "map", Kind = "TMS", UrlBase = "https://core-renderer-tiles.maps.yandex.net/tiles?l=map&x={x}&y={y}&z={z}&scale=1&lang=en_US" },
            new MapLayerInfo { Id = "yandex_map_ru", Title = "Yandex — Карта (Русский)", WmsLayers = "map", Kind = "TMS", UrlBase = "https://core-renderer-tiles.maps.yandex.net/tiles?l=map&x={x}&y={y}&z={z}&scale=1&lang=ru_RU" }
        };

        /// <summary>
        /// A separate object with the same field values as "yandex_map_ru" above. A change to one
        /// list does not reach the other.
        /// </summary>
        private static readonly List<MapLayerInfo> YandexMapRuLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "yandex_map_ru", Title = "Yandex — Карта (Русский)", WmsLayers = "map", Kind = "TMS", UrlBase = "https://core-renderer-tiles.maps.yandex.net/tiles?l=map&x={x}&y={y}&z={z}&scale=1&lang=ru_RU" }
        };

        /// <summary>
        /// Also a separate copy of the English Google entry. The English entry therefore appears
        /// under both GoogleHybrid and GoogleHybridEn.
        /// </summary>
        private static readonly List<MapLayerInfo> GoogleHybridEnLayers = new List<MapLayerInfo> {
            new MapLayerInfo { Id = "google_hybrid_hd_en", Title = "Google Гибрид HD (English, lyrs=y)",        WmsLayers = "y", Kind = "TMS", UrlBase = "https://mt{s}.google.com/vt/lyrs=y&x={x}&y={y}&z={z}&s=Galileo&hl=en" }
        };

        /// <summary>Внешний источник дополнительных слоёв провайдера.</summary>
        public static Func<MapProviderId, IReadOnlyList<MapLayerInfo>>? ExtraLayerProvider;

        /// <summary>
        /// Optional hook that maps a layer id to a cached layer or null. It starts out null, and
        /// nothing in this class invokes it.
        /// </summary>
        public static Func<string, LayerCache.CachedLayer?>? LayerLookup;

        /// <summary>
        /// The switch covers nine enum members. Any other value falls to ToString, which gives the
        /// member name, or the number for a value with no named member.
        /// </summary>
        public static string GetProviderDisplayName(MapProviderId id) {
            switch (id) {
                case MapProviderId.NspdEgrn: return "НСПД ЕГРН";
                case MapProviderId.NspdBase: return "НСПД картоснова";
                case MapProviderId.FgislkForest: return "ФГИС ЛК (лес)";
                case MapProviderId.FgislkBase: return "ФГИС ЛК (основа)";
                case MapProviderId.GoogleHybrid: return "Google Гибрид HD";
                case MapProviderId.YandexSat: return "Yandex — Спутник";
                case MapProviderId.YandexMap: return "Yandex — Карта (EN)";
                case MapProviderId.YandexMapRu: return "Yandex — Карта (RU)";
                case MapProviderId.GoogleHybridEn: return "Google Гибрид HD (EN)";
                default: return id.ToString();
            }
        }

        /// <summary>
        /// Any id that LayerCache.Find returns a result for counts as TMS whatever the provider.
        /// Otherwise the id is looked up in the merged catalog, and the first match decides. Kind
        /// is compared ignoring case, so "tms" also passes, while a null Kind or a missing id gives
        /// false.
        /// </summary>
        public static bool HasTmsLayer(MapProviderId provider, string layerId) {
            if (LayerCache.Find(layerId) != null) return true;
            MapLayerInfo? first = GetProviderLayers(provider).FirstOrDefault(l => l.Id == layerId);
            return first != null && string.Equals(first.Kind, "TMS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unmatched provider values get NspdEgrnLayers. With no extra layers, the returned object
        /// is the shared static list itself, not a copy.
        /// </summary>
        public static IReadOnlyList<MapLayerInfo> GetProviderLayers(MapProviderId provider) {
            IReadOnlyList<MapLayerInfo> builtIn = provider switch {
                MapProviderId.NspdEgrn => NspdEgrnLayers,
                MapProviderId.NspdBase => NspdBaseLayers,
                MapProviderId.FgislkForest => FgislkForestLayers,
                MapProviderId.FgislkBase => FgislkBaseLayers,
                MapProviderId.GoogleHybrid => GoogleHybridLayers,
                MapProviderId.YandexSat => YandexSatLayers,
                MapProviderId.YandexMap => YandexMapLayers,
                MapProviderId.YandexMapRu => YandexMapRuLayers,
                MapProviderId.GoogleHybridEn => GoogleHybridEnLayers,
                _ => NspdEgrnLayers
            };
            // The hook runs on every call, so HasTmsLayer and BuildLayerUrls each trigger it once
            // per call.
            var external = ExtraLayerProvider?.Invoke(provider);
            // Either a null or an empty result leaves the built-in list untouched.
            if (external == null || external.Count == 0) return builtIn;
            // Copies the built-in list so that merging never modifies the static list.
            var merged = new List<MapLayerInfo>(builtIn);
            foreach (var l in external)
                if (l != null && !merged.Any(x => x.Id == l.Id)) merged.Add(l);
            return merged;
        }

        /// <summary>
        /// The first value is a map page address and the second the site root. Only the two NSPD
        /// providers get the NSPD pair; every other provider, including Google and Yandex, gets the
        /// FGIS pair.
        /// </summary>
        public static (string effectiveUrlBase, string backendBase) GetProviderSiteUrls(MapProviderId provider) {
            switch (provider) {
                case MapProviderId.NspdEgrn:
                case MapProviderId.NspdBase:
                    return ("https://nspd.gov.ru/map?thematic=PKK&theme_id=1&is_copy_url=true&baseLayerId=&active_layers=", "https://nspd.gov.ru");
                default:
                    return ("https://pub.fgislk.gov.ru/map/", "https://pub.fgislk.gov.ru");
            }
        }

        /// <summary>
        /// The NSPD templates place {LAYERS} both in the path and in the LAYERS parameter and send
        /// an empty STYLES. The FGIS template uses a lowercase "layers=", comes with FORMAT and CRS
        /// already percent-encoded, and takes {STYLES} from the layer. Providers not listed get the
        /// NSPD template.
        /// </summary>
        public static string GetWmsTemplate(MapProviderId provider, MapLayerInfo layer) {
            switch (provider) {
                case MapProviderId.NspdEgrn:
                    return "https://nspd.gov.ru/api/aeggis/v4/{LAYERS}/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image/png&STYLES=&TRANSPARENT=true&LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&CRS=EPSG:3857&BBOX={BBOX}";
                case MapProviderId.NspdBase:
                    return "https://nspd.gov.ru/api/aeggis/v4/{LAYERS}/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image/png&STYLES=&TRANSPARENT=true&LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&CRS=EPSG:3857&BBOX={BBOX}";
                case MapProviderId.FgislkForest:
                case MapProviderId.FgislkBase:
                    return "https://pub.fgislk.gov.ru/map/geo/geoserver/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&FORMAT=image%2Fpng&TRANSPARENT=true&layers={LAYERS}&featureId=&STYLES={STYLES}&CRS=EPSG%3A3857&WIDTH={WIDTH}&HEIGHT={HEIGHT}&BBOX={BBOX}";
                default:
                    return "https://nspd.gov.ru/api/aeggis/v4/{LAYERS}/wms?REQUEST=GetMap&SERVICE=WMS&VERSION=1.3.0&FORMAT=image/png&STYLES=&TRANSPARENT=true&LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&CRS=EPSG:3857&BBOX={BBOX}";
            }
        }

        /// <summary>
        /// Null WmsLayers or Styles become empty strings. Placeholders missing from the template
        /// are simply left out.
        /// </summary>
        public static string FillUrlTemplate(string template, MapLayerInfo layer, string bbox, int width, int height) {
            string layersVal = layer.WmsLayers ?? "";
            string stylesVal = layer.Styles ?? "";

            // Escaping is chosen by looking at the template. The match is ordinal and
            // case-sensitive, so the NSPD "LAYERS={LAYERS}" alone does not trigger it and NSPD
            // layer ids go in raw. A caller template takes the same test.
            if (template.IndexOf("layers={LAYERS}", StringComparison.Ordinal) >= 0 ||
                template.IndexOf("FORMAT=image%2Fpng", StringComparison.Ordinal) >= 0) {
                // EscapeDataString percent-encodes reserved characters. For example ":" becomes
                // "%3A", so "FOREST_LAYERS:QUARTER" becomes "FOREST_LAYERS%3AQUARTER".
                layersVal = System.Uri.EscapeDataString(layersVal);
                if (!string.IsNullOrEmpty(stylesVal)) {
                    stylesVal = System.Uri.EscapeDataString(stylesVal);
                }
            }

            // Replace swaps every occurrence of a placeholder. So in an NSPD template, layer
            // "36048" fills both the path segment and the LAYERS parameter, e.g.
            // ".../v4/36048/wms?...LAYERS=36048...".
            return template
                .Replace("{BBOX}", bbox)
                .Replace("{WIDTH}", width.ToString())
                .Replace("{HEIGHT}", height.ToString())
                .Replace("{LAYERS}", layersVal)
                .Replace("{STYLES}", stylesVal);
        }

        /// <summary>
        /// kinds holds layer ids, and the result keeps their order. An id repeated in kinds
        /// produces a repeated entry, and ids missing from the provider catalog are dropped without
        /// notice. urlTemplates is keyed by layer Id.
        /// </summary>
        public static List<(MapLayerInfo Layer, string Url)> BuildLayerUrls(
            MapProviderId provider,
            IEnumerable<string> kinds,
            double mercWest, double mercSouth, double mercEast, double mercNorth,
            int mapWidth, int mapHeight,
            IReadOnlyDictionary<string, string>? urlTemplates = null) {

            // The invariant culture keeps "." as the decimal separator and "," as the list
            // separator. For example, west 4187591.5 with south 7509443 becomes
            // "4187591.500000,7509443.000000,...", in west, south, east, north order.
            string bbox = string.Format(CultureInfo.InvariantCulture, "{0:F6},{1:F6},{2:F6},{3:F6}", mercWest, mercSouth, mercEast, mercNorth);
            // Fetched once, so the extra-layer hook runs a single time per call.
            var catalog = GetProviderLayers(provider);
            List<(MapLayerInfo Layer, string Url)> result = new List<(MapLayerInfo Layer, string Url)>();
            foreach (string k in kinds) {
                // Takes the first layer whose Id equals the requested one exactly; the comparison
                // is case-sensitive.
                MapLayerInfo? layer = catalog.FirstOrDefault(l => l.Id == k);
                if (layer == null) continue;

                string template;
                // Шаблон из переданного словаря, иначе встроенный шаблон провайдера.
                if (urlTemplates != null && urlTemplates.TryGetValue(layer.Id, out string? tplFromSchema) && !string.IsNullOrWhiteSpace(tplFromSchema)) {
                    // A template that is null, empty or only whitespace does not get here and
                    // falls through to the built-in one, so the null-forgiving operator only
                    // states what the test already proved.
                    template = tplFromSchema!;
                } else {
                    template = GetWmsTemplate(provider, layer);
                }
                // The same bbox and size are used for every layer in the batch.
                string url = FillUrlTemplate(template, layer, bbox, mapWidth, mapHeight);
                
                if (provider == MapProviderId.NspdEgrn || provider == MapProviderId.NspdBase) {
                    // The value is added after filling and is not part of any template. It is
                    // printed with twelve decimals in invariant form, e.g.
                    // "&RANDOM=0.483920174562", and a new Random is created for each layer. Other
                    // providers get no such value.
                    url += "&RANDOM=" + (new Random().NextDouble()).ToString("F12", CultureInfo.InvariantCulture);
                }

                // The layer object goes into the result as found in the catalog, so for built-in
                // layers it is the shared static instance.
                result.Add((layer, url));
            }

            return result;
        }
    }
}
