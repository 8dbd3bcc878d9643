/*
 * Runs tile-layer stitching, cancellation and WMS export against a LocalTileServer, and checks
 * PngMerger's layering. Each test writes into its own temporary folder, which Dispose removes. The
 * Tile handler colours each tile by its address: red is x − 600, green is y − 300 and blue is z. A
 * stitched pixel therefore shows which tile it came from, and tile 620/318 answers 404 to leave a
 * hole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using App;
using Xunit;

namespace RastrNet.Tests.Core
{
    public class TileTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the GUID gives every test a separate
        /// folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "rn_core_" + Guid.NewGuid().ToString("N"));
        const double E = GeodeticTransforms.WebMercatorExtent;

        public TileTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // /t/{z}/{x}/{y}.png → a 256 px tile coloured by its address; tile 620/318 is missing (404).
        static Bitmap Tile(Uri u)
        {
            // "/t/10/620/318.png" loses ".png" and splits into "", "t", "10", "620", "318".
            // Skipping two parts leaves z, x, y = 10, 620, 318.
            var p = u.AbsolutePath.Replace(".png", "").Split('/').Skip(2).Select(int.Parse).ToArray();
            return p[1] == 620 && p[2] == 318 ? null : LocalTileServer.Filled(256, 256, Color.FromArgb(255, p[1] - 600, p[2] - 300, p[0]));
        }

        [Fact]
        public void TileLayer_StitchesTilesFromTemplateOverride_WithTileBounds()
        {
            using (var srv = new LocalTileServer(Tile))
            {
                var templates = new Dictionary<string, string> { ["eeko-topo"] = srv.Root + "t/{z}/{x}/{y}.png" };
                var ticks = new List<int>();
                string png = Path.Combine(_dir, "s.png");
                // The request covers an 80 000 m square, 4255800..4335800 by 7480000..7560000, at
                // 512 px, and the template override points the layer at the local server.
                var r = LayerCache.BuildFromProvider(LayerCache.FindById("eeko-topo"), 4255800, 7480000, 4335800, 7560000, 512, png,
                    (done, total, stage) => ticks.Add(done), null, CancellationToken.None, templates);

                double tile = 2 * E / 1024;   // z10: 80 km at 512 px; tiles x 620..622, y 318..320
                // The bounds snap to tile edges. X runs from 620·tile − E, and Y uses E − row·tile
                // because tile rows count down from the top, so row 321 is the lower edge and row
                // 318 the upper.
                Assert.Equal((png, 620 * tile - E, E - 321 * tile, 623 * tile - E, E - 318 * tile, 8, 9), r);
                // Progress is reported once per tile, with done counting 1 to 9 over the 3 × 3
                // tiles.
                Assert.Equal(Enumerable.Range(1, 9), ticks);
                using (var bmp = new Bitmap(png))
                {
                    // Three tiles of 256 px on each side make 768.
                    Assert.Equal(new Size(768, 768), bmp.Size);
                    // Pixel (128,128) falls in tile 620/318, which returned 404, so it stays
                    // transparent.
                    Assert.Equal(0, bmp.GetPixel(128, 128).A);
                    // Pixel (384,384) is in the centre tile 621/319, which gives red 21, green 19
                    // and blue 10 for z10.
                    Assert.Equal(Color.FromArgb(255, 21, 19, 10), bmp.GetPixel(384, 384));
                    Assert.Equal(Color.FromArgb(255, 22, 20, 10), bmp.GetPixel(640, 640));
                }
            }
        }

        [Fact]
        public void TileLayer_CancelStopsDownloadAndWritesNothing()
        {
            using (var srv = new LocalTileServer(Tile))
            {
                bool cancel = false;
                string png = Path.Combine(_dir, "c.png");
                Assert.Throws<OperationCanceledException>(() => LayerCache.BuildFromProvider(LayerCache.FindById("eeko-topo"),
                    4255800, 7480000, 4335800, 7560000, 512, png, (d, t, s) => cancel = true, () => cancel, CancellationToken.None,
                    new Dictionary<string, string> { ["eeko-topo"] = srv.Root + "t/{z}/{x}/{y}.png" }));
                Assert.Equal(1, srv.Requests);
                Assert.False(File.Exists(png));
            }
        }

        [Fact]
        public void WmsExport_EverySubTileMissing_LoadsNoLayer()
        {
            using (var srv = new LocalTileServer(u => null))
            {
                var s = new RastrNet.Core.Settings.MapLoadSettings { WmsSize = 512, WmsZoomExtra = 1, OutScale = 1 };
                s.LayerUrlTemplates["36048"] = srv.Root + "wms?LAYERS={LAYERS}&WIDTH={WIDTH}&HEIGHT={HEIGHT}&BBOX={BBOX}";
                // Every request answers 404. The export still issues four requests, and it reports
                // failure with the message "no layer could be loaded".
                var r = MapExporter.ExportWmsLayers(RastrNet.Core.Models.MapProviderId.NspdEgrn, new[] { "36048" },
                    2250000, 460000, 2250300, 460120, GeodeticTransforms.Projection.Msk50Zone2(), s, _dir);
                Assert.Equal(4, srv.Requests);
                Assert.Equal((false, "Не удалось загрузить ни один слой."), (r.Ok, r.Info));
            }
        }

        [Fact]
        public void PngMerger_StacksFramesInOrderAtLargestSize()
        {
            // The top frame is 4 × 4, transparent, with its left half blue. It is merged over a 2
            // × 2 red frame.
            var top = LocalTileServer.Filled(4, 4, Color.Transparent);
            using (var g = Graphics.FromImage(top)) g.FillRectangle(Brushes.Blue, 0, 0, 2, 4);
            string outPng = Path.Combine(_dir, "m.png");
            PngMerger.MergeImages(new List<byte[]> { Png(LocalTileServer.Filled(2, 2, Color.Red)), Png(top) }, outPng);
            using (var bmp = new Bitmap(outPng))
            {
                Assert.Equal(new Size(4, 4), bmp.Size);
                Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                // (3,3) lies outside a 2 × 2 frame at its own size, so the red there shows that
                // the smaller frame covers the whole 4 × 4 output.
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(3, 3).ToArgb());
            }
        }

        static byte[] Png(Bitmap b)
        {
            // The bitmap passed in is disposed here.
            using (b) using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Png); return ms.ToArray(); }
        }
    }
}
