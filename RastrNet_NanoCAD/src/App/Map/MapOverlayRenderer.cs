/*
 * Draws vector shapes and text onto a bitmap in world coordinates, adds a halo ring around opaque
 * pixels, and saves the result as PNG. DrawShape and DrawText share one mapping: bounds[0] is the
 * left world X and bounds[3] the top world Y, pixelWidth and pixelHeight are world units per
 * pixel, and Y is flipped so larger world Y sits higher in the image. Colors travel as 0xRRGGBB
 * integers and are split into channels in each method. Messages go through the shared static
 * Logger.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace App.Map
{
    public static partial class MapOverlayRenderer
    {
        /// <summary>
        /// Static, so one logging sink is shared by every caller of this class.
        /// </summary>
        private static Action<string> logger;

        public static Action<string> Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        /// <summary>
        /// A null Logger is skipped, and exceptions thrown by the sink are swallowed so logging
        /// cannot interrupt rendering.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Logger?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Paints a ring of the given color and alpha around every pixel whose alpha is at or above
        /// alphaThreshold, and returns how many pixels were painted. The radius is rounded and
        /// raised to at least 1, so 0.4 still gives a 1-pixel ring and 2.6 gives 3.
        /// </summary>
        private static int ApplyHalo(Bitmap bitmap, float radius, int color, int alpha, int alphaThreshold)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            int radiusPx = Math.Max(1, (int)Math.Round(radius));
            // Returns before the bitmap is locked, so zero or negative alpha leaves the image
            // untouched.
            if (alpha <= 0)
            {
                return 0;
            }
            // Format32bppArgb stores 4 bytes per pixel in B, G, R, A order. Rows are stride bytes
            // apart, which can exceed width * 4, so pixel offsets use stride while the mask arrays
            // use width.
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int stride = bitmapData.Stride;
            byte[] pixels = new byte[stride * height];
            System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
            // A threshold of 0 marks every pixel opaque, and one above 255 marks none; either way
            // nothing is painted.
            bool[] opaque = new bool[width * height];
            for (int i = 0; i < height; i++)
            {
                int rowOffset = i * stride;
                for (int j = 0; j < width; j++)
                {
                    if (pixels[rowOffset + j * 4 + 3] >= alphaThreshold)
                    {
                        opaque[i * width + j] = true;
                    }
                }
            }
            // The dilation is separable: a horizontal pass over opaque, then a vertical pass over
            // that result, gives a square window 2r+1 wide. At radius 3, a lone opaque pixel
            // dilates to 7×7, so 48 pixels are painted if all of them lie inside the bitmap.
            bool[] horizontal = new bool[width * height];
            bool[] dilated = new bool[width * height];
            for (int k = 0; k < height; k++)
            {
                int rowStart = k * width;
                for (int l = 0; l < width; l++)
                {
                    bool found = false;
                    int from = Math.Max(0, l - radiusPx);
                    int to = Math.Min(width - 1, l + radiusPx);
                    for (int m = from; m <= to; m++)
                    {
                        if (opaque[rowStart + m])
                        {
                            found = true;
                            break;
                        }
                    }
                    horizontal[rowStart + l] = found;
                }
            }
            for (int n = 0; n < width; n++)
            {
                for (int row = 0; row < height; row++)
                {
                    bool found2 = false;
                    int from2 = Math.Max(0, row - radiusPx);
                    int to2 = Math.Min(height - 1, row + radiusPx);
                    for (int r = from2; r <= to2; r++)
                    {
                        if (horizontal[r * width + n])
                        {
                            found2 = true;
                            break;
                        }
                    }
                    dilated[row * width + n] = found2;
                }
            }
            // The top byte of color is ignored, and alpha is clamped to 0..255.
            byte blue = (byte)(color & 0xFF);
            byte green = (byte)((color >> 8) & 0xFF);
            byte red = (byte)((color >> 16) & 0xFF);
            byte alphaByte = (byte)ClampByte(alpha);
            int painted = 0;
            for (int y = 0; y < height; y++)
            {
                int rowOffset2 = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    // Only pixels that the dilation reaches and that are below the threshold
                    // change, which leaves a ring with the opaque content intact.
                    if (dilated[index] && !opaque[index])
                    {
                        int offset = rowOffset2 + x * 4;
                        pixels[offset] = blue;
                        pixels[offset + 1] = green;
                        pixels[offset + 2] = red;
                        pixels[offset + 3] = alphaByte;
                        painted++;
                    }
                }
            }
            // Without this copy back before unlocking, the edits would stay in the managed array
            // only.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmapData.Scan0, pixels.Length);
            bitmap.UnlockBits(bitmapData);
            return painted;
        }

        /// <summary>
        /// With darkenWhite set, a color whose three channels are all 240 or more is replaced by a
        /// fixed color. For example, 0xF5F5F5 is replaced but 0xF5F5EF is not.
        /// </summary>
        private static int AdjustNearWhite(int color, bool darkenWhite)
        {
            if (!darkenWhite)
            {
                return color;
            }
            int red = (color >> 16) & 0xFF;
            int green = (color >> 8) & 0xFF;
            int blue = color & 0xFF;
            if (red >= 240 && green >= 240 && blue >= 240)
            {
                return 1315860;
            }
            return color;
        }

        /// <summary>
        /// Coordinates is read as flat x, y pairs; an odd trailing value is ignored and fewer than
        /// four values draws nothing. Y is flipped against bounds[3]: bounds[0] = 100, bounds[3] =
        /// 600, 0.5 per pixel maps (110, 590) to (20, 20).
        /// </summary>
        private static void DrawShape(Graphics graphics, RasterOptions item, double[] bounds, double pixelWidth, double pixelHeight, bool fill, int color)
        {
            if (item.Coordinates == null || item.Coordinates.Length < 4)
            {
                return;
            }
            int count = item.Coordinates.Length / 2;
            PointF[] points = new PointF[count];
            for (int i = 0; i < count; i++)
            {
                points[i] = new PointF((float)((item.Coordinates[i * 2] - bounds[0]) / pixelWidth), (float)((bounds[3] - item.Coordinates[i * 2 + 1]) / pixelHeight));
            }
            Color drawColor = Color.FromArgb(item.Opacity, (color >> 16) & 0xFF, (color >> 8) & 0xFF, color & 0xFF);
            // Filling needs three points; a fill request with only two points falls through to the
            // outline path.
            if (fill && points.Length >= 3)
            {
                using (SolidBrush brush = new SolidBrush(drawColor))
                {
                    graphics.FillPolygon(brush, points);
                }
                return;
            }
            // Width is floored at 0.6 pixel, so zero or tiny widths still draw.
            using (Pen pen = new Pen(drawColor, Math.Max(0.6f, item.LineWidth)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Coefficients becomes a custom dash pattern once it has two or more values. Any
                // exception while it is applied is swallowed, and the line is still drawn.
                if (item.Coefficients != null && item.Coefficients.Length >= 2)
                {
                    try
                    {
                        pen.DashPattern = item.Coefficients;
                        pen.DashStyle = DashStyle.Custom;
                    }
                    catch
                    {
                    }
                }
                // Closed outline only when IsClosed with at least three points; otherwise an open
                // polyline.
                if (item.IsClosed && points.Length >= 3)
                {
                    graphics.DrawPolygon(pen, points);
                }
                else
                {
                    graphics.DrawLines(pen, points);
                }
            }
        }

        /// <summary>
        /// Draws Text anchored at OriginX, OriginY with the same mapping as DrawShape; Rotation is in
        /// radians.
        /// </summary>
        private static void DrawText(Graphics graphics, RasterOptions item, double[] bounds, double pixelWidth, double pixelHeight, int color)
        {
            if (string.IsNullOrEmpty(item.Text))
            {
                return;
            }
            float x = (float)((item.OriginX - bounds[0]) / pixelWidth);
            float y = (float)((bounds[3] - item.OriginY) / pixelHeight);
            float heightPx = (float)(item.TextHeight / pixelHeight);
            if (heightPx < 1f)
            {
                heightPx = 1f;
            }
            // Pixel height over 0.75 gives the em size: TextHeight 3 at 0.5 units per pixel gives
            // 6 pixels and an em size of 8.
            float emSize = heightPx / 0.75f;
            Font font = null;
            try
            {
                string name = "Arial";
                // Description is read as a font file path. Its base name becomes the family unless
                // the path ends in .shx (in any case), which keeps Arial, so "times.ttf" asks for
                // "times". If the constructor throws, the generic sans-serif family is used.
                if (!string.IsNullOrEmpty(item.Description))
                {
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(item.Description);
                    if (!string.IsNullOrEmpty(fileNameWithoutExtension) && !item.Description.ToLowerInvariant().EndsWith(".shx"))
                    {
                        name = fileNameWithoutExtension;
                    }
                }
                font = new Font(name, emSize, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            catch
            {
            }
            if (font == null)
            {
                font = new Font(FontFamily.GenericSansSerif, emSize, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            // Drawing at -ascent in the rotated frame places the baseline, not the top of the
            // text, on the anchor.
            float ascent = emSize * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
            Color drawColor = Color.FromArgb(item.Opacity, (color >> 16) & 0xFF, (color >> 8) & 0xFF, color & 0xFF);
            // Saving and restoring the state confines the translate and rotate to this string. The
            // angle is negated because image Y grows downward.
            GraphicsState gstate = graphics.Save();
            graphics.TranslateTransform(x, y);
            graphics.RotateTransform(-(float)(item.Rotation * 180.0 / Math.PI));
            using (SolidBrush brush = new SolidBrush(drawColor))
            {
                using (StringFormat stringFormat = StringFormat.GenericTypographic)
                {
                    stringFormat.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
                    graphics.DrawString(item.Text, font, brush, new PointF(0f, 0f - ascent), stringFormat);
                }
            }
            graphics.Restore(gstate);
            font.Dispose();
        }

        /// <summary>
        /// Encodes to path + ".tmp.png" first, so an encode failure leaves any existing file at
        /// path as it was. A temp file that cannot be deleted is left behind without error.
        /// </summary>
        private static void SavePng(System.Drawing.Bitmap bitmap, string path)
        {
            string directoryName = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            string tempPath = path + ".tmp.png";
            bitmap.Save(tempPath, ImageFormat.Png);
            File.Copy(tempPath, path, overwrite: true);
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For example, -5 gives 0 and 300 gives 255.
        /// </summary>
        private static int ClampByte(int value)
        {
            if (value >= 0)
            {
                if (value <= 255)
                {
                    return value;
                }
                return 255;
            }
            return 0;
        }

        private static Color ToColor(int color)
        {
            return Color.FromArgb((color >> 16) & 0xFF, (color >> 8) & 0xFF, color & 0xFF);
        }
    }
}
