/*
 * Turns the map-provider catalogue into XYZ tile sources and joins the tiles covering a box into
 * one PNG. The catalogue is built once, on first use of the class. Find looks in user-defined
 * sources first and then in the catalogue. BuildFromProvider picks a zoom, lowers it until the
 * tile grid fits MaxTiles, fetches each tile through HttpTileLoader.Fetch and draws it onto a
 * canvas. It returns the file path and the grid's snapped bounds. Bounds in and out are metres in
 * a square of half-width WebMercatorExtent, with y growing northward.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using RastrNet.Core.Models;

namespace App
{
    /// <summary>
    /// XYZ-источники каталога (слои с UrlBase) и загрузка их тайлов: подбор зума под размер,
    /// склейка в один PNG, границы склейки в метрах проекции источника (EPSG:3857 или EPSG:3395).
    /// </summary>
    public static class LayerCache
    {
        /// <summary>
        /// Settings for one tile source; the defaults suit a standard XYZ server with four
        /// subdomains and zooms 0 to 19.
        /// </summary>
        public class CachedLayer
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string UrlTemplate { get; set; } = "";
            /// <summary>
            /// FillTileUrl spreads requests across these by (x + y) modulo their count.
            /// </summary>
            public string[] Subdomains { get; set; } = { "0", "1", "2", "3" };
            public string Referer { get; set; } = "";
            public string UserAgent { get; set; } = RastrNet.Core.Services.HttpClientFactory.DefaultUserAgent;
            public string Accept { get; set; } = "image/*,*/*;q=0.8";
            public int MinZoom { get; set; } = 0;
            public int MaxZoom { get; set; } = 19;
            public string Projection { get; set; } = "EPSG:3857";
            /// <summary>
            /// When true, rows in the URL count from the bottom: row ty is requested as 2^z − 1 −
            /// ty, while its place on the canvas stays ty.
            /// </summary>
            public bool FlipY { get; set; }
            public string FilePrefix { get; set; } = "Rastr_Tiles";

            public string Name => Title;
            public string Crs => Projection;
            public string FileTag => FilePrefix;
        }

        private const int TileSize = 256;
        /// <summary>
        /// Upper limit on tiles per build; the zoom is lowered until the grid fits.
        /// </summary>
        private const int MaxTiles = 256;

        /// <summary>
        /// Keyed by layer Id; when two providers list the same Id, the first one wins.
        /// </summary>
        private static readonly Dictionary<string, CachedLayer> _byId = BuildCatalog();

        /// <summary>
        /// These throw KeyNotFoundException if the catalogue has no layer with that Id.
        /// </summary>
        public static CachedLayer GoogleHybrid => _byId["google_hybrid_hd"];
        public static CachedLayer YandexSat => _byId["yandex_sat"];
        public static CachedLayer YandexMap => _byId["yandex_map_en"];

        /// <summary>Слои каталога, у которых есть UrlBase; Yandex отдаёт тайлы в эллипсоидальном Меркаторе.</summary>
        private static Dictionary<string, CachedLayer> BuildCatalog()
        {
            var result = new Dictionary<string, CachedLayer>();
            foreach (MapProviderId p in Enum.GetValues(typeof(MapProviderId)))
            {
                // Yandex layers are only tagged EPSG:3395; the tile grid arithmetic in
                // BuildFromProvider is the same for both projections.
                bool yandex = p == MapProviderId.YandexSat || p == MapProviderId.YandexMap || p == MapProviderId.YandexMapRu;
                foreach (var l in MapProviders.GetProviderLayers(p))
                {
                    // Layers are skipped if they have no UrlBase, repeat an Id, or are not an
                    // absolute URI once "{s}" is replaced by "0".
                    if (string.IsNullOrEmpty(l.UrlBase) || result.ContainsKey(l.Id) ||
                        !Uri.TryCreate(l.UrlBase.Replace("{s}", "0"), UriKind.Absolute, out var uri)) continue;
                    result[l.Id] = new CachedLayer
                    {
                        Id = l.Id,
                        Title = l.Title,
                        UrlTemplate = l.UrlBase.Contains("{x}") ? l.UrlBase : l.UrlBase + "{z}/{x}/{y}.png",
                        Referer = uri.GetLeftPart(UriPartial.Authority) + "/",
                        Projection = yandex ? "EPSG:3395" : "EPSG:3857",
                        FilePrefix = "Rastr_" + l.Id
                    };
                }
            }
            return result;
        }

        public static CachedLayer? FindById(string id)
        {
            // A null id gives null here instead of making TryGetValue throw.
            return id != null && _byId.TryGetValue(id, out var l) ? l : null;
        }

        /// <summary>Пользовательские источники (MapProviders.LayerLookup), затем каталог.</summary>
        public static CachedLayer? Find(string id)
        {
            // When the user lookup is unset or returns null, the catalogue is searched.
            return MapProviders.LayerLookup?.Invoke(id) ?? FindById(id);
        }

        /// <summary>
        /// Качает тайлы, покрывающие рамку (метры проекции источника), на зуме, где рамка занимает
        /// около size пикселей, и склеивает их в outPng. Шаблон из urlTemplates по Id слоя заменяет
        /// встроенный. Path = null, если не загрузился ни один тайл.
        /// </summary>
        public static (string? Path, double MinX, double MinY, double MaxX, double MaxY, int Got, int Total) BuildFromProvider(
            CachedLayer source, double minX, double minY, double maxX, double maxY, int size, string outPng,
            Action<int, int, string>? onTile, Func<bool>? isCancelled, CancellationToken ct,
            IReadOnlyDictionary<string, string>? urlTemplates = null)
        {
            string template = source.UrlTemplate;
            // The override applies only when it is non-blank; otherwise the layer's own template
            // is used.
            if (urlTemplates != null && urlTemplates.TryGetValue(source.Id, out string? t) && !string.IsNullOrWhiteSpace(t))
                template = t!;

            double world = 2 * GeodeticTransforms.WebMercatorExtent;
            double span = Math.Max(maxX - minX, maxY - minY);
            // There are 2^z tiles of 256 px across the world, so z = ceil(log2(world·size /
            // (256·span))). For example, span = world/4 and size = 1024 give log2(16) = 4, so z =
            // 4. Rounding up picks the sharper zoom.
            int z = (int)Math.Ceiling(Math.Log(world * Math.Max(size, 1) / (TileSize * span), 2));
            z = Math.Max(source.MinZoom, Math.Min(source.MaxZoom, z));
            int x0, x1, y0, y1;
            while (true)
            {
                int n = 1 << z;
                double tileM = world / n;
                // Columns count from the west edge; indices outside the world are clamped to
                // 0..n−1.
                x0 = Clamp((int)Math.Floor((minX + GeodeticTransforms.WebMercatorExtent) / tileM), n);
                x1 = Clamp((int)Math.Floor((maxX + GeodeticTransforms.WebMercatorExtent) / tileM), n);
                // Rows count from the north edge, so maxY gives the top row y0 and minY the bottom
                // row y1.
                y0 = Clamp((int)Math.Floor((GeodeticTransforms.WebMercatorExtent - maxY) / tileM), n);
                y1 = Clamp((int)Math.Floor((GeodeticTransforms.WebMercatorExtent - minY) / tileM), n);
                // The loop stops once the grid fits, or at MinZoom even if the grid is still
                // larger than MaxTiles.
                if ((x1 - x0 + 1) * (y1 - y0 + 1) <= MaxTiles || z <= source.MinZoom) break;
                z--;
            }

            int cols = x1 - x0 + 1, rows = y1 - y0 + 1, total = cols * rows, done = 0, got = 0;
            double tile = world / (1 << z);
            // The canvas is whole tiles, so it covers the grid rather than just the requested box.
            using (var canvas = new Bitmap(cols * TileSize, rows * TileSize, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.Transparent);
                    for (int ty = y0; ty <= y1; ty++)
                    for (int tx = x0; tx <= x1; tx++)
                    {
                        // Checked before every tile; cancelling throws, so no file is written and
                        // the partial canvas is discarded.
                        ct.ThrowIfCancellationRequested();
                        if (isCancelled != null && isCancelled()) throw new OperationCanceledException();
                        string url = FillTileUrl(template, source, z, tx, source.FlipY ? (1 << z) - 1 - ty : ty);
                        byte[]? bytes = HttpTileLoader.Fetch(url, source.Referer, source.UserAgent, source.Accept, ct);
                        done++;
                        string stage = string.Format(CultureInfo.InvariantCulture, "тайл z{0}/{1}/{2}", z, tx, ty);
                        if (bytes != null)
                        {
                            try
                            {
                                using (var ms = new MemoryStream(bytes))
                                using (var img = Image.FromStream(ms))
                                    g.DrawImage(img, (tx - x0) * TileSize, (ty - y0) * TileSize, TileSize, TileSize);
                                got++;
                                stage += " ✓";
                            }
                            catch (ArgumentException) { stage += " ⚠ не изображение"; }
                        }
                        else stage += " ⚠ не загружен";
                        // Progress is reported after every tile, including tiles that failed.
                        onTile?.Invoke(done, total, stage);
                    }
                }
                // The returned bounds are the edges of the tile grid, not the requested box; they
                // enclose the box except where clamping cut it at the world edge.
                double outMinX = x0 * tile - GeodeticTransforms.WebMercatorExtent;
                double outMaxX = (x1 + 1) * tile - GeodeticTransforms.WebMercatorExtent;
                double outMaxY = GeodeticTransforms.WebMercatorExtent - y0 * tile;
                double outMinY = GeodeticTransforms.WebMercatorExtent - (y1 + 1) * tile;
                // If no tile loaded, no file is written, but the grid bounds and total are still
                // returned.
                if (got == 0) return (null, outMinX, outMinY, outMaxX, outMaxY, 0, total);
                canvas.Save(outPng, ImageFormat.Png);
                return (outPng, outMinX, outMinY, outMaxX, outMaxY, got, total);
            }
        }

        private static int Clamp(int v, int n) => v < 0 ? 0 : v >= n ? n - 1 : v;

        private static string FillTileUrl(string template, CachedLayer source, int z, int x, int y)
        {
            // A null or empty subdomain list falls back to "0". With four subdomains and x = 5, y
            // = 2, (5 + 2) % 4 = 3, so "3" is used.
            var subs = source.Subdomains != null && source.Subdomains.Length > 0 ? source.Subdomains : new[] { "0" };
            return template
                .Replace("{s}", subs[(x + y) % subs.Length])
                .Replace("{z}", z.ToString(CultureInfo.InvariantCulture))
                .Replace("{x}", x.ToString(CultureInfo.InvariantCulture))
                .Replace("{y}", y.ToString(CultureInfo.InvariantCulture));
        }
    }
}
