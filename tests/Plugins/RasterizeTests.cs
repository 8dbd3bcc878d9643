/*
 * Checks the Rstr_Rstz command on both hosts and the render helpers behind it, which are reached
 * in the nanoCAD assembly through an extern alias. The command test draws a line, a closed
 * polyline and a text. It rasterizes one window twice through the styles dialog, whose controls
 * are found by field name and changed in scripted handlers, and then tries an empty window. It
 * reads back the PNGs and world files and uses Ink to measure where the geometry landed in pixels.
 * The other tests call the grid and PNG renderer directly with fixed numbers.
 */
extern alias nano;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static RastrNet.Tests.Plugins.RasterCad;
using N = nano::App.Map;

namespace RastrNet.Tests.Plugins
{
    /// <summary>P12 Rstr_Rstz on both hosts (behind the gate) and the render rules it rests on.</summary>
    public class RasterizeTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "rn_rstz_" + Guid.NewGuid().ToString("N"));
        public RasterizeTests() => Directory.CreateDirectory(dir);
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        static bool IsStyles(Form f) => f.GetType().Name == "FrmRasterizeStyles";

        /// <summary>Count and bounding box [col0, row0, col1, row1] of the dark opaque pixels in a region.</summary>
        static (int n, int[] box) Ink(Bitmap b, int c0 = 0, int r0 = 0, int c1 = int.MaxValue, int r1 = int.MaxValue)
        {
            // A pixel counts as ink when its alpha is at least 128 and its red is at most 100.
            // Bounds are inclusive and clipped to the bitmap, and an empty region returns n = 0
            // with the box left at {MaxValue, MaxValue, -1, -1}.
            int n = 0; var box = new[] { int.MaxValue, int.MaxValue, -1, -1 };
            for (int y = r0; y <= Math.Min(r1, b.Height - 1); y++)
                for (int x = c0; x <= Math.Min(c1, b.Width - 1); x++)
                {
                    var p = b.GetPixel(x, y);
                    if (p.A < 128 || p.R > 100) continue;
                    n++; box = new[] { Math.Min(box[0], x), Math.Min(box[1], y), Math.Max(box[2], x), Math.Max(box[3], y) };
                }
            return (n, box);
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Rstz_RendersWindowToPngWithWorld_InsertsIntoRstz_RereadsOptions(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            string dwg = Path.Combine(dir, "plan.dwg"), output = null;
            decimal reread = 0;
            object width = null;
            Form first = null;
            using (cad.OpenGate())
                Play(() => output = cad.Run(dwg, "LINE\n10,10\n90,10\n\nPLINE\n20,20\n80,20\n80,40\n20,40\nC\nTEXT\n30,60\n8\nEEE\n"
                    + "Rstr_Rstz\n0,0\n100,100\nRstr_Rstz\n0,0\n100,100\nRstr_Rstz\n200,200\n300,300\n"),
                    (IsStyles, f =>
                    {
                        // Keeps the first dialog instance so that the second handler can tell a
                        // later dialog apart from it.
                        first = f;
                        width = Get<DataGridView>(f, "_gridLayers").Rows[0].Cells[3].Value;
                        Get<CheckBox>(f, "_chkTransparent").Checked = false;
                        Get<NumericUpDown>(f, "_numPixelM").Value = 0.5m;
                        Get<Button>(f, "_btnOk").PerformClick();
                    }),
                    (f => IsStyles(f) && f != first, f =>
                    {
                        // Reads back the pixel size set in the first dialog, which must reappear
                        // here as 0.5.
                        reread = Get<NumericUpDown>(f, "_numPixelM").Value;
                        Get<CheckBox>(f, "_chkCaptureScreen").Checked = false;
                        Get<Button>(f, "_btnOk").PerformClick();
                    }));

            var pngs = Directory.GetFiles(Path.Combine(dir, "plan_raster"), "rstz_*.png").OrderBy(f => f).ToArray();
            Assert.Equal(2, pngs.Length);
            // At 0.5 units per pixel the 0..100 window is 200×200 px. The world file names the
            // first pixel centre, half a pixel in from the top-left corner: (0.25, 99.75).
            Assert.Equal(new[] { "0.5", "0", "0", "-0.5", "0.25", "99.75" }, File.ReadAllLines(Path.ChangeExtension(pngs[0], ".pgw")));
            foreach (string png in pngs)
                using (var b = new Bitmap(png))
                {
                    Assert.Equal(new Size(200, 200), b.Size);
                    // World (x, y) maps to column 2x and row 200 − 2y. So the line at y = 10
                    // crosses column 100 at row 180, and the closing edge x = 20 meets y = 30 at
                    // column 40, row 140.
                    Assert.True(Ink(b, 98, 178, 102, 182).n > 0, "line y=10");
                    Assert.True(Ink(b, 38, 138, 42, 142).n > 0, "closing edge x=20 of the polyline");
                    // This block covers x 25..75 and y 22.5..37.5, inside the rectangle, so the
                    // polyline must be drawn unfilled.
                    Assert.Equal(0, Ink(b, 50, 125, 150, 155).n);
                    // The text anchored at (30, 60) maps to column 60, row 80, so its ink must
                    // start near that column and its lowest row must sit on the anchor line.
                    var text = Ink(b, 0, 50, 199, 110).box;
                    Assert.InRange(text[0], 60, 66);
                    Assert.InRange(text[3], 77, 81);
                }
            var imgs = cad.Rasters();
            Assert.Equal(2, imgs.Count);
            Assert.All(imgs, i => Assert.Equal(new[] { 0.0, 0, 100, 100 }, new[] { i.X0, i.Y0, i.X1, i.Y1 }.Select(v => Math.Round(v, 9))));
            // The third window at 200..300 holds no objects, so it adds no raster and prints the
            // empty-window message instead.
            Assert.Equal(imgs.Select(i => i.Id), cad.GroupIds("RSTR_RSTZ"));
            Assert.Equal(0.5m, reread);
            Assert.Equal("0.3", width);
            Assert.Contains("В окне нет объектов для растеризации.", output);
        }

        [Fact]
        public void Grid_CoversWindowFromTopLeft_CoarsensPastMaxSide_SnapsToDrawingGrid()
        {
            // The origin is the window's top-left corner (1000, 2050), in the order x, pixel
            // width, 0, y, 0, negative pixel height. Sizes round up: 100/0.3 = 333.3 gives 334 and
            // 50/0.3 = 166.7 gives 167.
            Assert.Equal(new[] { 1000.0, 0.3, 0, 2050, 0, -0.3 }, N.MapOverlayRenderer.GridFor(1000, 2000, 1100, 2050, 0.3, 4096, out int w, out int h));
            Assert.Equal((334, 167), (w, h));
            // At 0.5 the 1000-unit side would need 2000 px, which is over the limit of 1000, so
            // the pixel coarsens to 1.0 and the grid becomes 1000×500.
            Assert.Equal(1.0, N.MapOverlayRenderer.GridFor(0, 0, 1000, 500, 0.5, 1000, out w, out h)[1]);
            Assert.Equal((1000, 500), (w, h));
            // The given grid has lines at 1000.25 + 0.5k and 2060.25 − 0.5k, so the origin snaps
            // outward to 999.75 and 2050.25. Covering up to 1100 then needs 100.25/0.5 → 201
            // columns, and covering down to 2000 needs 50.25/0.5 → 101 rows.
            Assert.Equal(new[] { 999.75, 0.5, 0, 2050.25, 0, -0.5 }, N.MapOverlayRenderer.GridFor(1000, 2000, 1100, 2050, 0.5, 4096, out w, out h, new[] { 1000.25, 0.5, 0, 2060.25, 0, -0.5 }));
            Assert.Equal((201, 101), (w, h));
        }

        [Fact]
        public void Text_StartsAndSitsOnItsAnchor_DrawnAsOnScreenAndBurned()
        {
            // This grid is 200×100 px with origin (1000, 2050), so the anchor (1020, 2010) falls
            // at column 40, row 80, and a height of 8 spans 16 px.
            double[] geo = N.MapOverlayRenderer.GridFor(1000, 2000, 1100, 2050, 0.5, 4096, out int w, out int h);
            var text = new N.RasterOptions { Kind = N.PickKind.Tertiary, Text = "E E", OriginX = 1020, OriginY = 2010, TextHeight = 8 };
            var s = new nano::RastrNet.Ui.RasterizeSettings();
            // Both values of CaptureScreenPrimitives must place the text the same way, with its
            // ink starting at the anchor column and its bottom on the anchor row.
            foreach (bool screen in new[] { true, false })
            {
                s.CaptureScreenPrimitives = screen;
                string png = Path.Combine(dir, screen + ".png");
                N.MapOverlayRenderer.RenderPng(png, geo, w, h, new[] { text }, null, s, (p, m) => { });
                using (var b = new Bitmap(png))
                {
                    var box = Ink(b).box;
                    Assert.InRange(box[0], 40, 46);
                    Assert.InRange(box[3], 77, 81);
                    Assert.InRange(box[3] - box[1], 12, 18);
                }
            }
        }
    }
}
