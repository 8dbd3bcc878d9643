/*
 * Drives a CAD host through scripted command runs and checks the resulting rasters, groups,
 * selection and printed lines. The first test loads four tagged PNGs with world data and toggles
 * their source groups. It then checks that only the last toggled group is visible and selected,
 * while every group stays in the drawing. The second test runs on nanoCAD only: it switches the
 * raster mode, inserts one sample per mode and resets the mode. Each test keeps its files in its
 * own temporary folder, which Dispose removes while ignoring any failure.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RastrNet.Tests.Plugins
{
    /// <summary>P5 on both hosts and P6 (nanoCAD), behind the gate.</summary>
    public class RasterGroupTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "rn_grp_" + Guid.NewGuid().ToString("N"));
        string Dwg => Path.Combine(dir, "plan.dwg");
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void SourceSv_HidesGroupThenShowsAndSelectsIt_GroupsKeptInDrawing(string flavour)
        {
            var cad = RasterCad.Get(flavour);
            string[] tags = { "nspd", "fgislk", "yandex", "google" };
            // Raster i is 10×10 px at 1 unit with its first pixel centre at (100·i+0.5, 9.5), so
            // its frame spans 100·i..100·i+10 × 0..10 and ordering by X0 restores tag order.
            var files = tags.Select((t, i) => RasterCad.Png(Path.Combine(dir, "src"), "a_" + t + ".png", 10, 10, 1, 0, 0, -1, 100 * i + 0.5, 9.5)).ToArray();
            string output;
            using (cad.OpenGate())
            {
                using (RasterCad.Dialogs(WorldFileTests.Pick(files)))
                    output = cad.Run(Dwg, "Rstr_Load_Wrd\nRstr_Nspd_sv\nRstr_Fgislk_sv\nRstr_Yandex_sv\nRstr_Google_sv\nRstr_Yandex_sv\n");
                RasterCad.Pump();
            }

            var r = cad.Rasters().OrderBy(i => i.X0).ToArray();
            Assert.Equal(new[] { false, false, true, false }, r.Select(i => i.Shown));
            Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("🙈 Скрыто:")));
            // Only the re-shown Yandex raster may be in the implied selection, and the hidden NSPD
            // one must not be.
            Assert.Contains(r[2].Id, cad.Implied());
            Assert.DoesNotContain(r[0].Id, cad.Implied());
            for (int i = 0; i < tags.Length; i++)
                Assert.Contains(r[i].Id, cad.GroupIds("RSTR_" + tags[i].ToUpperInvariant()));
        }

        [Fact]
        public void NcMode_ShowsAndSetsMode_TranspTestInsertsOneSquarePerMode()
        {
            var cad = RasterCad.Get("nano");
            string png = RasterCad.Png(dir, "alpha.png", 50, 25);
            string output;
            using (cad.OpenGate())
            using (RasterCad.Dialogs(png))
                output = cad.Run(Dwg, "Rstr_Nc_Mode\nTIFF\nRASTR_NC_TRANSP_TEST\n10,20\nRstr_Nc_Mode\nRESET\n");

            Assert.Contains("✅ Режим: TIFF", output);
            Assert.Contains("[4] TIFF — вставлен", output);
            Assert.Contains("Текущий режим растра nanoCAD: TIFF", output);
            // Only the last mode message is checked, and after RESET it must report the default.
            Assert.StartsWith("✅ Режим: (дефолт PNG)", output.Substring(output.LastIndexOf("✅ Режим:")));
            var r = cad.Rasters().OrderBy(i => i.X0).ToArray();
            Assert.Equal(new[] { ".bmp", ".png", ".png", ".tif" }, r.Select(i => Path.GetExtension(i.File)));
            // Rasters sit 550 units apart from x = 10: a 50 px wide image at step 10 is 500 wide,
            // which leaves a 50-unit gap before the next one.
            Assert.Equal(new[] { 10.0, 560, 1110, 1660 }, r.Select(i => Math.Round(i.X0, 9)));
            Assert.All(r, i => { Assert.Equal(500, i.X1 - i.X0, 9); Assert.Equal(10, i.StepX, 9); });
        }
    }
}
