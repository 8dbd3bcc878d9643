/*
 * Cleans up transparency in raster images by decoding them with GDI+, redrawing them onto a 32-bit
 * ARGB canvas, editing the raw B,G,R,A bytes and writing the result out as PNG. CleanAlphaEdges
 * works on a byte array. It first measures how much of the image is already fully transparent and
 * returns the input unchanged when that share is high enough; otherwise it clears dark pixels and,
 * optionally, bright ones. CleanAlphaFile runs it on a file, and CrispEdgesFile drops faint edge
 * pixels and hardens bright ones, saving through a temporary file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace GlyphRendering
{
    /// <summary>Очистка фона и краёв прозрачности растровых изображений.</summary>
    public static class ImageCleaner
    {
        /// <summary>
        /// Optional sink for diagnostic messages; every call uses a null-conditional invoke, so
        /// when it is unset the messages are dropped.
        /// </summary>
        public static Action<string> Logger { get; set; }

        /// <summary>
        /// The thresholds apply to the sum R+G+B, which ranges from 0 to 765. A sum of at most
        /// darkThreshold (default 24) counts as dark background, and a sum of at least
        /// brightThreshold (default 750) counts as bright background. honestAlphaFraction is the
        /// share of fully transparent pixels at which the source alpha is kept as is. The method
        /// returns new PNG bytes when it cleans, and the caller's own array otherwise.
        /// </summary>
        public static byte[] CleanAlphaEdges(byte[] data, int darkThreshold = 24, bool removeBright = true, int brightThreshold = 750, double honestAlphaFraction = 0.5)
        {
            if (data == null || data.Length < 8) return data;
            using (var input = new MemoryStream(data))
            using (var source = new Bitmap(input))
            {
                int width = source.Width;
                int height = source.Height;
                using (var target = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(target))
                    {
                        // SourceCopy writes the source alpha straight into the canvas instead of
                        // blending it over the cleared background, so the transparency count below
                        // reflects the source pixels.
                        graphics.Clear(Color.Transparent);
                        graphics.CompositingMode = CompositingMode.SourceCopy;
                        graphics.DrawImage(source, 0, 0, width, height);
                    }

                    // The copy keeps the padded stride, so pixel (col,row) starts at row*stride +
                    // col*4.
                    BitmapData bits = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    int stride = bits.Stride;
                    byte[] pixels = new byte[stride * height];
                    Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);

                    long transparent = 0;
                    long total = (long)width * height;
                    for (int row = 0; row < height; row++)
                    {
                        int offset = row * stride;
                        for (int col = 0; col < width; col++)
                        {
                            if (pixels[offset + col * 4 + 3] == 0) transparent++;
                        }
                    }
                    // For example, 600 transparent pixels out of 1000 gives 0.6, which is at least
                    // 0.5, so the image is left alone; 300 out of 1000 gives 0.3 and cleaning goes
                    // ahead. A zero-size image gives 0.
                    double fraction = total > 0 ? (double)transparent / total : 0d;
                    if (fraction >= honestAlphaFraction)
                    {
                        target.UnlockBits(bits);
                        Logger?.Invoke(string.Format("alpha honest frac={0:P1} -> skip clean (halo preserved)", fraction));
                        return data;
                    }
                    Logger?.Invoke(string.Format("alpha broken frac={0:P1} -> clean bg", fraction));

                    for (int row = 0; row < height; row++)
                    {
                        int offset = row * stride;
                        for (int col = 0; col < width; col++)
                        {
                            int i = offset + col * 4;
                            byte blue = pixels[i];
                            byte green = pixels[i + 1];
                            byte red = pixels[i + 2];
                            byte alpha = pixels[i + 3];
                            if (alpha == 0) continue;
                            int sum = red + green + blue;
                            // The first matching rule wins. With the defaults, (10,5,5,255) has
                            // sum 20 and is cleared; (252,252,252,230) has sum 756 and alpha above
                            // 200, so it is cleared when removeBright is set; (100,80,60,10) has
                            // alpha below 16 and is made fully opaque.
                            if (sum <= darkThreshold)
                                pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                            else if (removeBright && sum >= brightThreshold && alpha > 200)
                                pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                            else if (alpha < 16 && sum > darkThreshold)
                                pixels[i + 3] = 255;
                        }
                    }

                    // The edited bytes must be copied back before UnlockBits, or the changes are
                    // lost.
                    Marshal.Copy(pixels, 0, bits.Scan0, pixels.Length);
                    target.UnlockBits(bits);
                    using (var output = new MemoryStream())
                    {
                        target.Save(output, ImageFormat.Png);
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the file with the CleanAlphaEdges result, using its default values. Read,
        /// decode and write exceptions reach the caller.
        /// </summary>
        public static void CleanAlphaFile(string path)
        {
            byte[] cleaned = CleanAlphaEdges(File.ReadAllBytes(path), 24, true, 750, 0.5);
            File.WriteAllBytes(path, cleaned);
        }

        /// <summary>
        /// Always edits the image and does no transparency check. With the default solidify, bright
        /// and nearly opaque pixels become fully opaque. An empty path or a missing file returns
        /// quietly; read and save failures are logged, not thrown.
        /// </summary>
        public static void CrispEdgesFile(string path, byte alphaCutoff = 36, bool solidify = true)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Logger?.Invoke("CrispEdges read FAIL: " + ex.Message);
                return;
            }

            using (var input = new MemoryStream(data))
            using (var source = new Bitmap(input))
            {
                int width = source.Width;
                int height = source.Height;
                using (var target = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(target))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.DrawImage(source, 0, 0, width, height);
                    }

                    BitmapData bits = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    int stride = bits.Stride;
                    byte[] pixels = new byte[stride * height];
                    Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);

                    for (int row = 0; row < height; row++)
                    {
                        int offset = row * stride;
                        for (int col = 0; col < width; col++)
                        {
                            int i = offset + col * 4;
                            byte blue = pixels[i];
                            byte green = pixels[i + 1];
                            byte red = pixels[i + 2];
                            byte alpha = pixels[i + 3];
                            if (alpha == 0) continue;
                            // Faint pixels below alphaCutoff (default 36) are cleared before any
                            // colour test. For example, alpha 20 is cleared.
                            if (alpha < alphaCutoff)
                            {
                                pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                                continue;
                            }
                            int sum = red + green + blue;
                            // The dark limit here is fixed at 24. For example, (210,210,205,220)
                            // has alpha at least 200 and sum 625, so it becomes opaque;
                            // (5,5,5,180) has sum 15 and is cleared.
                            if (sum <= 24)
                                pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                            else if (solidify && alpha >= 200 && (sum >= 400 || (red > 200 && green > 200 && blue > 200)))
                                pixels[i + 3] = 255;
                        }
                    }

                    Marshal.Copy(pixels, 0, bits.Scan0, pixels.Length);
                    target.UnlockBits(bits);

                    // The original file is replaced only after a successful save to the sibling
                    // temporary file. The temporary file is deleted in every case, and errors from
                    // the delete are ignored.
                    string tempPath = path + ".crisp.tmp.png";
                    try
                    {
                        target.Save(tempPath, ImageFormat.Png);
                        File.Copy(tempPath, path, true);
                    }
                    catch (Exception ex)
                    {
                        Logger?.Invoke("CrispEdges save FAIL: " + ex.Message);
                    }
                    finally
                    {
                        try { File.Delete(tempPath); } catch { }
                    }
                }
            }
        }
    }
}
