/*
 * Scans model space in the active drawing to work out one pixel grid that covers every
 * axis-aligned raster image, and lists the layers that hold other entities. TryDetectGrid takes
 * the union of the rasters' extents and the finest pixel size among them. It returns width, height
 * and a six-value geotransform, and stores a summary string in static state that DiagLastGrid
 * returns from any instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Application = HostMgd.ApplicationServices.Application;

namespace App.Map
{
    /// <summary>
    /// Пиксельная сетка растров ModelSpace: охват всех неповёрнутых растров с самым мелким шагом,
    /// геопривязка [X0, pxW, 0, Y0, 0, pxH] (X0/Y0 — левый верхний угол, pxH &lt; 0); слои с геометрией.
    /// </summary>
    public sealed class GridInspector
    {
        /// <summary>
        /// Shared by all instances. It keeps its placeholder text until a detection succeeds, and a
        /// later failed detection leaves the last success in place.
        /// </summary>
        private static string _lastGrid = "last grid: нет";

        public bool TryDetectGrid(out int width, out int height, out double[] geo, out string axisDiag)
        {
            width = height = 0;
            geo = null;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, px = 0;
            int used = 0, rotated = 0;
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ModelSpace(tr, db))
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is RasterImage ri) || !(tr.GetObject(ri.ImageDefId, OpenMode.ForRead) is RasterImageDef def) || def.Size.X < 1 || def.Size.Y < 1)
                        continue;
                    CoordinateSystem3d o = ri.Orientation;
                    // A raster counts as rotated when its X axis has any Y component or its Y axis
                    // has any X component; such images are counted and left out of the extent.
                    if (Math.Abs(o.Xaxis.Y) > 1e-9 || Math.Abs(o.Yaxis.X) > 1e-9)
                    {
                        rotated++;
                        continue;
                    }
                    Extents3d e = ri.GeometricExtents;
                    // Pixel size is the smaller of the horizontal and vertical steps: an image 100
                    // units wide over 200 pixels and 100 high over 100 pixels gives min(0.5, 1) =
                    // 0.5.
                    double p = Math.Min((e.MaxPoint.X - e.MinPoint.X) / def.Size.X, (e.MaxPoint.Y - e.MinPoint.Y) / def.Size.Y);
                    px = used++ == 0 ? p : Math.Min(px, p);
                    minX = Math.Min(minX, e.MinPoint.X); minY = Math.Min(minY, e.MinPoint.Y);
                    maxX = Math.Max(maxX, e.MaxPoint.X); maxY = Math.Max(maxY, e.MaxPoint.Y);
                }
                tr.Commit();
            }
            axisDiag = $"растров: {used}, повёрнутых (пропущено): {rotated}";
            if (used == 0 || px <= 0)
                return false;
            // The epsilon absorbs rounding: a span of 100 at px 0.5 that computes as
            // 200.0000000001 still gives 200 columns, not 201.
            width = (int)Math.Ceiling((maxX - minX) / px - 1e-6);
            height = (int)Math.Ceiling((maxY - minY) / px - 1e-6);
            // The origin is the top-left corner, so Y0 is maxY and the row step is negative.
            geo = new[] { minX, px, 0, maxY, 0, -px };
            _lastGrid = $"last grid: {width}x{height}  X0={minX:F3}  Y0={maxY:F3}  px={px:F6}  ({axisDiag})";
            return true;
        }

        /// <summary> Слои ModelSpace с геометрией (кроме растров) и число объектов на каждом. </summary>
        public IReadOnlyList<string> DiagLayers()
        {
            // Case-insensitive keys merge layer names that differ only by case, and the sorted map
            // returns the lines in name order.
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ModelSpace(tr, db))
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity en && !(en is RasterImage))
                        counts[en.Layer] = counts.TryGetValue(en.Layer, out int n) ? n + 1 : 1;
                tr.Commit();
            }
            return counts.Select(kv => $"{kv.Key}: {kv.Value}").ToList();
        }

        public string DiagLastGrid() => _lastGrid;

        private static BlockTableRecord ModelSpace(Transaction tr, Database db) =>
            (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
    }
}
