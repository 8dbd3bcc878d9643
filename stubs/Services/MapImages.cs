// Stand-in for the map servers' images: a WMS GetMap PNG drawn from BBOX, WIDTH, HEIGHT, LAYERS and STYLES,
// and a 256×256 XYZ tile PNG drawn from z/x/y and the layer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Services
{
    static class MapImages
    {
        public static int Wms(HttpListenerContext ctx, Dictionary<string, string> q, string service)
        {
            string layers = Program.Get(q, "LAYERS");
            // BBOX is always read as minX,minY,maxX,maxY, and CRS/SRS, VERSION and FORMAT are
            // ignored. So the latitude-first axis order that WMS 1.3.0 uses for EPSG:4326 is never
            // applied, and the answer is always PNG.
            double[] bbox = Array.ConvertAll(Program.Get(q, "BBOX").Split(','), v => double.Parse(v, CultureInfo.InvariantCulture));
            // A missing or non-numeric WIDTH, HEIGHT or BBOX value throws here and ends as a
            // plain-text 500, where a WMS server answers with a service exception.
            int w = int.Parse(Program.Get(q, "WIDTH")), h = int.Parse(Program.Get(q, "HEIGHT"));

            string layer = service + " " + layers + " " + Program.Get(q, "STYLES");
            Color color = LayerColor(layer);
            bool transparent = string.Equals(Program.Get(q, "TRANSPARENT"), "true", StringComparison.OrdinalIgnoreCase);
            double minX = bbox[0], minY = bbox[1], maxX = bbox[2], maxY = bbox[3];
            double step = NiceStep(Math.Max(maxX - minX, maxY - minY));
            int parity = (int)(Hash(layer) % 2);
            float Px(double x) => (float)((x - minX) / (maxX - minX) * w);
            float Py(double y) => (float)((maxY - y) / (maxY - minY) * h);

            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            using (var fill = new SolidBrush(Color.FromArgb(110, color)))
            using (var pen = new Pen(color, 2f))
            using (var font = new Font(FontFamily.GenericSansSerif, 8f))
            using (var ink = new SolidBrush(Color.FromArgb(230, Color.Black)))
            {
                g.Clear(transparent ? Color.Transparent : Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Cells of the round-coordinate grid; every other cell (which ones depends on the layer) holds a "parcel".
                for (double cx = Math.Floor(minX / step) * step; cx < maxX; cx += step)
                    for (double cy = Math.Floor(minY / step) * step; cy < maxY; cy += step)
                    {
                        long i = (long)Math.Round(cx / step), j = (long)Math.Round(cy / step);
                        if (((i + j) % 2 + 2) % 2 != parity) continue;
                        double m = step * 0.15;
                        var parcel = new[]
                        {
                            new PointF(Px(cx + m), Py(cy + m)), new PointF(Px(cx + step - m), Py(cy + m)),
                            new PointF(Px(cx + step - m), Py(cy + step - 2 * m)), new PointF(Px(cx + step / 2), Py(cy + step - m)),
                            new PointF(Px(cx + m), Py(cy + step - 2 * m))
                        };
                        g.FillPolygon(fill, parcel);
                        g.DrawPolygon(pen, parcel);
                        g.DrawString(string.Format(CultureInfo.InvariantCulture, "{1:0.###},{2:0.###}\n{0}", layers, cx, cy), font, ink,
                            new RectangleF(Px(cx + m) + 2, Py(cy + step - 2 * m) + 2, Px(cx + step - m) - Px(cx + m) - 4, Py(cy + m) - Py(cy + step - 2 * m) - 4));
                    }
                using (var gridPen = new Pen(Color.FromArgb(160, color), 1f))
                {
                    for (double x = Math.Ceiling(minX / step) * step; x <= maxX; x += step) g.DrawLine(gridPen, Px(x), 0, Px(x), h);
                    for (double y = Math.Ceiling(minY / step) * step; y <= maxY; y += step) g.DrawLine(gridPen, 0, Py(y), w, Py(y));
                }
                return Png(ctx, bmp);
            }
        }

        public static int Tile(HttpListenerContext ctx, Dictionary<string, string> q, string layer)
        {
            if (!int.TryParse(Program.Get(q, "z"), out int z) || !long.TryParse(Program.Get(q, "x"), out long x) || !long.TryParse(Program.Get(q, "y"), out long y))
                return Program.Send(ctx, 400, "text/plain", Encoding.UTF8.GetBytes("400 Bad Request: x, y and z are required integers"));
            if (z < 0 || z > 30 || x < 0 || y < 0 || x >= 1L << z || y >= 1L << z)
                return Program.Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes($"404 Not Found: no tile {z}/{x}/{y}"));

            Color color = LayerColor(layer);
            // Every tile is a 256×256 PNG, whatever extension the path has; real servers may
            // answer with JPEG, for example for imagery layers.
            using (var bmp = new Bitmap(256, 256, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(Color.FromArgb(255, color.R / 2, color.G / 2, color.B / 2), 2f))
            using (var font = new Font(FontFamily.GenericSansSerif, 10f))
            {
                int shade = (int)((x + y) % 2) * 40;
                g.Clear(Color.FromArgb(255, Math.Min(255, color.R + shade), Math.Min(255, color.G + shade), Math.Min(255, color.B + shade)));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawRectangle(pen, 1, 1, 253, 253);
                // A circle whose size follows the zoom and a diagonal whose direction follows x, so neighbours differ.
                int r = 16 + 96 * z / 30;
                g.DrawEllipse(pen, 128 - r, 128 - r, 2 * r, 2 * r);
                if (x % 2 == 0) g.DrawLine(pen, 0, 0, 255, 255); else g.DrawLine(pen, 255, 0, 0, 255);
                g.DrawString($"{layer}\n{z}/{x}/{y}", font, Brushes.Black, 8, 8);
                return Png(ctx, bmp);
            }
        }

        static int Png(HttpListenerContext ctx, Bitmap bmp)
        {
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return Program.Send(ctx, 200, "image/png", ms.ToArray());
            }
        }

        // 1, 2 or 5 × 10^k: the largest round step that still gives at least four grid lines across the span.
        static double NiceStep(double span)
        {
            double p = Math.Pow(10, Math.Floor(Math.Log10(span)));
            foreach (double f in new[] { 5.0, 2.0, 1.0, 0.5, 0.2 })
                if (span / (p * f) >= 4) return p * f;
            return p * 0.1;
        }

        static uint Hash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h;
        }

        static Color LayerColor(string layer)
        {
            double hue = Hash(layer) % 360 / 60.0;
            double f = hue - Math.Floor(hue);
            int v = 210, p = 60, qv = (int)(v - (v - p) * f), t = (int)(p + (v - p) * f);
            switch ((int)hue)
            {
                case 0: return Color.FromArgb(v, t, p);
                case 1: return Color.FromArgb(qv, v, p);
                case 2: return Color.FromArgb(p, v, t);
                case 3: return Color.FromArgb(p, qv, v);
                case 4: return Color.FromArgb(t, p, v);
                default: return Color.FromArgb(v, p, qv);
            }
        }
    }
}
