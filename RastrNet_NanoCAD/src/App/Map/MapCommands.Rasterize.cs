/*
 * Implements the Rstr_Rstz command. After a licence check it takes a window from the user,
 * captures the primitives inside it and opens a settings form whose Run callback does the export.
 * ExportRasterize builds the list of items to draw, fits a pixel grid to the window and renders a
 * PNG and a world file into a folder beside the drawing. It then inserts the PNG back into model
 * space under the group key from RasterGroupManager.GetRstzKey. WindowRasters supplies the
 * drawing's own raster images that overlap the window, so the renderer can paint them under the
 * vector. Both stages catch every exception and report it on the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostMgd.EditorInput;
using RastrNet.Ui;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Application = HostMgd.ApplicationServices.Application;

namespace App.Map
{
	using Document = HostMgd.ApplicationServices.Document;
	public partial class MapCommands
	{
		// ── Rstr_Rstz ────────────────────────────────────────────────────────
		/// <summary>
		/// Растеризация окна: вектор и тексты → PNG с world-файлом в &lt;чертёж&gt;_raster,
		/// вставка в группу RSTR_RSTZ. Требует активной лицензии.
		/// </summary>
		[CommandMethod("Rstr_Rstz")]
		public void Rasterize()
		{
			// Without a licence the command returns before it touches the document.
			if (!LicenseGate.IsLicensed())
			{
				return;
			}
			RasterizeWindow();
		}

		/// <summary>
		/// За гейтом: окно, захват (AcGi), форма установок; выгрузка идёт по OK формы.
		/// </summary>
		public void RasterizeWindow()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			// With no active document there is no editor to report to, so the command just
			// returns.
			if (doc == null)
			{
				return;
			}
			Editor editor = doc.Editor;
			try
			{
				DiagnosticLog.LogSection("Run Rstr_Rstz");
				// The output folder is derived from the drawing's file name, so an unsaved drawing
				// (empty Filename) cannot be rasterized.
				if (string.IsNullOrEmpty(doc.Database.Filename))
				{
					editor.WriteMessage("\n⚠ Сохраните чертёж: растр пишется в папку <чертёж>_raster.");
					return;
				}
				if (!WindowPicker.PickWindow(editor, out Point3d a, out Point3d b))
				{
					return;
				}
				// Normalises the two picked corners into a min/max box, so the window can be
				// picked in any direction. For example, corners (10,5) and (2,8) give x0=2, y0=5,
				// x1=10, y1=8.
				double x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y), x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
				List<RasterOptions> prims = GeometryCapture.CapturePrimitives(x0, y0, x1, y1);
				// Nothing captured means nothing to draw, so no form is shown.
				if (prims.Count == 0)
				{
					editor.WriteMessage("\n⚠ В окне нет объектов для растеризации.");
					return;
				}
				RasterizeSettings s = AppConstants.LoadRasterizeSettings(doc.Database);
				// Overlapping drawing rasters are collected now, while the window is known. The
				// renderer uses them only if SingleOutput ends up set and VectorOnly is off.
				var req = new RasterizeRequest { Rasters = WindowRasters(doc.Database, x0, y0, x1, y1) };
				// One default style per layer, seeded from the first captured primitive on that
				// layer. LineWidth/4, rounded to two decimals, becomes WidthMm, so a LineWidth of
				// 3 gives 0.75.
				foreach (var g in prims.GroupBy(p => p.LayerName))
				{
					req.Layers.Add(new LayerStyle { Name = g.Key, Color = g.First().Color, WidthMm = Math.Round(g.First().LineWidth / 4.0, 2) });
				}
				// The export is deferred into a callback that captures the document, settings,
				// primitives and window, so the form can start it later and pass itself in as the
				// progress sink.
				req.Run = frm => ExportRasterize(doc, s, req, prims, x0, y0, x1, y1, frm);
				using (var frm = new FrmRasterizeStyles(s, req))
				{
					// The dialog is modal, so the command does not return until the form closes;
					// the form is disposed afterwards.
					Application.ShowModalDialog(frm);
				}
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogException("", ex);
				editor.WriteMessage("\n❌ " + ex.Message);
			}
		}

		private static void ExportRasterize(Document doc, RasterizeSettings s, RasterizeRequest req, List<RasterOptions> prims, double x0, double y0, double x1, double y1, FrmRasterizeStyles frm)
		{
			try
			{
				// Settings are saved to the drawing before anything is rendered, so they persist
				// even if the export fails later.
				AppConstants.SaveRasterizeSettings(doc, s);
				// In screen mode every captured primitive is kept, texts included. Otherwise
				// captured texts (Tertiary) are dropped, and items is then a new list, so adding
				// found texts below leaves prims unchanged.
				List<RasterOptions> items = s.CaptureScreenPrimitives ? prims : prims.Where(p => p.Kind != PickKind.Tertiary).ToList();
				if (!s.CaptureScreenPrimitives && s.TextEnabled)
				{
					frm.SetProgress(10, "Тексты окна");
					// In form mode the texts come from the drawing's text entities inside the
					// window, using the text attribute setting and the fallback height from s.
					items.AddRange(TextEntityFinder.FindTexts(doc.Database, x0, y0, x1, y1, s.TextAttrs, s.TextFallbackM));
				}
				double[] grid = null;
				// With PixelAuto, a detected grid supplies the pixel size (grid[1]) and also
				// anchors the output grid. If grid stays null, PixelM is used and no anchoring
				// happens.
				if (s.PixelAuto)
				{
					new GridInspector().TryDetectGrid(out _, out _, out grid, out _);
				}
				double[] geo = MapOverlayRenderer.GridFor(x0, y0, x1, y1, grid?[1] ?? s.PixelM, s.MaxSide, out int w, out int h, grid);
				string dwg = doc.Database.Filename;
				// Output goes to <drawing>_raster next to the drawing, named rstz_ plus a
				// millisecond timestamp. WindowRasters skips rstz_ files, so earlier outputs are
				// not fed back into later renders.
				string png = Path.Combine(Path.GetDirectoryName(dwg), Path.GetFileNameWithoutExtension(dwg) + "_raster", "rstz_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
				// Drawing rasters are passed only when SingleOutput is set and VectorOnly is off;
				// null makes RenderPng skip them.
				MapOverlayRenderer.RenderPng(png, geo, w, h, items, !s.VectorOnly && req.SingleOutput ? req.Rasters : null, s, frm.SetProgress);
				frm.SetProgress(90, "Вставка в чертёж");
				// The insert box is the whole grid, not the picked window. Because geo[5] is -px,
				// geo[3]+h*geo[5] is the bottom edge and geo[0]+w*geo[1] is the right edge. For
				// example, X0=0, Y0=50, px=0.5, w=200 and h=100 give the box (0,0)-(100,50).
				RasterInserter.InsertRaster(png, geo[0], geo[3] + h * geo[5], geo[0] + w * geo[1], geo[3], RasterGroupManager.GetRstzKey());
				frm.SetProgress(100, "Готово");
				doc.Editor.WriteMessage($"\n✅ Растр {w}×{h}, {geo[1]:0.###} м/px: {png}");
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogException("", ex);
				doc.Editor.WriteMessage("\n❌ " + ex.Message);
			}
		}

		/// <summary>Растры пространства модели, задевающие окно (кроме прежних выходов rstz_*).</summary>
		private static List<RasterEntry> WindowRasters(Database db, double x0, double y0, double x1, double y1)
		{
			// Read-only scan of model space; the transaction is committed only to close it.
			var list = new List<RasterEntry>();
			using (Transaction tr = db.TransactionManager.StartTransaction())
			{
				var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
				foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
				{
					// Skips anything that is not a live raster image with a readable image
					// definition.
					if (tr.GetObject(id, OpenMode.ForRead) is not RasterImage ri || ri.IsErased || tr.GetObject(ri.ImageDefId, OpenMode.ForRead) is not RasterImageDef def)
					{
						continue;
					}
					// Prefers ActiveFileName and falls back to SourceFileName when it is empty.
					string path = string.IsNullOrEmpty(def.ActiveFileName) ? def.SourceFileName : def.ActiveFileName;
					Extents3d e = ri.GeometricExtents;
					// Drops missing files, earlier rstz_ outputs (case-insensitive) and images
					// whose extents lie wholly outside the window. Touching counts as overlap: an
					// image ending at X=2 is kept for x0=2.
					if (!File.Exists(path) || Path.GetFileName(path).StartsWith("rstz_", StringComparison.OrdinalIgnoreCase)
						|| e.MaxPoint.X < x0 || e.MinPoint.X > x1 || e.MaxPoint.Y < y0 || e.MinPoint.Y > y1)
					{
						continue;
					}
					// Pixel dimensions come from the definition's Size, truncated to int.
					list.Add(new RasterEntry { Path = path, MinX = e.MinPoint.X, MinY = e.MinPoint.Y, MaxX = e.MaxPoint.X, MaxY = e.MaxPoint.Y, PixelWidth = (int)def.Size.X, PixelHeight = (int)def.Size.Y });
				}
				tr.Commit();
			}
			return list;
		}
	}
}
