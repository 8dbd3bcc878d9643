/*
 * Turns a drawing window into a square, collects the model-space raster images whose extents
 * overlap it, and paints them into one PNG whose pixel size follows the finest raster found,
 * capped at 4096 px per side. One read transaction resolves each image to its file, pixel size and
 * world extents. Images without a file, size or extents are dropped. The output grid is then fixed
 * by a centred origin and a single units-per-pixel scale. Each raster is scaled into that grid,
 * and the grid is returned as a GDAL-style geotransform with the PNG path and size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;

namespace App.Map
{
    using Document = HostMgd.ApplicationServices.Document;
    /// <summary>
    /// Composes the raster images lying in a drawing window into one flat
    /// base-map image: &lt;dir&gt;\base.png. Image X points east, image Y points south.
    /// </summary>
    public static class BaseMapBuilder
    {
        /// <summary>Renders the rasters inside the window into <paramref name="dir"/>\base.png and returns its bbox and scale.</summary>
        public static ViewTransform BuildBaseMap(double x1, double y1, double x2, double y2, string dir)
        {
            // Squaring first makes spanX equal spanY, so w and h only differ by rounding; e.g.
            // window (0,0)-(100,40) becomes (0,-30)-(100,70).
            ExpandToSquare(ref x1, ref y1, ref x2, ref y2);
            double left = Math.Min(x1, x2);
            double right = Math.Max(x1, x2);
            double bottom = Math.Min(y1, y2);
            double top = Math.Max(y1, y2);
            double spanX = right - left;
            double spanY = top - bottom;
            if (spanX <= 0 || spanY <= 0)
                throw new ArgumentException("Окно вырождено");

            // Collect the model-space rasters whose extents touch the window.
            Document doc = Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("Нет документа");
            Database db = doc.Database;
            List<RasterInfo> rasters = new List<RasterInfo>();
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    RasterImage ri = t.GetObject(id, OpenMode.ForRead) as RasterImage;
                    if (ri == null || ri.IsErased)
                        continue;
                    RasterImageDef def = t.GetObject(ri.ImageDefId, OpenMode.ForRead) as RasterImageDef;
                    if (def == null)
                        continue;
                    string path = def.ActiveFileName;
                    if (string.IsNullOrEmpty(path))
                        path = def.SourceFileName;
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                        continue;
                    // Pixel sizes are truncated to int, so a definition reporting less than one
                    // pixel on either axis is skipped.
                    int pw = (int)def.Size.X, ph = (int)def.Size.Y;
                    if (pw <= 0 || ph <= 0)
                        continue;
                    double eMinX, eMinY, eMaxX, eMaxY;
                    // Reading GeometricExtents can throw for an image; that image is skipped
                    // instead of aborting the whole build.
                    try
                    {
                        Extents3d ext = ri.GeometricExtents;
                        eMinX = ext.MinPoint.X; eMinY = ext.MinPoint.Y;
                        eMaxX = ext.MaxPoint.X; eMaxY = ext.MaxPoint.Y;
                    }
                    catch { continue; }
                    // Overlap test with strict comparisons, so a raster that only touches the
                    // window edge is still kept.
                    if (eMaxX < left || eMinX > right || eMaxY < bottom || eMinY > top)
                        continue;
                    rasters.Add(new RasterInfo
                    {
                        FilePath = path,
                        MinX = eMinX, MinY = eMinY, MaxX = eMaxX, MaxY = eMaxY,
                        PixelWidth = pw, PixelHeight = ph
                    });
                }
                t.Commit();
            }

            if (rasters.Count == 0)
            {
                throw new InvalidOperationException(
                    "В окне нет растров-подложки. Сначала загрузите НСПД/Яндекс/Google/ФГИС.");
            }

            // Use the finest resolution (metres per pixel) among the found rasters.
            double srcMpp = 0;
            foreach (RasterInfo c in rasters)
            {
                // Units per pixel of one raster; e.g. 200 units over 1000 px gives 0.2. Taking the
                // smaller axis keeps the finer of the two.
                double mpX = (c.MaxX - c.MinX) / c.PixelWidth;
                double mpY = (c.MaxY - c.MinY) / c.PixelHeight;
                double p = Math.Min(mpX, mpY);
                if (p > 0 && (srcMpp <= 0 || p < srcMpp))
                    srcMpp = p;
            }
            // Fallback when no raster gave a positive resolution: about 2048 pixels across the
            // window.
            if (srcMpp <= 0)
                srcMpp = spanX / 2048.0;
            int w = Math.Max(1, (int)Math.Ceiling(spanX / srcMpp));
            int h = Math.Max(1, (int)Math.Ceiling(spanY / srcMpp));

            // Limit each side of the output image.
            const int MaxAxisPx = 4096;
            // Both sides shrink by one ratio to keep the aspect; e.g. w=h=10000 gives ratio 0.4096
            // and 4096 px.
            if (w > MaxAxisPx || h > MaxAxisPx)
            {
                double ratio = Math.Min((double)MaxAxisPx / w, (double)MaxAxisPx / h);
                w = Math.Max(1, (int)(w * ratio));
                h = Math.Max(1, (int)(h * ratio));
            }
            // Recomputed after rounding and capping, so the grid covers the whole window; e.g.
            // spanX=100, w=4096 gives about 0.0244 per pixel.
            srcMpp = Math.Max(spanX / w, spanY / h);

            double geoCx = (left + right) / 2.0;
            double geoCy = (bottom + top) / 2.0;
            // Because srcMpp*w is at least spanX, any slack left by rounding is split evenly on
            // both sides of the window centre.
            double originX = geoCx - srcMpp * w / 2.0;   // left edge in coordinates
            double originY = geoCy + srcMpp * h / 2.0;   // top edge

            // GDAL-style geotransform: [0]=corner X, [1]=mpp X, [2]=0, [3]=corner Y, [4]=0, [5]=-mpp.
            double[] geo = new double[] { originX, srcMpp, 0, originY, 0, -srcMpp };

            Directory.CreateDirectory(dir);
            string pngPath = Path.Combine(dir, "base.png");

            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // White is what remains wherever no raster covers the window.
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    // Rasters are painted in model-space order, so a later one overlays an earlier
                    // one where they overlap.
                    foreach (RasterInfo c in rasters)
                    {
                        try
                        {
                            using (Bitmap src = new Bitmap(c.FilePath))
                            {
                                // Image Y grows downward from originY, so the raster's top edge
                                // MaxY sets its vertical offset.
                                float dx = (float)((c.MinX - originX) / srcMpp);
                                float dy = (float)((originY - c.MaxY) / srcMpp);
                                float dw = (float)((c.MaxX - c.MinX) / srcMpp);
                                float dh = (float)((c.MaxY - c.MinY) / srcMpp);
                                // Leaving the iteration here still disposes src through the using
                                // block.
                                if (dw <= 0 || dh <= 0) continue;
                                g.DrawImage(src, new RectangleF(dx, dy, dw, dh));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to load or draw is logged and skipped, and the
                            // remaining rasters are still composed.
                            DiagnosticLog.LogLine("[Base] skip " + Path.GetFileName(c.FilePath) + ": " + ex.Message);
                        }
                    }
                }
                bmp.Save(pngPath, ImageFormat.Png);
            }

            // The logged bbox is written as left, bottom to right, top, derived from the final
            // origin and scale.
            DiagnosticLog.LogLine(string.Format(CultureInfo.InvariantCulture,
                "[Base] {0}x{1} m/px={2:F6} rasters={3} bbox=({4:F3},{5:F3})-({6:F3},{7:F3}) -> {8}",
                w, h, srcMpp, rasters.Count, originX, originY - srcMpp * h, originX + srcMpp * w, originY,
                Path.GetFileName(pngPath)));

            return new ViewTransform
            {
                PngPath = pngPath,
                Folder = dir,
                Width = w,
                Height = h,
                Coefficients = geo,
                RasterCount = rasters.Count,
                Scale = srcMpp
            };
        }

        /// <summary>
        /// Snapshot of one raster's file path, world extents and pixel size, taken inside the
        /// transaction so drawing can happen after it closes.
        /// </summary>
        private sealed class RasterInfo
        {
            public string FilePath = "";
            public double MinX, MinY, MaxX, MaxY;
            public int PixelWidth, PixelHeight;
        }

        /// <summary>Turns the window into a square around its centre, using the longer side.</summary>
        public static void ExpandToSquare(ref double x1, ref double y1, ref double x2, ref double y2)
        {
            double cx = (x1 + x2) / 2.0;
            double cy = (y1 + y2) / 2.0;
            // The longer side wins. A zero-size window becomes a 1-unit square; e.g. point (5,5)
            // gives (4.5,4.5)-(5.5,5.5).
            double span = Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            if (span <= 0)
                span = 1;
            double half = span / 2.0;
            x1 = cx - half;
            x2 = cx + half;
            y1 = cy - half;
            y2 = cy + half;
        }
    }
}
