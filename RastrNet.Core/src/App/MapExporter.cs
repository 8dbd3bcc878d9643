/*
 * Builds a georeferenced raster for a rectangle given in a local coordinate system.
 * ExportWmsLayers squares and pads the window and projects its four corners to a Mercator bounding
 * box. It then either hands off to the tile pipeline, when ResolveTileSource finds a tile layer,
 * or downloads each WMS layer (optionally as a grid of sub-requests), merges the frames into a
 * temporary PNG and warps that back into the local system. Both paths write a timestamped PNG into
 * the output folder, sharpen its edges and return a MapBuildResult whose extents come from the
 * squared window and BuildExtentInfo. Progress, cancellation and logging all go through optional
 * callbacks, so every call on them is null-conditional.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GlyphRendering;
using RastrNet.Core.Models;
using RastrNet.Core.Settings;
using RastrNet.Core.Transforms;

namespace App
{
    // Сборка растра: окно, BBOX, загрузка WMS/тайлов, склейка, репроекция.
    public static class MapExporter
    {
        /// <summary>
        /// Converts the (minX, minY) and (maxX, maxY) corners to WGS84 and packs both extents plus
        /// a readable summary into a result that is always marked Ok. It does not reorder its
        /// input, so swapped bounds give swapped corners. The export paths use it only to fill
        /// WgsExtent.
        /// </summary>
        public static MapBuildResult BuildExtentInfo(
            double minX, double minY, double maxX, double maxY, GeodeticTransforms.Projection local)
        {
            // Item1 is read as latitude and Item2 as longitude, both here and for the north-east
            // corner below.
            var sw = GeodeticTransforms.ProjectToWgs84(minX, minY, local, 0.0);
            double swLat = sw.Item1;
            double swLon = sw.Item2;
            var ne = GeodeticTransforms.ProjectToWgs84(maxX, maxY, local, 0.0);
            double neLat = ne.Item1;
            double neLon = ne.Item2;
            var result = new MapBuildResult();
            result.Ok = true;
            result.MapExtent = (minX, minY, maxX, maxY);
            result.WgsExtent = (swLat, swLon, neLat, neLon);
            // Invariant culture keeps the decimal separator a dot whatever the user's locale.
            result.Info = string.Format(CultureInfo.InvariantCulture,
                "МСК X[{0:F2}..{1:F2}] Y[{2:F2}..{3:F2}]\nWGS84 ЮЗ {4:F5}° {5:F5}° / СВ {6:F5}° {7:F5}°",
                minX, maxX, minY, maxY, swLat, swLon, neLat, neLon);
            return result;
        }

        /// <summary>
        /// Every handled problem returns a result with Ok left false and a message instead of
        /// throwing: no layers, no URLs, no frames, a reprojection error, cancellation, or any
        /// other exception. Coordinates may arrive in any order and are normalised first. When a
        /// tile source is resolved, everything after the Mercator bbox is delegated to
        /// BuildMap_TmsFromProvider.
        /// </summary>
        public static MapBuildResult ExportWmsLayers(
            MapProviderId provider,
            IReadOnlyList<string> layerIds,
            double minX, double minY, double maxX, double maxY,
            GeodeticTransforms.Projection local, MapLoadSettings settings, string outputPath,
            MapLoadProgress? progress = null,
            Action<string>? log = null)
        {
            void PulseProgress()
            {
                progress?.Tick?.Invoke();
            }

            // Scales the warp's done/total into 0–100. For example, 30 of 120 steps gives 25. A
            // zero total reports 0 rather than dividing by zero.
            void ReportTileRatio(int done, int total)
            {
                int percent = total > 0 ? (int)(100.0 * done / total) : 0;
                progress?.Percent?.Invoke(percent, 100);
            }

            // ImageCleaner.Logger is static, so this sends its messages to the log of the most
            // recent export for every later caller. A null log makes them silent.
            ImageCleaner.Logger = s => log?.Invoke("  [alpha] " + s);

            try
            {
                if (layerIds == null || layerIds.Count == 0)
                    return new MapBuildResult { Info = "Не выбран ни один слой." };

                // Swapping guarantees min ≤ max on both axes, which the squaring below relies on.
                if (minX > maxX) { var t = minX; minX = maxX; maxX = t; }
                if (minY > maxY) { var t = minY; minY = maxY; maxY = t; }

                // окно квадратное, по большей стороне, не меньше 500 м
                double dx = maxX - minX;
                double dy = maxY - minY;
                // For example, a 300 × 800 m selection becomes an 800 m square around the same
                // centre, and a 200 × 100 m one is padded to a 500 m square.
                double sizeM = Math.Max(dx, dy);
                if (sizeM < 500.0) sizeM = 500.0;
                double cx0 = (minX + maxX) / 2.0;
                double cy0 = (minY + maxY) / 2.0;
                minX = cx0 - sizeM / 2.0; maxX = cx0 + sizeM / 2.0;
                minY = cy0 - sizeM / 2.0; maxY = cy0 + sizeM / 2.0;
                log?.Invoke(string.Format(CultureInfo.InvariantCulture,
                    "window expanded to [{0:F2}..{1:F2}]×[{2:F2}..{3:F2}] (square {4:F1} m)",
                    minX, maxX, minY, maxY, sizeM));

                progress?.Status?.Invoke("Расчёт BBOX (местная СК → Web Mercator)…");
                PulseProgress();

                // bbox по четырём углам области
                var c0 = GeodeticTransforms.ProjectWithDatum(minX, minY, local, 170.0);
                var c1 = GeodeticTransforms.ProjectWithDatum(maxX, maxY, local, 170.0);
                var c2 = GeodeticTransforms.ProjectWithDatum(minX, maxY, local, 170.0);
                var c3 = GeodeticTransforms.ProjectWithDatum(maxX, minY, local, 170.0);
                // All four corners are projected because the local square is in general not
                // axis-aligned in Mercator, so two diagonal corners alone could leave part of the
                // window outside the bbox.
                double webMinX = Math.Min(Math.Min(c0.Item1, c2.Item1), Math.Min(c1.Item1, c3.Item1));
                double webMaxX = Math.Max(Math.Max(c0.Item1, c2.Item1), Math.Max(c1.Item1, c3.Item1));
                double webMinY = Math.Min(Math.Min(c0.Item2, c3.Item2), Math.Min(c1.Item2, c2.Item2));
                double webMaxY = Math.Max(Math.Max(c0.Item2, c3.Item2), Math.Max(c1.Item2, c2.Item2));

                double extent = Math.Max(Math.Abs(maxX - minX), Math.Abs(maxY - minY));
                int size = settings.WmsSize > 0 ? settings.WmsSize : 1024;
                // Targets about one pixel per 0.75 m, clamps that to 512–2048 and rounds it up to
                // a multiple of 256. It can only raise the configured size, never lower it. For
                // example, an extent of 1200 m gives 1600, rounded up to 1792, which replaces a
                // configured 1024.
                if (extent > 50.0)
                {
                    int req = (int)Math.Ceiling(extent / 0.75);
                    req = Math.Max(512, Math.Min(2048, req));
                    req = (req + 255) / 256 * 256;
                    if (req > size)
                    {
                        log?.Invoke(string.Format("WMS size auto {0} → {1} (extent {2:F0} m)", size, req, extent));
                        size = req;
                    }
                }

                // A resolved tile source takes the tile pipeline; null means the layers are
                // fetched as WMS images below.
                var tileSource = ResolveTileSource(provider, layerIds);
                if (tileSource != null)
                {
                    double tileMinX = webMinX;
                    double tileMinY = webMinY;
                    double tileMaxX = webMaxX;
                    double tileMaxY = webMaxY;
                    // Tile sets in EPSG:3395 use the ellipsoidal Mercator, so their bbox is
                    // rebuilt from the same four corners with that projection. Other sources keep
                    // the Web Mercator bbox.
                    if (tileSource.Crs == "EPSG:3395")
                    {
                        var e0 = GeodeticTransforms.ProjectToEllipsoidalMercator(minX, minY, local, 170.0);
                        var e1 = GeodeticTransforms.ProjectToEllipsoidalMercator(maxX, maxY, local, 170.0);
                        var e2 = GeodeticTransforms.ProjectToEllipsoidalMercator(minX, maxY, local, 170.0);
                        var e3 = GeodeticTransforms.ProjectToEllipsoidalMercator(maxX, minY, local, 170.0);
                        tileMinX = Math.Min(Math.Min(e0.Item1, e2.Item1), Math.Min(e1.Item1, e3.Item1));
                        tileMaxX = Math.Max(Math.Max(e0.Item1, e2.Item1), Math.Max(e1.Item1, e3.Item1));
                        tileMinY = Math.Min(Math.Min(e0.Item2, e3.Item2), Math.Min(e1.Item2, e2.Item2));
                        tileMaxY = Math.Max(Math.Max(e0.Item2, e3.Item2), Math.Max(e1.Item2, e2.Item2));
                    }
                    return BuildMap_TmsFromProvider(tileSource, minX, minY, maxX, maxY,
                        tileMinX, tileMinY, tileMaxX, tileMaxY, local, settings, outputPath, size, progress, log);
                }

                log?.Invoke("WMS layers: " + string.Join(", ", layerIds ?? Enumerable.Empty<string>()));

                // Each entry pairs a layer description with a request URL built for the web bbox
                // at size × size pixels, with the settings' URL templates passed along.
                var layers = MapProviders.BuildLayerUrls(provider, layerIds, webMinX, webMinY, webMaxX, webMaxY,
                    size, size, settings.LayerUrlTemplates);
                if (layers.Count == 0)
                    return new MapBuildResult { Info = "Нет URL для выбранных слоёв." };

                progress?.LayerCount?.Invoke(layers.Count);
                progress?.Status?.Invoke(string.Format("Загрузка WMS: {0} слой(ёв)", layers.Count));
                PulseProgress();

                // The timestamp has one-second resolution and names both the temporary merge file
                // and the output map.
                Directory.CreateDirectory(outputPath);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // zoomExtra is clamped to 0–3, and each step doubles the sub-request grid per
                // side. The grid is therefore 1, 2, 4 or 8, which means up to 64 requests per
                // layer.
                int zoomExtra = settings.WmsZoomExtra; if (zoomExtra < 0) zoomExtra = 0; if (zoomExtra > 3) zoomExtra = 3;
                int grid = 1 << zoomExtra;
                while (grid * grid > 100) grid /= 2;
                if (grid < 1) grid = 1;

                int outScale = settings.OutScale; if (outScale < 1) outScale = 1; if (outScale > 2) outScale = 2;
                int dstSize = size * grid * outScale;
                // The stitched and scaled result is capped at 2048 px per side. First the grid is
                // halved and zoomExtra is recomputed as log2 of the new grid; then the per-request
                // size is halved while it stays above 512. For example, size 1024, grid 4 and
                // outScale 1 give 4096, so the grid drops to 2 and dst becomes 2048. Size 1792,
                // grid 1 and outScale 2 give 3584, so the size halves to 896 and dst is 1792.
                if (dstSize > 2048)
                {
                    while (grid > 1 && size * grid * outScale > 2048) grid /= 2;
                    zoomExtra = 0;
                    for (int g = grid; g > 1; g /= 2) zoomExtra++;
                    dstSize = size * grid * outScale;
                    while (dstSize > 2048 && size > 512)
                    {
                        size /= 2;
                        dstSize = size * grid * outScale;
                    }
                    log?.Invoke(string.Format("⚠ лимит 2048px: size={0} grid={1} out×{2} (как NSPD_INSERT_ALL1)", size, grid, outScale));
                }

                log?.Invoke(string.Format("WMS size={0} outScale={1} zoom+={2} grid={3}x{4} dst={5} REPROJECT", size, outScale, zoomExtra, grid, grid, dstSize));
                log?.Invoke(string.Format(CultureInfo.InvariantCulture,
                    "local [{0:F2}..{1:F2}]×[{2:F2}..{3:F2}]  web [{4:F2}..{5:F2}]×[{6:F2}..{7:F2}]",
                    minX, maxX, minY, maxY,
                    webMinX, webMaxX, webMinY, webMaxY));

                try
                {
                    // Round-trips the window centre through the datum projection and logs the
                    // residual in metres, plus the centre in WGS84. This is diagnostic only: any
                    // failure is logged and ignored.
                    double checkX = 0.5 * (minX + maxX);
                    double checkY = 0.5 * (minY + maxY);
                    var (w, h) = GeodeticTransforms.ProjectWithDatum(checkX, checkY, local, 170.0);
                    var (back_x, back_y) = GeodeticTransforms.UnprojectWithDatum(w, h, local, 170.0);
                    log?.Invoke(string.Format(CultureInfo.InvariantCulture, "transform check center dE={0:F3} dN={1:F3} m", back_x - checkX, back_y - checkY));
                    var (wgsLat, wgsLon) = GeodeticTransforms.ProjectToWgs84(checkX, checkY, local, 170.0);
                    log?.Invoke(string.Format(CultureInfo.InvariantCulture, "center WGS84 lat={0:F7} lon={1:F7}", wgsLat, wgsLon));
                }
                catch (Exception ex) { log?.Invoke("transform check: " + ex.Message); }

                // Holds one PNG byte array per successfully loaded layer, in layer order, for the
                // merge.
                var frames = new List<byte[]>();
                int fi = 0, fn = layers.Count;
                foreach (var (lay, url) in layers)
                {
                    // Cancellation throws OperationCanceledException, which the outer handler
                    // turns into a cancelled result.
                    progress?.ThrowIfCancelled();
                    fi++;
                    string title = lay.Title ?? lay.Id;
                    progress?.LayerStatus?.Invoke(fi, fn, title, "запрос…");
                    progress?.Status?.Invoke(string.Format("[{0}/{1}] {2}", fi, fn, title));
                    log?.Invoke(string.Format("→ [{0}/{1}] {2} id={3}", fi, fn, title, lay.Id));
                    PulseProgress();

                    byte[]? frame = null;
                    // With grid 1 the layer URL is fetched unchanged as one size × size image.
                    if (grid == 1)
                    {
                        log?.Invoke("  URL: " + url);
                        frame = HttpTileLoader.FetchWmsLayer(provider, url, progress?.CancelToken ?? default);
                    }
                    else
                    {
                        // Each sub-request keeps the per-request size, so the canvas is size ×
                        // grid pixels on each side.
                        int tileWidth = size, tileHeight = size, drawn = 0;
                        int w = tileWidth * grid, h = tileHeight * grid;
                        // The canvas starts transparent, so missing or rejected sub-tiles stay as
                        // holes instead of failing the layer; with none drawn the layer has no frame.
                        using (var big = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                        {
                            using (var bg = Graphics.FromImage(big))
                            {
                                bg.Clear(Color.Transparent);
                                bg.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                                // Sub-images are drawn at their native size with nearest-neighbour
                                // sampling, so they are copied without smoothing.
                                bg.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                                bg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

                                double spanX = webMaxX - webMinX;
                                double spanY = webMaxY - webMinY;
                                int done = 0, totalTiles = grid * grid;

                                for (int row = 0; row < grid; row++)
                                for (int col = 0; col < grid; col++)
                                {
                                    progress?.ThrowIfCancelled();
                                    done++;
                                    // Splits the web bbox into equal cells. Row 0 is the southern
                                    // strip because sy0 starts at webMinY.
                                    double sx0 = webMinX + spanX * col / grid;
                                    double sx1 = webMinX + spanX * (col + 1) / grid;
                                    double sy0 = webMinY + spanY * row / grid;
                                    double sy1 = webMinY + spanY * (row + 1) / grid;

                                    string bboxStr = string.Format(CultureInfo.InvariantCulture, "{0:F6},{1:F6},{2:F6},{3:F6}", sx0, sy0, sx1, sy1);
                                    string turl = url;
                                    // Only the BBOX, WIDTH and HEIGHT parameters are rewritten,
                                    // case-insensitively. If the URL lacks one of them, that part
                                    // stays as it was built for the whole window.
                                    turl = Regex.Replace(turl, "BBOX=[^&]+", "BBOX=" + bboxStr, RegexOptions.IgnoreCase);
                                    turl = Regex.Replace(turl, "WIDTH=\\d+", "WIDTH=" + tileWidth, RegexOptions.IgnoreCase);
                                    turl = Regex.Replace(turl, "HEIGHT=\\d+", "HEIGHT=" + tileHeight, RegexOptions.IgnoreCase);
                                    progress?.LayerStatus?.Invoke(fi, fn, title, string.Format("тайл {0}/{1}", done, totalTiles));
                                    PulseProgress();

                                    var tileBytes = HttpTileLoader.FetchWmsLayer(provider, turl, progress?.CancelToken ?? default);
                                    // Responses under 100 bytes count as missing. A failed alpha
                                    // cleanup keeps the raw bytes, which are still drawn.
                                    if (tileBytes != null && tileBytes.Length >= 100)
                                    {
                                        try { tileBytes = ImageCleaner.CleanAlphaEdges(tileBytes, 24, true, 750, 0.5); }
                                        catch { }
                                        using (var ms = new MemoryStream(tileBytes))
                                        using (var img = Image.FromStream(ms))
                                        {
                                            int x = col * tileWidth;
                                            // Image rows grow downward while Mercator Y grows
                                            // north, so the row index is flipped. With grid 2, row
                                            // 0 lands at y = size and row 1 at y = 0.
                                            int y = (grid - 1 - row) * tileHeight;
                                            bg.DrawImage(img, x, y, tileWidth, tileHeight);
                                            drawn++;
                                        }
                                    }
                                }
                            }

                            // If no sub-tile was drawn, frame stays null and the layer is reported
                            // as not loaded below.
                            if (drawn > 0)
                            using (var ms = new MemoryStream())
                            {
                                big.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                frame = ms.ToArray();
                            }
                        }
                    }

                    // The 100-byte minimum matches the sub-tile check. A failed layer is skipped
                    // rather than aborting the export.
                    if (frame == null || frame.Length < 100)
                    {
                        progress?.LayerStatus?.Invoke(fi, fn, title, "⚠ не загружен");
                        log?.Invoke("  ⚠ empty");
                        PulseProgress();
                    }
                    else
                    {
                        // The whole frame is cleaned again here, including gridded ones whose
                        // sub-tiles were already cleaned. On failure the uncleaned frame is still
                        // kept.
                        try { frame = ImageCleaner.CleanAlphaEdges(frame, 24, true, 750, 0.5); }
                        catch (Exception ex) { log?.Invoke("  alpha: " + ex.Message); }
                        frames.Add(frame);
                        progress?.LayerStatus?.Invoke(fi, fn, title, "✓ собран");
                        PulseProgress();
                    }
                }

                if (frames.Count == 0)
                    return new MapBuildResult { Info = "Не удалось загрузить ни один слой." };

                progress?.Status?.Invoke(string.Format("Склейка {0} слой(ёв) в один растр…", frames.Count));
                PulseProgress();

                // The merge goes to a file under the system temp folder, which the finally block
                // below deletes whether or not the warp succeeds.
                string tmpMerged = Path.Combine(Path.GetTempPath(), "RastrNet", "merge_" + stamp + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(tmpMerged)!);
                PngMerger.MergeImages(frames, tmpMerged);

                progress?.Status?.Invoke("Трансформация Web Mercator → местная СК…");
                PulseProgress();

                string outMap = Path.Combine(outputPath, string.Format("Rastr_{0}_{1}.png", provider, stamp));
                try
                {
                    // Warps the merged image from the web bbox into the squared local window. The
                    // false argument selects the non-ellipsoidal projection, and ReportTileRatio
                    // turns the warp's progress into a percentage.
                    BitmapTools.WarpImage(tmpMerged, outMap,
                        (webMinX, webMinY, webMaxX, webMaxY),
                        (minX, minY, maxX, maxY),
                        local, outScale, false, ReportTileRatio);
                }
                catch (Exception ex)
                {
                    return new MapBuildResult { Info = "Reproject FAIL: " + ex.Message };
                }
                finally
                {
                    try { File.Delete(tmpMerged); } catch { }
                }

                // A warp that returns without writing the file still yields a failed result.
                if (!File.Exists(outMap))
                    return new MapBuildResult { Info = "Нет файла после репроекции." };
                // Edge sharpening is optional: a failure is only logged, and the unsharpened map
                // is returned.
                try { ImageCleaner.CrispEdgesFile(outMap, 36, true); } catch (Exception ex) { log?.Invoke("  CrispEdges: " + ex.Message); }

                progress?.Percent?.Invoke(100, 100);

                var extentInfo = BuildExtentInfo(minX, minY, maxX, maxY, local);
                // MapExtent is the squared, padded window rather than the rectangle that was
                // passed in.
                return new MapBuildResult
                {
                    Ok = true,
                    MapPath = outMap,
                    AdditionalPaths = new List<string> { outMap },
                    MapExtent = (minX, minY, maxX, maxY),
                    WgsExtent = extentInfo.WgsExtent,
                    Info = string.Format("Готово: {0} слой(ёв) склеено → 1 растр, WMS {1}px ×{2}, reproject+CrispEdges", frames.Count, size, outScale)
                };
            }
            catch (OperationCanceledException)
            {
                return new MapBuildResult { Info = "Отменено пользователем." };
            }
            catch (Exception ex)
            {
                // Logs the exception type and message, plus the first inner exception if there is
                // one, but returns only the outer message.
                log?.Invoke("PIPELINE FAIL: " + ex.GetType().Name + ": " + ex.Message +
                    (ex.InnerException != null ? " | inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message : ""));
                return new MapBuildResult { Info = ex.Message };
            }
        }

        // Tile-пайплайн
        private static MapBuildResult BuildMap_TmsFromProvider(
            LayerCache.CachedLayer source,
            double minX, double minY, double maxX, double maxY,
            double webMinX, double webMinY, double webMaxX, double webMaxY,
            GeodeticTransforms.Projection local, MapLoadSettings settings, string outputPath, int size,
            MapLoadProgress? progress, Action<string>? log)
        {
            void PulseProgress()
            {
                progress?.Tick?.Invoke();
            }

            // BuildFromProvider calls this for each tile. It reuses the layer progress display for
            // tiles, with LayerCount set to the tile total. It throws on cancellation, which
            // unwinds the tile download.
            void ReportTileLoaded(int loaded, int total, string stage)
            {
                progress?.ThrowIfCancelled();
                progress?.LayerCount?.Invoke(total);
                progress?.LayerStatus?.Invoke(loaded, total, source.Name, stage);
                log?.Invoke(string.Format("→ [{0}/{1}] {2}", loaded, total, stage));
                PulseProgress();
            }

            // Polled by the tile builder; it is false when there is no progress object or no
            // IsCancelled delegate.
            bool IsCancelRequested()
            {
                return progress?.IsCancelled != null && progress.IsCancelled.Invoke();
            }

            // Unlike ReportTileRatio, it forwards the raw done/total to Percent and shows the
            // percentage only in the status text. For example, 45 of 180 gives 25%.
            void ReportTransformProgress(int done, int total)
            {
                progress?.ThrowIfCancelled();
                progress?.Percent?.Invoke(done, total);
                int percent = total > 0 ? (int)(100.0 * done / total) : 0;
                progress?.Status?.Invoke(string.Format("Трансформация {0}/{1} ({2}%)…", done, total, percent));
                PulseProgress();
            }

            // Every exception here, cancellation included, becomes a failed result carrying the
            // exception message. The caller's separate cancellation handler is therefore not
            // reached from this path.
            try
            {
                progress?.ThrowIfCancelled();
                progress?.Status?.Invoke("Тайлы XYZ: " + source.Name);
                PulseProgress();

                Directory.CreateDirectory(outputPath);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string tmpTiled = Path.Combine(Path.GetTempPath(), "RastrNet", "tms_" + stamp + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(tmpTiled)!);

                // Downloads tiles covering the tile bbox and writes the mosaic to a temporary PNG.
                // It returns that path, the extent the mosaic covers, and the loaded and total
                // tile counts. The warp uses that returned extent rather than the requested one.
                var (p, tilesMinX, tilesMinY, tilesMaxX, tilesMaxY, got, total) = LayerCache.BuildFromProvider(
                    source, webMinX, webMinY, webMaxX, webMaxY, size, tmpTiled,
                    ReportTileLoaded, IsCancelRequested, progress?.CancelToken ?? default, settings.LayerUrlTemplates);
                // A missing mosaic or zero loaded tiles is a failure, while partial coverage (got
                // < total) still goes on to the warp.
                if (p == null || got == 0)
                    return new MapBuildResult { Info = string.Format("Не удалось загрузить тайлы ({0}/{1}).", got, total) };

                // репроекция
                progress?.ThrowIfCancelled();
                progress?.Status?.Invoke(string.Format("Тайлы: {0}/{1}. Трансформация → местная СК…", got, total));
                PulseProgress();

                string outMap = Path.Combine(outputPath, source.FileTag + "_" + stamp + ".png");
                // Only a lower bound is applied here, so OutScale values above 1 pass through as
                // they are.
                int outScale = settings.OutScale < 1 ? 1 : settings.OutScale;
                // EPSG:3395 mosaics are warped with the ellipsoidal Mercator, matching how their
                // bbox was computed.
                bool ellipsoidal = source.Crs == "EPSG:3395";
                try
                {
                    // The temporary mosaic is deleted in finally. A warp exception is not caught
                    // at this level, so it reaches the outer catch.
                    BitmapTools.WarpImage(p, outMap,
                        (tilesMinX, tilesMinY, tilesMaxX, tilesMaxY),
                        (minX, minY, maxX, maxY),
                        local, outScale, ellipsoidal, ReportTransformProgress);
                }
                finally { try { File.Delete(p); } catch { } }

                try { ImageCleaner.CrispEdgesFile(outMap, 36, true); } catch (Exception ex) { log?.Invoke("  CrispEdges: " + ex.Message); }

                var extentInfo = BuildExtentInfo(minX, minY, maxX, maxY, local);
                return new MapBuildResult
                {
                    Ok = true,
                    MapPath = outMap,
                    AdditionalPaths = new List<string> { outMap },
                    MapExtent = (minX, minY, maxX, maxY),
                    WgsExtent = extentInfo.WgsExtent,
                    Info = string.Format("Готово: {0}/{1} тайлов → {2}", got, total, Path.GetFileName(outMap))
                };
            }
            catch (Exception ex)
            {
                return new MapBuildResult { Info = ex.Message };
            }
        }

        /// <summary>
        /// For each layer id in order, the MapProviders.LayerLookup delegate is tried first and
        /// then LayerCache.FindById; the first hit wins, so the order of layerIds matters. With no
        /// hit, or with null ids, three providers map to fixed tile layers and every other provider
        /// returns null, which selects the WMS path.
        /// </summary>
        private static LayerCache.CachedLayer? ResolveTileSource(MapProviderId provider, IReadOnlyList<string>? layerIds)
        {
            if (layerIds != null)
            {
                var lookup = MapProviders.LayerLookup;
                foreach (string id in layerIds)
                {
                    var found = lookup != null ? lookup.Invoke(id) : null;
                    if (found != null) return found;
                    var cached = LayerCache.FindById(id);
                    if (cached != null) return cached;
                }
            }

            switch (provider)
            {
                case MapProviderId.GoogleHybrid:
                    return LayerCache.GoogleHybrid;
                case MapProviderId.YandexSat:
                    return LayerCache.YandexSat;
                case MapProviderId.YandexMap:
                    return LayerCache.YandexMap;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Thin wrapper that passes key, proj4 and name straight to CrsCatalog.Resolve.
        /// </summary>
        public static GeodeticTransforms.Projection ResolveCrsByKey(string key, string? proj4 = null, string? name = null)
        {
            return CrsCatalog.Resolve(key, proj4, name);
        }

        /// <summary>
        /// Same resolution, using the local CS key, Proj4 string and name stored in the settings.
        /// </summary>
        public static GeodeticTransforms.Projection ResolveCrsFromSettings(MapLoadSettings settings)
        {
            return CrsCatalog.Resolve(settings.LocalCsKey, settings.LocalCsProj4, settings.LocalCsName);
        }
    }
}
