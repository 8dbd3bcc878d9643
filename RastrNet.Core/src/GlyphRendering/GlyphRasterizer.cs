using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GlyphRendering
{
    /// <summary>
    /// Renders each character once via System.Drawing.Graphics with an owned
    /// <see cref="Font"/> into a thresholded 0/1 mask, and caches the mask per
    /// character so repeated bakes of the same text don't re-rasterize.
    /// </summary>
    public sealed class GlyphRasterizer : App.IBlockParser, IDisposable
    {
        /// <summary>
        /// Fixed cell height returned by CellHeight, independent of the font size passed in.
        /// </summary>
        private const int FixedCellHeight = 48;

        /// <summary>Font used for all glyphs.</summary>
        private readonly Font font;
        /// <summary>Cell width in pixels (measured width of "M" in the constructor).</summary>
        private readonly int cellWidth;

        /// <summary>Cell width in pixels.</summary>
        public int CellWidth()
            => cellWidth;

        /// <summary>Fixed cell height in pixels.</summary>
        public int CellHeight()
            => FixedCellHeight;

        /// <summary>character → (mask, width, height), grow-only across the instance lifetime.</summary>
        private readonly Dictionary<char, (byte[] Mask, int Width, int Height)> glyphCache = new Dictionary<char, (byte[] Mask, int Width, int Height)>();

        /// <summary>Guards cache access.</summary>
        private readonly object cacheLock = new object();

        /// <summary>
        /// Creates a rasterizer bound to one font. The font is disposed in
        /// <see cref="Dispose"/>; if it cannot be created the default system
        /// font is used instead.
        /// </summary>
        /// <param name="fontFamily">Font family name (default "Arial")</param>
        /// <param name="fontSize">Font size in pixels (default 48f)</param>
        public GlyphRasterizer(string fontFamily = "Arial", float fontSize = 48f)
        {
            try
            {
                // GraphicsUnit.Pixel so the glyph rasterizes at exactly the width
                // the measured cell assumes.
                font = new Font(fontFamily, fontSize, GraphicsUnit.Pixel);
            }
            catch
            {
                font = SystemFonts.DefaultFont; // Last-resort fallback.
            }
            using (var bmp = new Bitmap(1, 1))
            using (var gfx = Graphics.FromImage(bmp))
            {
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                SizeF sizeF = gfx.MeasureString("M", font);
                // Cell width is at least 1 px; glyph masks themselves use their own measured
                // widths.
                cellWidth = Math.Max(1, (int)Math.Ceiling(sizeF.Width));
            }
        }

        /// <summary>
        /// Rasterizes one character via GDI+ into the cache; thread-safe.
        /// </summary>
        /// <param name="c">Character to rasterize</param>
        /// <param name="mask">Output mask bytes (0/1 per pixel)</param>
        /// <param name="w">Output mask width in pixels</param>
        /// <param name="h">Output mask height in pixels</param>
        /// <returns>True if rasterization succeeded, false on error</returns>
        public bool TryDecode(char c, out byte[] mask, out int w, out int h)
        {
            mask = Array.Empty<byte>();
            w = 0;
            h = 0;

            // Fast path: space has no ink; mask is empty but width/height are meaningful.
            if (c == ' ')
            {
                // Space has no ink and is not cached; callers get its cell size only.
                w = CellWidth();
                h = CellHeight();
                return true;
            }

            // Cache hit under the lock.
            lock (cacheLock)
            {
                if (glyphCache.TryGetValue(c, out var existing))
                {
                    mask = existing.Mask;
                    w = existing.Width;
                    h = existing.Height;
                    // Cached masks are shared arrays, so callers must not modify them.
                    return true;
                }
            }

            // Rasterizing happens outside the lock, so two threads may build the same character at
            // once.
            try
            {
                // Measure the natural glyph size, then add a 2 px pad on each side.
                const int padX = 2;
                const int padY = 2;

                int maskW;
                int maskH;

                using (var bmp = new Bitmap(1, 1))
                using (var gfx = Graphics.FromImage(bmp))
                {
                    gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    // GenericTypographic measures without GDI+'s extra padding, so the mask is the
                    // glyph box plus the 2 px pad.
                    SizeF size = gfx.MeasureString(
                        c.ToString(),
                        font,
                        int.MaxValue,
                        StringFormat.GenericTypographic);
                    maskW = Math.Max(1, (int)Math.Ceiling(size.Width)) + padX * 2;
                    maskH = Math.Max(1, (int)Math.Ceiling(size.Height)) + padY * 2;
                }

                using var glyphBmp = new Bitmap(maskW, maskH, PixelFormat.Format32bppArgb);
                using (var gfx = Graphics.FromImage(glyphBmp))
                {
                    gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    // Keep the transparent clear: the threshold below reads
                    // alpha, so an opaque background would turn every pixel
                    // into ink.
                    gfx.Clear(Color.Transparent);
                    using (var brush = new SolidBrush(Color.Black))
                    {
                        // Start the draw point at (padX, padY) so the glyph starts there.
                        gfx.DrawString(
                            c.ToString(),
                            font,
                            brush,
                            padX,
                            padY,
                            StringFormat.GenericTypographic);
                    }
                }

                var data = glyphBmp.LockBits(
                    new Rectangle(0, 0, maskW, maskH),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);
                int stride = data.Stride;
                byte[] rgba = new byte[stride * maskH];
                Marshal.Copy(data.Scan0, rgba, 0, rgba.Length);
                glyphBmp.UnlockBits(data);
                glyphBmp.Dispose();

                var binary = new byte[maskW * maskH];
                for (int y = 0; y < maskH; y++)
                {
                    for (int x = 0; x < maskW; x++)
                    {
                        byte a = rgba[y * stride + x * 4 + 3];
                        // Anti-aliased edge pixels count as ink only above half coverage.
                        binary[y * maskW + x] = a > 127 ? (byte)1 : (byte)0;
                    }
                }

                lock (cacheLock)
                {
                    // The indexer, not Add, so a concurrent duplicate build overwrites an equal
                    // mask instead of throwing.
                    glyphCache[c] = (binary, maskW, maskH);
                }

                mask = binary;
                w = maskW;
                h = maskH;
                return true;
            }
            catch
            {
                // Failures are not cached, so the character is tried again on the next call.
                return false;
            }
        }

        /// <summary>
        /// Disposes the font owned by this instance.
        /// </summary>
        public void Dispose()
        {
            try { font?.Dispose(); }
            catch { }
        }
    }
}
