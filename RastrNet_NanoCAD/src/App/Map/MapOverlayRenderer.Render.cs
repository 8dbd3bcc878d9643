/*
 * Turns a world-space window into a pixel grid and paints it into a georeferenced PNG. GridFor
 * picks the pixel size, optional anchoring and pixel counts, and returns a six-value geotransform
 * that the later steps use. RenderPng fills the background and paints drawing rasters: base ones
 * directly, overlay ones on their own layer. It then paints the vector on a separate layer and
 * saves the PNG. In form mode it then burns texts into the saved file, and in every case it writes
 * a .pgw world file beside it. DrawVector takes CAD colours and widths in screen mode and
 * per-layer styles in form mode, while BurnTexts turns text items into runs for TextBurner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using RastrNet.Ui;

namespace App.Map
{
    public static partial class MapOverlayRenderer
    {
        /// <summary>
        /// Dash patterns indexed by a layer's LineType. Index 0 (null) is solid, and any LineType
        /// outside 1..4 also draws solid.
        /// </summary>
        private static readonly float[][] Dashes = { null, new[] { 4f, 2f }, new[] { 1f, 2f }, new[] { 4f, 2f, 1f, 2f }, new[] { 4f, 2f, 1f, 2f, 1f, 2f } };

        /// <summary>
        /// Сетка окна: геотрансформ [X0, px, 0, Y0, 0, -px] от левого верхнего угла (x0, y1); число пикселей
        /// округляется вверх, так что сетка накрывает окно. Длинная сторона больше maxSide px — пиксель укрупняется.
        /// С <paramref name="anchor"/> (сетка растров чертежа) угол сдвигается наружу на её линии.
        /// </summary>
        public static double[] GridFor(double x0, double y0, double x1, double y1, double px, int maxSide, out int w, out int h, double[] anchor = null)
        {
            // The longer side caps the pixel count. For example, a 100×50 window at px=0.5 needs
            // 200 px; with maxSide 150, px becomes 100/150≈0.667 and the grid is 150×75.
            double side = Math.Max(x1 - x0, y1 - y0);
            if (side / px > maxSide) px = side / maxSide;
            // Anchoring moves the left edge down and the top edge up onto the anchor's lines, so
            // the grid only grows. The 1e-9 keeps an edge that already lies on a line from moving
            // a whole pixel. For example, anchor X 0.3, x0 1.0 and px 0.5 give floor(1.4)=1, so x0
            // becomes 0.8.
            if (anchor != null)
            {
                x0 = anchor[0] + Math.Floor((x0 - anchor[0]) / px + 1e-9) * px;
                y1 = anchor[3] - Math.Floor((anchor[3] - y1) / px + 1e-9) * px;
            }
            // Counts round up so the last pixel covers the window's far edge. The -1e-9 stops an
            // exact multiple from rounding one pixel too far, and a zero-size window still gets 1
            // pixel.
            w = Math.Max(1, (int)Math.Ceiling((x1 - x0) / px - 1e-9));
            h = Math.Max(1, (int)Math.Ceiling((y1 - y0) / px - 1e-9));
            // Geotransform order is X origin, pixel width, rotation, Y origin, rotation, negative
            // pixel height. The Y origin is the top edge.
            return new[] { x0, px, 0, y1, 0, -px };
        }

        /// <summary>
        /// Рисует растры окна (rasters = null — без них), примитивы и тексты на сетке geo (w×h) в PNG path, пишет .pgw.
        /// Режим «как на экране» — цвета/толщины/текст из CAD; режим «форма» — стили слоёв, текст прожигается TextBurner.
        /// </summary>
        public static void RenderPng(string path, double[] geo, int w, int h, IList<RasterOptions> items, IList<RasterEntry> rasters, RasterizeSettings s, Action<int, string> progress)
        {
            double px = geo[1];
            // bounds holds minX, minY, maxX, maxY of the grid, which can exceed the picked window
            // after anchoring or rounding up.
            double[] bounds = { geo[0], geo[3] - h * px, geo[0] + w * px, geo[3] };
            // darken is set only for an opaque background that AdjustNearWhite would change; every
            // drawn colour then passes through AdjustNearWhite with this flag.
            bool darken = !s.Transparent && AdjustNearWhite(s.BgColor, true) != s.BgColor;
            // Items on layers switched off in the settings are dropped; a layer missing from
            // s.Layers counts as on.
            var shown = items.Where(it => s.Layers.FirstOrDefault(x => x.Name == it.LayerName)?.On ?? true).ToList();
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // Transparent mode clears to the background colour at BgAlpha instead of fully
                    // opaque.
                    g.Clear(s.Transparent ? Color.FromArgb(ClampByte(s.BgAlpha), ToColor(s.BgColor)) : ToColor(s.BgColor));
                    if (rasters != null)
                    {
                        progress(20, "Растры окна");
                        // Base rasters are painted straight onto the canvas, beneath everything
                        // else; only entries with Include set are used.
                        DrawRasters(g, rasters.Where(r => r.Include && r.Base), bounds, px);
                        // Overlay rasters get their own layer, so the halo outlines only them
                        // before they are composited over the base.
                        using (var over = Layer(w, h, lg => DrawRasters(lg, rasters.Where(r => r.Include && r.Overlay), bounds, px)))
                        {
                            if (s.EdgeRasterEnabled) ApplyHalo(over, s.EdgeRasterW, s.EdgeRasterColor, s.EdgeRasterAlpha, s.EdgeInkAlphaMin);
                            g.DrawImage(over, 0, 0, w, h);
                        }
                    }
                    progress(50, "Вектор");
                    // The vector also gets its own layer for its halo and is composited last, so
                    // it sits above all rasters.
                    using (var vec = Layer(w, h, vg => DrawVector(vg, shown, bounds, px, s, darken)))
                    {
                        if (s.EdgeVectorEnabled) ApplyHalo(vec, s.EdgeVectorW, s.EdgeVectorColor, s.EdgeVectorAlpha, s.EdgeInkAlphaMin);
                        g.DrawImage(vec, 0, 0, w, h);
                    }
                }
                // The PNG must be on disk before BurnTexts, which reads it back, burns texts into
                // it and overwrites it.
                SavePng(bmp, path);
            }
            // Texts are burned only in form mode; in screen mode DrawVector has already drawn
            // them.
            if (!s.CaptureScreenPrimitives && s.TextEnabled)
            {
                progress(80, "Прожиг текста");
                BurnTexts(path, geo, shown, s, darken);
            }
            // World file lines: pixel width, two zero rotation terms, negative pixel height, then
            // the centre of the top-left pixel, half a pixel in from the grid corner. For example,
            // X0=0, Y0=50 and px=0.5 give 0.25 and 49.75. The round-trip format and invariant
            // culture keep full precision and dot decimals.
            string world = string.Join("\r\n", new[] { px, 0, 0, -px, geo[0] + px / 2, geo[3] - px / 2 }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            File.WriteAllText(Path.ChangeExtension(path, ".pgw"), world + "\r\n");
            Log($"[Rstz] {Path.GetFileName(path)} {w}x{h} px={px:R} items={shown.Count}");
        }

        /// <summary>
        /// Creates an ARGB layer the size of the grid with antialiasing and lets draw fill it; the
        /// caller owns and disposes the bitmap.
        /// </summary>
        private static Bitmap Layer(int w, int h, Action<Graphics> draw)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                draw(g);
            }
            return b;
        }

        private static void DrawRasters(Graphics g, IEnumerable<RasterEntry> rasters, double[] bounds, double px)
        {
            foreach (RasterEntry r in rasters)
            {
                try
                {
                    // Maps each raster's world extent to pixel space with left=(MinX-minX)/px and
                    // top=(maxY-MaxY)/px. For example, MinX=10 and MaxY=40 in a grid with left 0,
                    // top 50 and px 0.5 land at (20,20). An unreadable file is logged and skipped,
                    // so it does not abort the render.
                    using (var src = new Bitmap(r.Path))
                        g.DrawImage(src, new RectangleF((float)((r.MinX - bounds[0]) / px), (float)((bounds[3] - r.MaxY) / px), (float)((r.MaxX - r.MinX) / px), (float)((r.MaxY - r.MinY) / px)));
                }
                catch (Exception ex) { Log("[Rstz] skip " + r + ": " + ex.Message); }
            }
        }

        private static void DrawVector(Graphics g, List<RasterOptions> items, double[] bounds, double px, RasterizeSettings s, bool darken)
        {
            bool screen = s.CaptureScreenPrimitives;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            foreach (RasterOptions it in items)
            {
                // Text items are drawn here only in screen mode; in form mode they are skipped and
                // left to BurnTexts.
                if (it.Kind == PickKind.Tertiary)
                {
                    if (screen) DrawText(g, it, bounds, px, px, AdjustNearWhite(it.Color, darken));
                    continue;
                }
                // st stays null in screen mode or for a layer without a style, and the item's own
                // CAD values are used then.
                LayerStyle st = screen ? null : s.Layers.FirstOrDefault(x => x.Name == it.LayerName);
                // A copy carries the chosen width and dash pattern, so the captured item is not
                // modified. Width is millimetres times PxPerMm: LineWidth 2 gives 0.5 mm, which is
                // 2 px at 4 px/mm.
                var d = new RasterOptions
                {
                    Coordinates = it.Coordinates, IsClosed = it.IsClosed, Opacity = it.Opacity,
                    LineWidth = (float)((st == null ? it.LineWidth / 4.0 : st.WidthMm) * s.PxPerMm),
                    Coefficients = st == null ? it.Coefficients : st.LineType > 0 && st.LineType < Dashes.Length ? Dashes[st.LineType] : null
                };
                // Colour comes from the layer style when one applies, otherwise from the item, and
                // is adjusted for near-white either way.
                DrawShape(g, d, bounds, px, px, it.Kind == PickKind.Secondary, AdjustNearWhite(st == null ? it.Color : st.Color, darken));
            }
        }

        /// <summary>Режим «форма»: тексты прожигаются в PNG своим шрифтом с ореолом; высота — по CAD (TextHeight), угол — Rotation.</summary>
        private static void BurnTexts(string path, double[] geo, List<RasterOptions> items, RasterizeSettings s, bool darken)
        {
            double px = geo[1];
            // Each text item becomes a run. Its top is raised by TextHeight/0.75 world units and
            // its line height is TextHeight/0.75 in pixels, so height 3 at px 0.5 gives 8 px.
            // Rotation is negated when TextRotate is on and zero otherwise.
            var runs = items.Where(t => t.Kind == PickKind.Tertiary).Select(t =>
            {
                // The colour is unpacked as 0xRRGGBB: bits 16–23 are red, 8–15 green and 0–7 blue.
                int c = AdjustNearWhite(t.Color, darken);
                return new WarpSettings
                {
                    Label = t.Text, Left = t.OriginX, Top = t.OriginY + t.TextHeight / 0.75, LineHeight = t.TextHeight / px / 0.75,
                    Angle = s.TextRotate ? -t.Rotation : 0, OwnTextColor = s.TextColor,
                    TextR = (byte)(c >> 16), TextG = (byte)(c >> 8), TextB = (byte)c
                };
            }).ToList();
            // The foreground colour is adjusted for near-white like the vector, while the halo
            // colour is used exactly as set.
            int fg = AdjustNearWhite(s.TextFgColor, darken), halo = s.TextHaloColor;
            // The saved PNG is replaced by TextBurner's output, so the .pgw written afterwards
            // matches the final file.
            File.WriteAllBytes(path, TextBurner.BurnOntoPng(File.ReadAllBytes(path), geo, runs, null,
                (byte)(fg >> 16), (byte)(fg >> 8), (byte)fg, (byte)(halo >> 16), (byte)(halo >> 8), (byte)halo,
                s.TextHaloRadiusPx, 1, s.TextHaloOutside));
        }
    }
}
