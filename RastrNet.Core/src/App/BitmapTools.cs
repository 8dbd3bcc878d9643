/*
 * Provides two raster operations on 32-bit ARGB images. ThresholdAlpha rewrites a PNG in place,
 * turning near-white pixels transparent and making every other pixel opaque. WarpImage produces a
 * new PNG by inverse mapping. Each output pixel centre in the target bounding box is projected
 * through GeodeticTransforms into web coordinates, normalised against webBBox, and sampled from
 * the input with SampleBilinear. Both methods copy locked pixel memory into a managed byte array,
 * work on that copy, and only then write results back or into a fresh bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace App
{
    /// <summary>Операции над растровыми изображениями.</summary>
    public static class BitmapTools
    {
        /// <summary>
        /// Переписывает PNG-файл на месте.
        /// Пиксели где R AND G AND B &gt;= threshold (близко к белому) → прозрачные (A=0);
        /// все остальные → непрозрачные (A=255).
        /// </summary>
        /// <param name="filePath">Путь к PNG-файлу (перезаписывается на месте).</param>
        /// <param name="threshold">Порог яркости для «почти белого» (по умолчанию 248).</param>
        public static void ThresholdAlpha(string filePath, byte threshold = 248)
        {
            // A missing file is ignored silently rather than raising an exception.
            if (!File.Exists(filePath)) return;

            // The result is saved to a sibling temp file because a Bitmap opened from a path keeps
            // that file locked until it is disposed; the original is replaced only after the using
            // blocks close.
            string tempPath = filePath + ".tmp.png";
            using (var source = new Bitmap(filePath))
            {
                Rectangle rect = new Rectangle(0, 0, source.Width, source.Height);
                // Converting to 32bppArgb guarantees four bytes per pixel in B,G,R,A memory order,
                // which the 4-byte loop below relies on.
                using (Bitmap bitmap = source.PixelFormat == PixelFormat.Format32bppArgb ? (Bitmap)source.Clone() : source.Clone(rect, PixelFormat.Format32bppArgb))
                {
                    BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    byte[] pixels = new byte[data.Stride * bitmap.Height];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    for (int i = 0; i < pixels.Length; i = i + 4)
                    {
                        byte blue = pixels[i];
                        byte green = pixels[i + 1];
                        byte red = pixels[i + 2];
                        // Any original alpha is discarded. With threshold 248,
                        // (B,G,R)=(255,249,250) gets A=0, but (255,247,250) gets A=255 because
                        // green is below 248.
                        pixels[i + 3] = (red >= threshold && green >= threshold && blue >= threshold) ? (byte)0 : (byte)255;
                    }
                    Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                    bitmap.UnlockBits(data);
                    bitmap.Save(tempPath, ImageFormat.Png);
                }
            }
            // The two-argument File.Move throws if the destination exists, so the original is
            // deleted first.
            File.Delete(filePath);
            File.Move(tempPath, filePath);
        }

        /// <summary>
        /// Преобразует изображение из координатного пространства web (нормализованные
        /// координаты [0..1] относительно webBBox) в координатное пространство target bbox.
        /// Для каждого пикселя target вычисляется обратное преобразование,
        /// затем используется билинейная выборка по 4 соседним пикселям.
        /// </summary>
        /// <param name="inputPath">Входной PNG.</param>
        /// <param name="outputPath">Выходной PNG (создаётся или перезаписывается).</param>
        /// <param name="webBBox">Bounding box в web-координатах (x0,y0,x1,y1).</param>
        /// <param name="targetBBox">Bounding box в target-координатах (x0,y0,x1,y1).</param>
        /// <param name="projection">Параметры проекции.</param>
        /// <param name="scaleFactor">Масштаб растеризации (от 1 до 4).</param>
        /// <param name="ellipsoidalMercator">Использовать эллипсоидальную проекцию Меркатора;
        /// по умолчанию false.</param>
        /// <param name="onProgress">Callback прогресса (processedRows, totalRows).</param>
        public static void WarpImage(
            string inputPath,
            string outputPath,
            ValueTuple<double, double, double, double> webBBox,
            ValueTuple<double, double, double, double> targetBBox,
            GeodeticTransforms.Projection projection,
            int scaleFactor = 1,
            bool ellipsoidalMercator = false,
            Action<int, int> onProgress = null
        )
        {
            // Clamps scaleFactor into 1..4, so 0 becomes 1 and 8 becomes 4.
            if (scaleFactor < 1) scaleFactor = 1;
            if (scaleFactor > 4) scaleFactor = 4;

            using (var input = new Bitmap(inputPath))
            {
                int w = input.Width;
                int h = input.Height;

                // The output is the input size multiplied by the scale, so 256x256 at scale 2
                // becomes 512x512.
                int outW = w * scaleFactor;
                int outH = h * scaleFactor;

                double webWidth = webBBox.Item3 - webBBox.Item1;
                double webHeight = webBBox.Item4 - webBBox.Item2;
                double targetWidth = targetBBox.Item3 - targetBBox.Item1;
                double targetHeight = targetBBox.Item4 - targetBBox.Item2;

                // Locking as 32bppArgb converts any source format. The bytes are copied and
                // unlocked immediately so the loop reads a managed buffer.
                BitmapData inputData = input.LockBits(
                    new Rectangle(0, 0, w, h),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb
                );
                int inputStride = inputData.Stride;
                byte[] inputBytes = new byte[inputStride * h];
                Marshal.Copy(inputData.Scan0, inputBytes, 0, inputBytes.Length);
                input.UnlockBits(inputData);

                // The output buffer is tightly packed at four bytes per pixel; the write-back
                // below handles a bitmap stride that differs.
                int destStride = outW * 4;
                byte[] out32 = new byte[destStride * outH];

                // Reports roughly every 5% of rows. For outH=100 the step is 5; below 20 rows it
                // is 1, so every row is reported.
                int progressStep = Math.Max(1, outH / 20);

                for (int outY = 0; outY < outH; outY++)
                {
                    if (onProgress != null && (outY == 0 || outY % progressStep == 0 || outY == outH - 1))
                    {
                        onProgress(outY + 1, outH);
                    }

                    // Uses row centres with Y inverted, so outY=0 is the top of the target box.
                    // For outH=4 and target y from 0 to 4, outY=0 gives targetY=3.5.
                    double targetY = targetBBox.Item2 + (outH - 1 - outY + 0.5) / outH * targetHeight;

                    for (int outX = 0; outX < outW; outX++)
                    {
                        double targetX = targetBBox.Item1 + (outX + 0.5) / outW * targetWidth;

                        double webX, webY;

                        if (!ellipsoidalMercator)
                        {
                            // The projected point is taken as a web-space coordinate, which is
                            // then located inside webBBox.
                            var inv = GeodeticTransforms.ProjectWithDatum(targetX, targetY, projection, 170.0);
                            webX = inv.Item1;
                            webY = inv.Item2;
                        }
                        else
                        {
                            var inv = GeodeticTransforms.ProjectToEllipsoidalMercator(targetX, targetY, projection, 170.0);
                            webX = inv.Item1;
                            webY = inv.Item2;
                        }

                        double normX = (webX - webBBox.Item1) / webWidth;
                        // normY is flipped so the top edge of webBBox maps to input row 0.
                        double normY = 1.0 - (webY - webBBox.Item2) / webHeight;

                        int destIdx = outY * destStride + outX * 4;

                        // Points more than 2% outside webBBox become fully transparent black.
                        // Points inside that margin fall through and are clamped to edge pixels by
                        // SampleBilinear.
                        if (normX < -0.02 || normX > 1.02 || normY < -0.02 || normY > 1.02)
                        {
                            out32[destIdx + 0] = out32[destIdx + 1] = out32[destIdx + 2] = out32[destIdx + 3] = 0;
                            continue;
                        }

                        // Scaling by w-1 maps normX 0 to the first pixel centre and 1 to the last.
                        double px = normX * (w - 1);
                        double py = normY * (h - 1);

                        SampleBilinear(
                            inputBytes, inputStride, w, h,
                            px, py,
                            out byte outR, out byte outG, out byte outB, out byte outA
                        );

                        // Byte positions are carried across unchanged, so channel order matches
                        // the input's B,G,R,A memory layout whatever the variable names say.
                        out32[destIdx + 0] = outR;
                        out32[destIdx + 1] = outG;
                        out32[destIdx + 2] = outB;
                        out32[destIdx + 3] = outA;
                    }
                }

                // Ensures a final (outH, outH) call; it can repeat the report already made for the
                // last row.
                if (onProgress != null) onProgress(outH, outH);

                using (var outBmp = new Bitmap(outW, outH, PixelFormat.Format32bppArgb))
                {
                    BitmapData outData = outBmp.LockBits(
                        new Rectangle(0, 0, outW, outH),
                        ImageLockMode.WriteOnly,
                        PixelFormat.Format32bppArgb
                    );

                    int outStride = outData.Stride;
                    // When GDI+ pads rows, the copy is done row by row so each packed row lands at
                    // its padded offset.
                    if (outStride == destStride)
                    {
                        Marshal.Copy(out32, 0, outData.Scan0, out32.Length);
                    }
                    else
                    {
                        for (int row = 0; row < outH; row++)
                        {
                            Marshal.Copy(out32, row * destStride, IntPtr.Add(outData.Scan0, row * outStride), destStride);
                        }
                    }

                    outBmp.UnlockBits(outData);

                    // A bare file name has an empty directory part, so no directory is created for
                    // it.
                    string outDir = System.IO.Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outDir))
                        System.IO.Directory.CreateDirectory(outDir);

                    outBmp.Save(outputPath, ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Билинейная выборка 4-канального пикселя по координатам source pixel.
        /// Цветовые каналы взвешиваются по альфе, альфа интерполируется линейно.
        /// Выход ограничен [0, 255].
        /// </summary>
        private static void SampleBilinear(
            byte[] src, int srcStride, int srcW, int srcH,
            double px, double py,
            out byte r, out byte g, out byte b, out byte a
        )
        {
            // Clamping keeps every sample inside the image, which lets WarpImage's 2% margin reuse
            // edge pixels.
            if (px < 0) px = 0;
            if (py < 0) py = 0;
            if (px > srcW - 1) px = srcW - 1;
            if (py > srcH - 1) py = srcH - 1;

            int x0 = (int)Math.Floor(px);
            int y0 = (int)Math.Floor(py);
            // At the right or bottom edge the neighbour collapses onto the same pixel; fx or fy is
            // then 0, so the weights stay valid.
            int x1 = x0 + 1 < srcW ? x0 + 1 : srcW - 1;
            int y1 = y0 + 1 < srcH ? y0 + 1 : srcH - 1;

            // For px=2.25 this gives x0=2, x1=3, fx=0.25, so column 2 gets weight 0.75 and column
            // 3 gets 0.25.
            double fx = px - x0;
            double fy = py - y0;
            double ifx = 1.0 - fx;
            double ify = 1.0 - fy;

            int i00 = y0 * srcStride + x0 * 4;
            int i10 = y0 * srcStride + x1 * 4;
            int i01 = y1 * srcStride + x0 * 4;
            int i11 = y1 * srcStride + x1 * 4;

            double aa00 = src[i00 + 3] / 255.0;
            double aa10 = src[i10 + 3] / 255.0;
            double aa01 = src[i01 + 3] / 255.0;
            double aa11 = src[i11 + 3] / 255.0;

            // The four bilinear weights always sum to 1.
            double wA = ifx * ify;
            double wB = fx * ify;
            double wC = ifx * fy;
            double wD = fx * fy;

            // totalAlpha is the weighted alpha on a 0..1 scale and serves as the colour divisor.
            // resultAlpha is the same blend on the 0..255 byte scale and becomes the output alpha.
            double totalAlpha = wA * aa00 + wB * aa10 + wC * aa01 + wD * aa11;
            double resultAlpha = wA * src[i00 + 3] + wB * src[i10 + 3] + wC * src[i01 + 3] + wD * src[i11 + 3];

            // When all contributing neighbours are transparent there is no colour to average, so
            // colour becomes 0 and division by zero is avoided.
            if (totalAlpha < 0.000001)
            {
                r = g = b = 0;
                a = (byte)Math.Round(Math.Min(255.0, Math.Max(0.0, resultAlpha)));
                return;
            }

            // Colours are weighted by alpha so transparent neighbours do not bleed into the
            // result. With one opaque neighbour of value 200 and one transparent neighbour each
            // weighted 0.5, the result is 0.5*1*200/0.5=200, and alpha is 127.5, which rounds to
            // 128.
            double outR = (wA * aa00 * src[i00]     + wB * aa10 * src[i10]     + wC * aa01 * src[i01]     + wD * aa11 * src[i11])     / totalAlpha;
            double outG = (wA * aa00 * src[i00 + 1] + wB * aa10 * src[i10 + 1] + wC * aa01 * src[i01 + 1] + wD * aa11 * src[i11 + 1]) / totalAlpha;
            double outB = (wA * aa00 * src[i00 + 2] + wB * aa10 * src[i10 + 2] + wC * aa01 * src[i01 + 2] + wD * aa11 * src[i11 + 2]) / totalAlpha;

            // Math.Round uses round-half-to-even; the clamp keeps floating error from overflowing
            // the byte cast.
            r = (byte)Math.Round(Math.Min(255.0, Math.Max(0.0, outR)));
            g = (byte)Math.Round(Math.Min(255.0, Math.Max(0.0, outG)));
            b = (byte)Math.Round(Math.Min(255.0, Math.Max(0.0, outB)));
            a = (byte)Math.Round(Math.Min(255.0, Math.Max(0.0, resultAlpha)));
        }
    }
}
