using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using GlyphRendering;

namespace App
{
    /// <summary>
    /// Pixel-level text-on-raster burner. Takes lines of text and paints each
    /// character's glyph mask at a given start location into a 32-bit pixel
    /// buffer, and draws simple point / segment / polyline / circle shapes.
    ///
    /// Character shapes come from an <see cref="IBlockParser"/>, for example
    /// the GDI-backed <see cref="GlyphRasterizer"/>.
    /// </summary>
    public static class TextBurner
    {
        /// <summary>Diagnostic sink.</summary>
        public static Action<string>? Logger { get; set; }

        private static void StampGlyph(
            HashSet<int> cells,
            int width, int height, byte[] mask,
            int maskWidth, int maskHeight,
            double centerX, double centerY, double scale,
            double angle)
        {
            // Unit rasters (built-in bitmaps) come through at cell size 0 — clamp
            // to 1 cell per pixel so they render at their native size instead of
            // vanishing.
            if (scale <= 0) scale = 1.0;
            // A space comes with its cell size but an empty mask: nothing to stamp.
            if (mask.Length == 0) return;
            // Unrotate pixel offsets back through the glyph rotation so the mask
            // lands on the raster's real, unrotated glyph.
            double cos = System.Math.Cos(angle);
            double sin = System.Math.Sin(angle);
            // Half-extents of the glyph box after rotation, so the scan window covers every pixel
            // the rotated mask can reach. For a 20x30 mask at scale 1, angle 0 gives halfX 10 and
            // halfY 15, and a quarter turn gives 15 and 10.
            double halfX = maskWidth * scale / 2d * System.Math.Abs(cos) + maskHeight * scale / 2d * System.Math.Abs(sin);
            double halfY = maskWidth * scale / 2d * System.Math.Abs(sin) + maskHeight * scale / 2d * System.Math.Abs(cos);

            int minCol = (int)System.Math.Floor(centerX - halfX);
            int maxCol = (int)System.Math.Ceiling(centerX + halfX);
            int minRow = (int)System.Math.Floor(centerY - halfY);
            int maxRow = (int)System.Math.Ceiling(centerY + halfY);
            if (minCol < 0) minCol = 0;
            if (minRow < 0) minRow = 0;
            if (maxCol > width - 1) maxCol = width - 1;
            if (maxRow > height - 1) maxRow = height - 1;

            double inverseScale = 1.0 / scale;
            for (int row = minRow; row <= maxRow; row++)
            for (int col = minCol; col <= maxCol; col++)
            {
                double dx = (col + 0.5) - centerX;
                double dy = (row + 0.5) - centerY;
                // Rotates the pixel offset by the inverse of the glyph angle. This takes a raster
                // pixel back into unrotated mask space, so every covered pixel samples the mask
                // and no holes appear. The angle is in radians, as Math.Cos expects.
                double u = dx * cos + dy * sin;
                double v = -dx * sin + dy * cos;
                // Nearest-neighbour sample: dividing by scale gives mask units, and -0.5 turns a
                // pixel-centre offset into an index. With maskWidth 20 and scale 1, u = -9.5 maps
                // to index 0, the leftmost mask column.
                int maskX = (int)System.Math.Round((u * inverseScale) + (maskWidth / 2.0) - 0.5);
                int maskY = (int)System.Math.Round((v * inverseScale) + (maskHeight / 2.0) - 0.5);
                if (maskX < 0 || maskX >= maskWidth || maskY < 0 || maskY >= maskHeight) continue;
                if (mask[maskY * maskWidth + maskX] == 0) continue;
                if (col < 0 || col >= width || row < 0 || row >= height) continue;
                cells.Add(row * width + col);
            }
        }

        /// <summary>
        /// Halo ring around the mask cells, keeping only cells the outside of the raster can reach.
        /// Counters enclosed by glyph strokes stay unpainted. Cells are indices row * width + col.
        /// </summary>
        private static HashSet<int> BuildExteriorHalo(HashSet<int> mask, int width, int height, List<Offset> offsets)
        {
            HashSet<int> halo = new HashSet<int>();
            foreach (int cell in mask)
            {
                int col = cell % width;
                int row = cell / width;
                foreach (Offset off in offsets)
                {
                    int nx = col + off.DeltaX;
                    int ny = row + off.DeltaY;
                    if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                    int idx = ny * width + nx;
                    if (!mask.Contains(idx)) halo.Add(idx);
                }
            }

            // Flood-fill the exterior, starting from every border cell that
            // isn't already in the mask. Halo cells the fill never reaches are
            // enclosed by the mask (e.g. the inside of an 'O') and are dropped,
            // so only the outer halo is kept.
            bool[] seen = new bool[width * height];
            // The fill visits every non-mask cell reachable from the border, and seen spans the
            // whole raster. Each call therefore costs width * height in time and memory whatever
            // the label size.
            Stack<int> stack = new Stack<int>();
            for (int col = 0; col < width; col++)
            {
                Visit(seen, stack, mask, col, 0, width, height);
                Visit(seen, stack, mask, col, height - 1, width, height);
            }
            for (int row = 0; row < height; row++)
            {
                Visit(seen, stack, mask, 0, row, width, height);
                Visit(seen, stack, mask, width - 1, row, width, height);
            }
            while (stack.Count > 0)
            {
                int cur = stack.Pop();
                int cx = cur % width;
                int cy = cur / width;
                // The fill moves in four directions only. Mask cells that touch only at a corner
                // still block it, so a diagonal-only gap counts as closed.
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + (k == 0 ? -1 : (k == 1 ? 1 : 0));
                    int ny = cy + (k == 2 ? -1 : (k == 3 ? 1 : 0));
                    if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                    int nidx = ny * width + nx;
                    if (seen[nidx]) continue;
                    // Only glyph cells stop the fill; halo cells are walked through like empty
                    // space.
                    if (mask.Contains(nidx)) continue;
                    seen[nidx] = true;
                    stack.Push(nidx);
                }
            }

            // Halo cells the border fill never marked are inside a closed glyph shape and are
            // dropped.
            HashSet<int> filled = new HashSet<int>();
            foreach (int c in halo)
            {
                if (seen[c]) filled.Add(c);
            }
            return filled;
        }

        private static void Visit(bool[] seen, Stack<int> stack, HashSet<int> mask, int col, int row, int width, int height)
        {
            int idx = row * width + col;
            // Border visits repeat when width or height is 1; the seen check keeps each cell from
            // being pushed twice.
            if (idx < 0 || idx >= seen.Length) return;
            if (seen[idx] || mask.Contains(idx)) return;
            seen[idx] = true;
            stack.Push(idx);
        }

        /// <summary>
        /// Render an ASCII debug view of one mask window (# = burned,
        /// + = halo, o = existing raster content, . = empty). Used when
        /// RASTRNET_DUMP_BURN=1 to see whether the de-rotated glyph landed
        /// on the mask or a blank area.
        /// </summary>
        /// <param name="pixels">Raster pixel byte array</param>
        /// <param name="width">Raster width in pixels</param>
        /// <param name="height">Raster height in pixels</param>
        /// <param name="col0">Left bound of the window</param>
        /// <param name="row0">Top bound of the window</param>
        /// <param name="col1">Right bound of the window (inclusive)</param>
        /// <param name="row1">Bottom bound of the window (inclusive)</param>
        /// <param name="burned">Mask indices that the glyph lights</param>
        /// <param name="filled">Mask indices that the halo expanded into</param>
        /// <param name="layout">Channel layout of the raster</param>
        public static string RenderMaskToText(
            byte[] pixels, int width, int height,
            int col0, int row0, int col1, int row1,
            HashSet<int> burned, HashSet<int> filled,
            ToggleState layout = ToggleState.Disabled)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Clamp window to raster bounds.
            col0 = System.Math.Max(0, col0);
            row0 = System.Math.Max(0, row0);
            col1 = System.Math.Min(width - 1, col1);
            row1 = System.Math.Min(height - 1, row1);
            for (int row = row0; row <= row1; row++)
            {
                for (int col = col0; col <= col1; col++)
                {
                    int cell = row * width + col;
                    char ch = '.';
                    // Glyph marks take precedence over halo, and halo over existing content.
                    if (burned.Contains(cell)) ch = '#';
                    else if (filled.Contains(cell)) ch = '+';
                    else
                    {
                        // Mark existing raster content so we can see where the
                        // glyph slipped.
                        int pix = cell * 4;
                        // Alpha is byte 3 in both channel layouts.
                        byte a = pixels[pix + 3];
                        if (a != 0) ch = 'o';
                    }
                    sb.Append(ch);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Burn a set of text runs onto an existing raster. Each run's start
        /// position is given in pixel coordinates. Characters are rasterized via
        /// <paramref name="rasterizer"/>; each run gets a halo around its glyphs.
        /// </summary>
        /// <param name="pixels">Raster pixel byte array</param>
        /// <param name="width">Raster width in pixels</param>
        /// <param name="height">Raster height in pixels</param>
        /// <param name="runs">Lines of text with their start positions</param>
        /// <param name="rasterizer">Per-character glyph source</param>
        public static void BurnTextRuns(
            byte[] pixels, int width, int height, IEnumerable<WarpSettings> runs,
            IBlockParser rasterizer, byte textR, byte textG, byte textB,
            byte haloR, byte haloG, byte haloB,
            int haloRadius = 1, ToggleState layout = ToggleState.Disabled, int spacing = 1, bool exteriorHaloOnly = true)
        {
            BurnTextCore(pixels, width, height, runs, rasterizer, textR, textG, textB, haloR, haloG, haloB,
                haloRadius, layout, spacing, false, 0d, 0d, 0d, 0d, exteriorHaloOnly);
        }

        /// <summary>
        /// Burn a set of text runs whose start positions are given in the
        /// coordinate rectangle (<paramref name="minX"/>, <paramref name="minY"/>) –
        /// (<paramref name="maxX"/>, <paramref name="maxY"/>) spanning the whole raster.
        /// </summary>
        public static void BurnTextRunsInRect(
            byte[] pixels, int width, int height,
            double minX, double minY, double maxX, double maxY,
            IEnumerable<WarpSettings> runs, IBlockParser rasterizer,
            byte textR, byte textG, byte textB,
            byte haloR, byte haloG, byte haloB,
            int haloRadius = 1, ToggleState layout = ToggleState.Disabled, int spacing = 1, bool exteriorHaloOnly = true)
        {
            BurnTextCore(pixels, width, height, runs, rasterizer, textR, textG, textB, haloR, haloG, haloB,
                haloRadius, layout, spacing, true, minX, minY, maxX, maxY, exteriorHaloOnly);
        }

        private static void BurnTextCore(
            byte[] pixels, int width, int height, IEnumerable<WarpSettings> runs,
            IBlockParser rasterizer, byte textR, byte textG, byte textB,
            byte haloR, byte haloG, byte haloB,
            int haloRadius, ToggleState layout, int spacing,
            bool mapToRect, double minX, double minY, double maxX, double maxY,
            bool exteriorHaloOnly)
        {
            // Bad input is ignored silently; the buffer must hold 4 bytes per pixel.
            if (pixels is null || width <= 0 || height <= 0) return;
            if (pixels.Length < width * height * 4) return;
            if (runs is null || rasterizer is null) return;

            double spanX = maxX - minX;
            double spanY = maxY - minY;
            if (mapToRect)
            {
                // A zero-width or zero-height rect would divide by zero in the mapping below.
                if (System.Math.Abs(spanX) < 1e-9 || System.Math.Abs(spanY) < 1e-9) return;
            }

            List<Offset> offsets = BuildDiskOffsets(haloRadius);
            // Read once per call, not per run.
            bool dumpEnabled = System.Environment.GetEnvironmentVariable("RASTRNET_DUMP_BURN") == "1";

            foreach (WarpSettings run in runs)
            {
                if (string.IsNullOrEmpty(run.Label)) continue;
                List<string> lines = SplitLines(run.Label);
                // A positive run LineHeight is the line height in pixels; otherwise the rasterizer's
                // cell height is used unscaled.
                double lineHeightPx = run.LineHeight > 0 ? run.LineHeight : rasterizer.CellHeight();
                // Glyph scale relative to the cell height: LineHeight 24 with a 48 px cell gives 0.5.
                double scale = lineHeightPx / rasterizer.CellHeight();
                // A positive LineStep overrides the line step; otherwise it is the rounded line
                // height plus 2, so LineHeight 24 steps 26 px per line.
                int lineAdvance = run.LineStep > 0 ? run.LineStep : (int)System.Math.Round(lineHeightPx) + 2;
                // OwnTextColor swaps in the run's own text colour; OwnHaloColor below swaps in the run's own
                // halo colour.
                byte fgR = run.OwnTextColor ? run.TextR : textR;
                byte fgG = run.OwnTextColor ? run.TextG : textG;
                byte fgB = run.OwnTextColor ? run.TextB : textB;
                byte bgR = run.OwnHaloColor ? run.HaloR : haloR;
                byte bgG = run.OwnHaloColor ? run.HaloG : haloG;
                byte bgB = run.OwnHaloColor ? run.HaloB : haloB;
                // One cell set per run, shared by all its lines, so the halo is built once per run
                // and never covers that run's own glyphs.
                HashSet<int> burned = new HashSet<int>();
                for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                {
                    string line = lines[lineIndex];
                    // Line width is estimated from the fixed cell width, not from the per-glyph
                    // masks that advance the pen below. For 3 chars, cell 30, scale 0.5 and
                    // spacing 1: 3 * (15 + 0.5) - 0.5 = 46 px.
                    double lineWidth = line.Length * ((rasterizer.CellWidth() * scale) + (spacing * scale)) - (spacing * scale);
                    double startX, startY;
                    if (mapToRect)
                    {
                        // Maps the rect onto the full raster with Y flipped, since maxY is the top
                        // row. With minY 0, maxY 100 and height 200, Top 75 lands at row 50.
                        startX = (run.Left - minX) / spanX * width;
                        startY = (maxY - run.Top) / spanY * height;
                    }
                    else
                    {
                        startX = run.Left;
                        startY = run.Top;
                    }
                    // ViewKind.Default starts the line at the anchor. ViewKind.Fallback centres the line
                    // on the anchor. Any other value puts the line's right end at the anchor.
                    double alignedX = run.Align == ViewKind.Default ? startX
                              : (run.Align == ViewKind.Fallback ? startX - lineWidth / 2.0 : startX - lineWidth);
                    double lineY = startY + lineIndex * lineAdvance;
                    double penX = alignedX;
                    for (int k = 0; k < line.Length; k++)
                    {
                        char ch = line[k];
                        byte[] mask;
                        int maskWidth, maskHeight;
                        // A character the rasterizer cannot decode is skipped without advancing
                        // the pen.
                        if (rasterizer.TryDecode(ch, out mask, out maskWidth, out maskHeight))
                        {
                            // StampGlyph takes a centre, so the glyph's top-left sits at the pen.
                            // Each glyph rotates about its own centre while the pen still advances
                            // horizontally.
                            double centerX = penX + (maskWidth * scale) / 2.0;
                            double centerY = lineY + (maskHeight * scale) / 2.0;
                            StampGlyph(burned, width, height, mask, maskWidth, maskHeight, centerX, centerY, scale, run.Angle);
                            penX += (maskWidth * scale) + spacing * scale;
                        }
                    }
                }

                // Runs with no visible pixels paint no halo.
                if (burned.Count == 0) continue;

                HashSet<int> halo = exteriorHaloOnly
                    ? BuildExteriorHalo(burned, width, height, offsets)
                    : BuildHalo(burned, width, height, offsets);

                if (dumpEnabled)
                {
                    // Diagnostics failures are swallowed so the dump never stops the burn.
                    try
                    {
                        int minCol = MinColumn(burned, width);
                        int minRow = MinRow(burned, width);
                        int maxCol = MaxColumn(burned, width);
                        int maxRow = MaxRow(burned, width);
                        Logger?.Invoke("[BurnDump]\n" + RenderMaskToText(pixels, width, height, minCol, minRow, maxCol, maxRow, burned, halo, layout));
                    }
                    catch { }
                }

                // Halo is painted before text so glyph pixels win where they meet. A later run's
                // halo can still cover an earlier run's text.
                foreach (int cell in halo)
                {
                    SetPixel(pixels, width, cell, bgR, bgG, bgB, layout);
                }
                foreach (int cell in burned)
                {
                    SetPixel(pixels, width, cell, fgR, fgG, fgB, layout);
                }
            }
        }

        /// <summary>
        /// Unlike the exterior variant, this also keeps halo cells inside enclosed counters.
        /// </summary>
        private static HashSet<int> BuildHalo(HashSet<int> mask, int width, int height, List<Offset> offsets)
        {
            HashSet<int> halo = new HashSet<int>();
            foreach (int cell in mask)
            {
                int col = cell % width;
                int row = cell / width;
                foreach (Offset off in offsets)
                {
                    int nx = col + off.DeltaX;
                    int ny = row + off.DeltaY;
                    if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                    int idx = ny * width + nx;
                    if (!mask.Contains(idx)) halo.Add(idx);
                }
            }
            return halo;
        }

        private static int MinColumn(HashSet<int> cells, int width)
        {
            int min = int.MaxValue;
            foreach (int cell in cells)
            {
                int col = cell % width;
                if (col < min) min = col;
            }
            // An empty set yields 0 rather than the sentinel; callers only pass non-empty sets
            // here.
            return min == int.MaxValue ? 0 : min;
        }

        private static int MinRow(HashSet<int> cells, int width)
        {
            int min = int.MaxValue;
            foreach (int cell in cells)
            {
                int row = cell / width;
                if (row < min) min = row;
            }
            return min == int.MaxValue ? 0 : min;
        }

        private static int MaxColumn(HashSet<int> cells, int width)
        {
            int max = -1;
            foreach (int cell in cells)
            {
                int col = cell % width;
                if (col > max) max = col;
            }
            return max >= 0 ? max : 0;
        }

        private static int MaxRow(HashSet<int> cells, int width)
        {
            int max = -1;
            foreach (int cell in cells)
            {
                int row = cell / width;
                if (row > max) max = row;
            }
            return max >= 0 ? max : 0;
        }

        private static void SetPixel(byte[] pixels, int width, int index, byte r, byte g, byte b, ToggleState layout)
        {
            int offset = index * 4;
            // Layout 0 writes blue, green, red; any other value writes red, green, blue.
            if (layout == ToggleState.Disabled)
            {
                pixels[offset] = b;        // blue channel first
                pixels[offset + 1] = g;    // green
                pixels[offset + 2] = r;    // red
            }
            else
            {
                pixels[offset] = r;        // red first
                pixels[offset + 1] = g;    // green
                pixels[offset + 2] = b;    // blue
            }
            // Burned pixels are always fully opaque, even over transparent areas.
            pixels[offset + 3] = 255;      // opaque
        }

        private static List<string> SplitLines(string text)
        {
            // Splits on '\n' only and trims a trailing '\r', so CRLF text works. "a\n" yields "a"
            // plus an empty last line that still takes a line step.
            List<string> lines = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lines.Add(text.Substring(start, i - start).TrimEnd('\r'));
                    start = i + 1;
                }
            }
            lines.Add(text.Substring(start).TrimEnd('\r'));
            return lines;
        }

        private struct Offset
        {
            public int DeltaX;
            public int DeltaY;
        }

        /// <summary>
        /// Integer disc offsets, including (0,0), which callers drop through the mask check. Radius
        /// 0 or less gives no offsets and so no halo; radius 1 gives 5 and radius 2 gives 13.
        /// </summary>
        private static List<Offset> BuildDiskOffsets(int radius)
        {
            List<Offset> offsets = new List<Offset>();
            if (radius <= 0) return offsets;
            int radiusSquared = radius * radius;
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (dx * dx + dy * dy > radiusSquared) continue;
                offsets.Add(new Offset { DeltaX = dx, DeltaY = dy });
            }
            return offsets;
        }

        /// <summary>
        /// Simple ASCII preview of glyph masks.
        /// </summary>
        /// <param name="rasterizer">Glyph source</param>
        /// <param name="text">Characters to preview</param>
        public static string PreviewGlyphs(IBlockParser rasterizer, string text = "0123456789:.-,/ ")
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each output row prints one scanline of every character side by side; a space fills
            // its cell width plus the gap.
            int cellWidth = rasterizer.CellWidth();
            int cellHeight = rasterizer.CellHeight();
            int gap = 1; // spacing
            for (int row = 0; row < cellHeight; row++)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (ch == ' ')
                    {
                        sb.Append(new string(' ', cellWidth + gap));
                        continue;
                    }
                    byte[] mask;
                    int maskWidth, maskHeight;
                    rasterizer.TryDecode(ch, out mask, out maskWidth, out maskHeight);
                    for (int x = 0; x < maskWidth; x++)
                    {
                        sb.Append(mask[row * maskWidth + x] != 0 ? '#' : ' ');
                    }
                    sb.Append(' ');
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draw a batch of shape records (points, segments, polylines and
        /// circles) whose coordinates are already in pixels onto a raster.
        /// </summary>
        public static void BurnShapes(
            byte[] pixels, int width, int height,
            IEnumerable<WarpMesh>? shapes,
            ToggleState layout = ToggleState.Disabled)
        {
            if (pixels is null || width <= 0 || height <= 0) return;
            if (pixels.Length < width * height * 4) return;
            if (shapes is null) return;
            foreach (WarpMesh record in shapes)
            {
                if (record is null) continue;
                // Stroke width to disc radius, with widths below 1 treated as 1. Widths 1 and 2
                // give radius 1, 3 gives 2 and 5 gives 3. A radius-1 disc is a 5-pixel plus, so
                // the thinnest stroke is about 3 px.
                int pen = ((record.StrokeWidth < 1 ? 1 : record.StrokeWidth) + 1) / 2;

                // Shape kinds not listed here are ignored.
                switch (record.Kind)
                {
                    case SortOrder.None: // point
                        FillDot(pixels, width, height,
                            (int)System.Math.Round(record.OriginX),
                            (int)System.Math.Round(record.OriginY),
                            pen,
                            record.ShadeR, record.ShadeG, record.ShadeB, layout);
                        break;
                    case SortOrder.Basic: // segment — Bresenham
                        DrawLine(pixels, width, height,
                            record.OriginX, record.OriginY, record.EndX, record.EndY,
                            pen,
                            record.ShadeR, record.ShadeG, record.ShadeB, layout);
                        break;
                    case SortOrder.Advanced: // polyline
                        // A polyline needs at least two points; joints are drawn twice, which is
                        // harmless.
                        if (record.ControlPoints is null || record.ControlPoints.Count < 2) break;
                        for (int i = 1; i < record.ControlPoints.Count; i++)
                        {
                            DrawLine(pixels, width, height,
                                record.ControlPoints[i - 1].Item1, record.ControlPoints[i - 1].Item2,
                                record.ControlPoints[i].Item1, record.ControlPoints[i].Item2,
                                pen,
                                record.ShadeR, record.ShadeG, record.ShadeB, layout);
                        }
                        break;
                    case SortOrder.Standard: // circle — midpoint, radius in pixels
                        DrawCircle(pixels, width, height,
                            record.OriginX, record.OriginY, record.Radius,
                            pen,
                            record.ShadeR, record.ShadeG, record.ShadeB, layout);
                        break;
                }
            }
        }

        /// <summary>
        /// Draw a batch of shape records given in geo coordinates. The
        /// six-element <paramref name="transform"/> maps pixel columns/rows to
        /// east/north (origin at [0]/[3], pixel sizes at [1]/[5]); each record is
        /// converted to pixel coordinates before drawing.
        /// </summary>
        public static void BurnTransformedShapes(
            byte[] pixels, int width, int height,
            double[] transform,
            IEnumerable<WarpMesh>? shapes,
            ToggleState layout = ToggleState.Disabled)
        {
            // Without a usable mapping nothing is drawn, including the shapes.
            if (transform == null || transform.Length < 6) return;
            double pixelWidth = transform[1];
            // North-up rasters store a negative row size at [5], so it is negated. Terms [2] and
            // [4] are never read.
            double pixelHeight = -transform[5];
            if (pixelWidth <= 0 || pixelHeight <= 0) return;

            List<WarpMesh> projected = new List<WarpMesh>();
            foreach (WarpMesh record in shapes ?? new List<WarpMesh>())
            {
                if (record is null) continue;
                // New records are built, so the caller's shapes keep their geo coordinates.
                // Radius is copied unscaled and stays a pixel radius.
                WarpMesh copy = new WarpMesh
                {
                    Kind = record.Kind,
                    ShadeR = record.ShadeR,
                    ShadeG = record.ShadeG,
                    ShadeB = record.ShadeB,
                    StrokeWidth = record.StrokeWidth,
                    Radius = record.Radius,
                };
                // Column = (east - originX) / pixelWidth. With origin 500000 and 10 m pixels, east
                // 500250 gives column 25.
                copy.OriginX = (record.OriginX - transform[0]) / pixelWidth;
                copy.OriginY = (transform[3] - record.OriginY) / pixelHeight;
                copy.EndX = (record.EndX - transform[0]) / pixelWidth;
                copy.EndY = (transform[3] - record.EndY) / pixelHeight;
                if (record.ControlPoints != null)
                {
                    copy.ControlPoints = new List<(double, double)>();
                    foreach ((double x, double y) in record.ControlPoints)
                        copy.ControlPoints.Add(((x - transform[0]) / pixelWidth, (transform[3] - y) / pixelHeight));
                }
                projected.Add(copy);
            }
            BurnShapes(pixels, width, height, projected, layout);
        }

        /// <summary>
        /// Draw a segment as a set of pixel steps. Points off the canvas are
        /// clipped inside <see cref="FillDot"/>.
        /// </summary>
        private static void DrawLine(
            byte[] pixels, int width, int height,
            double fromX, double fromY, double toX, double toY,
            int pen, byte r, byte g, byte b, ToggleState layout)
        {
            // Bresenham using whole-pixel coordinates: rounds the end points
            // to nearest pixels and walks every pixel between them.
            int x0 = (int)System.Math.Round(fromX);
            int y0 = (int)System.Math.Round(fromY);
            int x1 = (int)System.Math.Round(toX);
            int y1 = (int)System.Math.Round(toY);
            // Integer Bresenham that handles all octants: dy is kept negative and err tracks both
            // axes.
            int dx = System.Math.Abs(x1 - x0), sx2 = x0 < x1 ? 1 : -1;
            int dy = -System.Math.Abs(y1 - y0), sy2 = y0 < y1 ? 1 : -1;
            int err = dx + dy, e2;
            while (true)
            {
                FillDot(pixels, width, height, x0, y0, pen, r, g, b, layout);
                // Both end points are drawn; a zero-length segment draws one dot.
                if (x0 == x1 && y0 == y1) break;
                e2 = 2 * err;
                if (e2 > dy) { err += dy; x0 += sx2; }
                if (e2 < dx) { err += dx; y0 += sy2; }
            }
        }

        /// <summary>
        /// Draw a circle with the midpoint algorithm. Radius is in pixels;
        /// a radius below one draws a single dot.
        /// </summary>
        private static void DrawCircle(
            byte[] pixels, int width, int height,
            double centerX, double centerY, double radius, int pen,
            byte r, byte g, byte b, ToggleState layout)
        {
            int rad = (int)System.Math.Round(radius);
            // Radii that round below 1 collapse to a single dot.
            if (rad < 1)
            {
                FillDot(pixels, width, height,
                    (int)System.Math.Round(centerX),
                    (int)System.Math.Round(centerY),
                    pen, r, g, b, layout);
                return;
            }
            // Midpoint circle over one octant (x >= y), mirrored eight ways by PlotCirclePoints.
            int x = rad, y = 0, dec = 1 - rad;
            int x0 = (int)System.Math.Round(centerX), y0 = (int)System.Math.Round(centerY);
            while (x >= y)
            {
                // At y == 0 or x == y some mirrored points coincide; repainting the same colour is
                // harmless.
                PlotCirclePoints(pixels, width, height, x0, y0, x, y, pen, r, g, b, layout);
                y++;
                if (dec < 0) dec += 2 * y + 1;
                else { x--; dec += 2 * (y - x) + 1; }
            }
        }

        /// <summary>8-way circle plot used by the midpoint circle above.</summary>
        private static void PlotCirclePoints(
            byte[] pixels, int width, int height,
            int centerX, int centerY,
            int x, int y,
            int pen, byte r, byte g, byte b, ToggleState layout)
        {
            FillDot(pixels, width, height, centerX + x, centerY + y, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX - x, centerY + y, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX + x, centerY - y, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX - x, centerY - y, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX + y, centerY + x, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX - y, centerY + x, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX + y, centerY - x, pen, r, g, b, layout);
            FillDot(pixels, width, height, centerX - y, centerY - x, pen, r, g, b, layout);
        }

        /// <summary>
        /// Paint a filled disc of radius ~ <paramref name="pen"/> pixels centred
        /// at (col, row). Used to widen lines and circles from the underlying
        /// 1-px primitives.
        /// </summary>
        private static void FillDot(
            byte[] pixels, int width, int height,
            int col, int row, int pen, byte r,
            byte g, byte b, ToggleState layout)
        {
            // Pen values below 1 are raised to 1, so every call paints at least a 5-pixel plus.
            if (pen < 1) pen = 1;
            int r2 = pen * pen;
            for (int dy = -pen; dy <= pen; dy++)
            for (int dx = -pen; dx <= pen; dx++)
            {
                // Keeps the disc round and clips each pixel against the raster separately.
                if (dx * dx + dy * dy > r2) continue;
                int nx = col + dx;
                int ny = row + dy;
                if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                SetPixel(pixels, width, ny * width + nx, r, g, b, layout);
            }
        }

        /// <summary>
        /// Decode PNG bytes, burn text runs and shape records given in geo
        /// coordinates into the pixels, and encode the result back to PNG.
        /// </summary>
        /// <param name="pngIn">PNG bytes</param>
        /// <param name="bounds">Geo mapping (col/row → east/north), six elements</param>
        /// <param name="runs">Text runs in geo coordinates</param>
        /// <param name="shapes">Shape records in geo coordinates</param>
        /// <param name="haloRadius">Halo radius in pixels</param>
        /// <param name="spacing">Extra spacing between characters</param>
        /// <param name="exteriorHaloOnly">Drop halo cells enclosed by the glyphs</param>
        /// <returns>PNG bytes with the text and shapes burned in, or the original bytes on failure</returns>
        public static byte[] BurnOntoPng(
            byte[] pngIn,
            double[] bounds,
            IEnumerable<WarpSettings>? runs,
            IEnumerable<WarpMesh>? shapes,
            byte textR, byte textG, byte textB,
            byte haloR, byte haloG, byte haloB,
            int haloRadius = 1, int spacing = 1,
            bool exteriorHaloOnly = true)
        {
            // Anything shorter than the 8-byte PNG signature is returned as the same array.
            if (pngIn is null || pngIn.Length < 8) return pngIn;

            try
            {
                using var ms = new MemoryStream(pngIn);
                using var bmp = new Bitmap(ms);
                int w = bmp.Width;
                int h = bmp.Height;

                // Redrawing into a fixed 32bpp ARGB canvas gives one byte layout whatever the
                // source format was. The transparent clear keeps uncovered areas transparent.
                using var canvas = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.Transparent);
                    // An explicit width and height stop GDI+ from rescaling the image by its
                    // stored DPI.
                    g.DrawImage(bmp, 0, 0, w, h);
                }

                BitmapData pixels = canvas.LockBits(new Rectangle(0, 0, w, h),
                    ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                int stride = pixels.Stride;
                // The burners index cells as (row * width + col) * 4, so they rely on stride being
                // w * 4. 32 bpp rows need no padding.
                byte[] rgba = new byte[stride * h];
                Marshal.Copy(pixels.Scan0, rgba, 0, rgba.Length);

                if (runs is not null && bounds is not null && bounds.Length >= 6)
                {
                    // Same north-up mapping as for shapes: geo start positions become pixel
                    // positions, and the pixel-based burner is used.
                    double dh = bounds[1];
                    double dv = -bounds[5];
                    if (dh > 0 && dv > 0)
                    {
                        List<WarpSettings> projected = new List<WarpSettings>();
                        foreach (WarpSettings run in runs)
                        {
                            if (run is null || string.IsNullOrEmpty(run.Label)) continue;
                            projected.Add(new WarpSettings
                            {
                                Label = run.Label,
                                Left = (run.Left - bounds[0]) / dh,
                                Top = (bounds[3] - run.Top) / dv,
                                Align = run.Align,
                                LineStep = run.LineStep,
                                LineHeight = run.LineHeight,
                                Angle = run.Angle,
                                TextR = run.TextR,
                                TextG = run.TextG,
                                TextB = run.TextB,
                                HaloR = run.HaloR,
                                HaloG = run.HaloG,
                                HaloB = run.HaloB,
                                OwnTextColor = run.OwnTextColor,
                                OwnHaloColor = run.OwnHaloColor,
                            });
                        }
                        if (projected.Count > 0)
                        {
                            // A new rasterizer per call, so its glyph cache starts empty each
                            // time.
                            using (var rasterizer = new GlyphRasterizer())
                                BurnTextRuns(rgba, w, h, projected, rasterizer,
                                    textR, textG, textB, haloR, haloG, haloB,
                                    haloRadius, ToggleState.Disabled, spacing, exteriorHaloOnly);
                        }
                    }
                }

                // Shapes are drawn after text and cover it where they overlap.
                if (shapes is not null)
                {
                    BurnTransformedShapes(rgba, w, h, bounds, shapes, ToggleState.Disabled);
                }

                // Re-encode the pixel buffer back to PNG.
                Marshal.Copy(rgba, 0, pixels.Scan0, rgba.Length);
                // Unlock only after the copy back; Save reads the bitmap's memory, not rgba.
                canvas.UnlockBits(pixels);

                using var output = new MemoryStream();
                canvas.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
            catch (Exception ex)
            {
                // A failing logger must not escape; the caller gets the input bytes back.
                try { Logger?.Invoke("TextBurn.BurnOntoPng FAIL: " + ex.Message); } catch { }
                return pngIn;
            }
        }
    }
}
