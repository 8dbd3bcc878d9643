/*
 * Stacks several encoded images of the same area into one PNG. Each frame is drawn stretched to
 * the largest width and height, so smaller frames are scaled up to match.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace App
{
    /// <summary>Наложение кадров одного охвата (первый — снизу) в один PNG по размеру наибольшего кадра.</summary>
    public static class PngMerger
    {
        public static void MergeImages(IList<byte[]> frames, string outPath)
        {
            // All frames are decoded first; an empty list makes Max throw before anything is
            // drawn.
            var images = frames.Select(f => Image.FromStream(new MemoryStream(f))).ToList();
            try
            {
                using (var canvas = new Bitmap(images.Max(i => i.Width), images.Max(i => i.Height), PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(canvas))
                    {
                        g.Clear(Color.Transparent);
                        // Nearest-neighbour sampling with a half-pixel offset keeps the pixels of
                        // scaled-up frames sharp and aligned instead of blurred.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        foreach (var img in images) g.DrawImage(img, 0, 0, canvas.Width, canvas.Height);
                    }
                    canvas.Save(outPath, ImageFormat.Png);
                }
            }
            finally
            {
                // Decoded images are disposed even if drawing or saving fails.
                foreach (var img in images) img.Dispose();
            }
        }
    }
}
