/*
 * Tests world-file loading, saving and the image-frame toggle on both hosts by running command
 * scripts and checking printed lines, raster frames, groups and written files. TwoRasters builds
 * two source PNGs in a src subfolder with known world parameters, so frames and copies can be
 * checked against exact numbers. Pick turns paths into one quoted, space-separated answer for file
 * dialogs, and RasterGroupTests reuses it. Each test uses its own temporary folder, which Dispose
 * removes while ignoring failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    /// <summary>P4 on both hosts: Rstr_Load_Wrd, Rstr_Save_Wrd, Rstr_Frame_sv (behind the gate).</summary>
    public class WorldFileTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "rn_wld_" + Guid.NewGuid().ToString("N"));
        string Dwg => Path.Combine(dir, "plan.dwg");
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // 20×10 px at 0.5 → frame 1000..1010 × 2000..2005; 40×20 px at 0.25 → 2000..2010 × 3000..3005.
        string[] TwoRasters() => new[]
        {
            RasterCad.Png(Path.Combine(dir, "src"), "plan_nspd_1.png", 20, 10, 0.5, 0, 0, -0.5, 1000.25, 2004.75),
            RasterCad.Png(Path.Combine(dir, "src"), "x_google.png", 40, 20, 0.25, 0, 0, -0.25, 2000.125, 3004.875),
        };

        /// <summary>
        /// Parses with the invariant culture so that a decimal point reads the same under any
        /// locale.
        /// </summary>
        static double[] Numbers(string file) => File.ReadAllLines(file).Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
        internal static string Pick(params string[] files) => string.Join(" ", files.Select(f => "\"" + f + "\""));

        [Theory, InlineData("nano"), InlineData("acad")]
        public void LoadWrd_InsertsAtWorldFrames_GroupedBySourceTag(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            var src = TwoRasters();
            string output;
            using (cad.OpenGate())
            using (RasterCad.Dialogs(Pick(src[0], src[1], Path.ChangeExtension(src[0], ".pgw"))))
                output = cad.Run(Dwg, "Rstr_Load_Wrd\n");

            Assert.Contains("Дублей (png+world одного растра) пропущено: 1.", output);
            Assert.Contains("Загружено: 2; уже в чертеже: 0.", output);
            var r = cad.Rasters().OrderBy(i => i.X0).ToArray();
            Assert.Equal(new[] { 1000.0, 2000, 1010, 2005, 2000, 3000, 2010, 3005 }, r.SelectMany(i => new[] { i.X0, i.Y0, i.X1, i.Y1 }).Select(v => Math.Round(v, 9)));
            // For this raster StepX is 0.5 on nanoCAD and 10 on the acad host, which equal its
            // pixel size and its frame width respectively.
            Assert.Equal(flavour == "nano" ? 0.5 : 10, r[0].StepX, 9);
            // Groups are named from the tag in each file name: plan_nspd_1 goes to RSTR_NSPD and
            // x_google goes to RSTR_GOOGLE.
            Assert.Equal(new[] { r[0].Id }, cad.GroupIds("RSTR_NSPD"));
            Assert.Equal(new[] { r[1].Id }, cad.GroupIds("RSTR_GOOGLE"));
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void SaveWrd_WritesWorldFiles_CopiesOutsideRastersByPolicy_ThenUnchanged(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            var src = TwoRasters();
            string output, unsaved;
            using (cad.OpenGate())
            {
                using (RasterCad.Dialogs(Pick(src), "Yes", "No"))
                    output = cad.Run(Dwg, "Rstr_Load_Wrd\nRstr_Save_Wrd\nNo\nRstr_Save_Wrd\nAsk\nRstr_Save_Wrd\nAll\nRstr_Save_Wrd\n");
                // Running with null in place of a drawing path must print the warning to save the
                // drawing first.
                unsaved = cad.Run(null, "Rstr_Save_Wrd\n");
            }

            Assert.Contains("Файлов растров ВНЕ папки чертежа: 2 из 2.", output);
            var runs = output.Split('\n').Where(l => l.StartsWith("💾 World:")).ToArray();
            Assert.Equal(new[]
            {
                "💾 World: обновлено 0, без изменений 0; скопировано и перепривязано 0; пропущено 2.",
                "💾 World: обновлено 1, без изменений 0; скопировано и перепривязано 1; пропущено 1.",
                "💾 World: обновлено 1, без изменений 1; скопировано и перепривязано 1; пропущено 0.",
                "💾 World: обновлено 0, без изменений 2; скопировано и перепривязано 0; пропущено 0.",
            }, runs);
            string rdir = Path.Combine(dir, "plan_raster");
            // After the All run, every raster is relinked into plan_raster beside the drawing.
            Assert.All(cad.Rasters(), r => Assert.Equal(rdir, Path.GetDirectoryName(r.File)));
            foreach (string ext in new[] { ".wld", ".pgw" })
                Assert.Equal(Numbers(Path.ChangeExtension(src[0], ".pgw")), Numbers(Path.Combine(rdir, "plan_nspd_1" + ext)));
            Assert.Contains("⚠ Сохраните чертёж (QSAVE)", unsaved);
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void SaveWrd_RotatedRaster_WritesItsRotation(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            // 20×16 px at 50 → frame 1000..2000 × 2000..2800, turned 30° in the host about its lower-left corner.
            string src = RasterCad.Png(Path.Combine(dir, "src"), "plan_nspd_1.png", 20, 16, 50, 0, 0, -50, 1025, 2775);
            using (cad.OpenGate())
            using (RasterCad.Dialogs(Pick(src)))
                cad.Run(Dwg, "Rstr_Load_Wrd\nROTATE\n1000,2000\n30\nRstr_Save_Wrd\nAll\n");

            // Turning by 30° makes the pixel axes (c, 25) and (25, −c), with c = 50·cos 30° ≈
            // 43.30. The first pixel centre lies 0.5 px right of and 15.5 px above the pivot,
            // which rotates to 1000 + 0.5c − 387.5 ≈ 634.15 and 2000 + 12.5 + 15.5c ≈ 2683.67.
            double c = 50 * Math.Cos(Math.PI / 6);
            Assert.Equal(new[] { c, 25, 25, -c, 1000 + 0.5 * c - 15.5 * 25, 2000 + 0.5 * 25 + 15.5 * c }.Select(v => Math.Round(v, 6)),
                Numbers(Path.Combine(dir, "plan_raster", "plan_nspd_1.pgw")).Select(v => Math.Round(v, 6)));
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void FrameSv_TogglesImageFrameBetweenZeroAndSavedValue(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            // The frame value starts at 1, so the first toggle goes to 0 and the second restores
            // 1.
            cad.SetFrame(1);
            string output;
            using (cad.OpenGate())
            {
                output = cad.Run(Dwg, "Rstr_Frame_sv\n");
                // Checked between the two runs: the first toggle must turn the frame off.
                Assert.Equal(0, Convert.ToInt32(cad.Frame()));
                output += cad.Run(Dwg, "Rstr_Frame_sv\n");
            }
            Assert.Equal(1, Convert.ToInt32(cad.Frame()));
            Assert.Contains("IMAGEFRAME: 1 → 0", output);
            Assert.Contains("IMAGEFRAME: 0 → 1", output);
        }
    }
}
