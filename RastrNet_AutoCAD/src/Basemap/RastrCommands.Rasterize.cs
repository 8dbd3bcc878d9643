/*
 * Implements the Rstr_Rstz command. After the license check it asks the user for a window and
 * captures the primitives inside it. It then opens a styles dialog whose request carries per-layer
 * styles and the model-space rasters that touch the window. The export itself is not run directly:
 * it is stored in req.Run, so it sees whatever the dialog changed in the shared settings and
 * request objects. Settings are kept as JSON in an Xrecord under the drawing's RastrNet
 * dictionary. They are read before the dialog opens and written when the export starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RastrNet.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Basemap;

public partial class RastrCommands
{
	/// <summary> Команда RSTR_RSTZ: растеризация окна — вектор и тексты в PNG с world-файлом в &lt;чертёж&gt;_raster, вставка в группу RSTR_RSTZ. </summary>
	[CommandMethod("Rstr_Rstz")]
	public void RunRasterize()
	{
		// Without a license the command ends silently, before the active document is touched.
		if (!LicenseGate2.IsLicensed())
			return;
		RasterizeWindow();
	}

	/// <summary> За гейтом: окно, захват (AcGi), форма установок; выгрузка идёт по OK формы. </summary>
	public void RasterizeWindow()
	{
		Document? doc = Application.DocumentManager.MdiActiveDocument;
		if (doc == null)
			return;
		Editor ed = doc.Editor;
		try
		{
			RuntimeLog.WriteSection("Run Rstr_Rstz");
			// The output folder is built from the drawing's path, so an unsaved drawing with no
			// file name cannot be rasterized.
			if (string.IsNullOrEmpty(doc.Database.Filename))
			{
				ed.WriteMessage("\n⚠ Сохраните чертёж: растр пишется в папку <чертёж>_raster.");
				return;
			}
			if (!WindowPicker.PickWindow(ed, out var a, out var b))
				return;
			// Normalises the corners so x0,y0 is lower-left and x1,y1 upper-right, whatever order
			// they were picked in; picks (10,5) and (2,8) give x0=2, y0=5, x1=10, y1=8.
			double x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y), x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
			// Captured primitives are converted by ToMap into the renderer's record type before
			// grouping, filtering or rendering use them.
			List<App.Map.RasterOptions> prims = GeometryCapture.CollectPrimitives(x0, y0, x1, y1, 0).Select(ToMap).ToList();
			if (prims.Count == 0)
			{
				ed.WriteMessage("\n⚠ В окне нет объектов для растеризации.");
				return;
			}
			RasterizeSettings s = LoadRasterizeSettings(doc.Database);
			var req = new RasterizeRequest { Rasters = WindowRasters(doc.Database, x0, y0, x1, y1) };
			// Each layer name gets one style, seeded from the first primitive on that layer; the
			// width in mm is LineWidth divided by 4 and rounded to two decimals, so LineWidth 3
			// gives 0.75.
			foreach (var g in prims.GroupBy(p => p.LayerName))
				req.Layers.Add(new LayerStyle { Name = g.Key, Color = g.First().Color, WidthMm = Math.Round(g.First().LineWidth / 4.0, 2) });
			// The lambda captures s, req, prims and the window, so edits the dialog makes to s and
			// req are visible when the export runs.
			req.Run = frm => ExportRasterize(doc, s, req, prims, x0, y0, x1, y1, frm);
			using var dlg = new FrmRasterizeStyles(s, req);
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
		}
		catch (Exception ex)
		{
			// Failures in picking, capture or dialog setup are logged and shown on the command
			// line instead of propagating into AutoCAD.
			RuntimeLog.WriteException("", ex);
			ed.WriteMessage("\n❌ " + ex.Message);
		}
	}

	/// <summary>
	/// Performs the export and reports progress through the form. Settings are saved first, so the
	/// chosen options persist even if rendering later throws.
	/// </summary>
	private static void ExportRasterize(Document doc, RasterizeSettings s, RasterizeRequest req, List<App.Map.RasterOptions> prims, double x0, double y0, double x1, double y1, FrmRasterizeStyles frm)
	{
		try
		{
			SaveRasterizeSettings(doc, s);
			// With screen capture on, every primitive is used and items is the same list as prims.
			// Otherwise, Tertiary primitives (those not mapped from Start or Middle) are dropped
			// into a new list. That means the AddRange below never extends prims itself.
			var items = s.CaptureScreenPrimitives ? prims : prims.Where(p => p.Kind != App.Map.PickKind.Tertiary).ToList();
			if (!s.CaptureScreenPrimitives && s.TextEnabled)
			{
				frm.SetProgress(10, "Тексты окна");
				items.AddRange(EntityReflector.FindTexts(doc.Database, x0, y0, x1, y1, s.TextAttrs, s.TextFallbackM).Select(ToMap));
			}
			double[]? grid = null;
			// When automatic pixel size is on, element [1] of a detected grid replaces s.PixelM as
			// the pixel size; a null grid leaves s.PixelM in force.
			if (s.PixelAuto)
				new RasterGridAnalyzer().TryDetectGrid(out _, out _, out grid, out _);
			// geo is read below as geo[0] left edge, geo[1] pixel width, geo[3] top edge and
			// geo[5] row step, while w and h come back as the pixel dimensions.
			double[] geo = App.Map.MapOverlayRenderer.GridFor(x0, y0, x1, y1, grid?[1] ?? s.PixelM, s.MaxSide, out int w, out int h, grid);
			string dwg = doc.Database.Filename;
			// The PNG goes to a "<drawing>_raster" folder beside the drawing, with a millisecond
			// timestamp so repeated runs get distinct names; the rstz_ prefix is what
			// WindowRasters skips so earlier outputs are not fed back in.
			string png = Path.Combine(Path.GetDirectoryName(dwg)!, Path.GetFileNameWithoutExtension(dwg) + "_raster", "rstz_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
			// Underlying rasters are rendered only when vector-only is off and the request asks
			// for a single output; otherwise null is passed.
			App.Map.MapOverlayRenderer.RenderPng(png, geo, w, h, items, !s.VectorOnly && req.SingleOutput ? req.Rasters : null, s, frm.SetProgress);
			frm.SetProgress(90, "Вставка в чертёж");
			// Corners follow from geo: with geo[0]=100, geo[1]=0.5 and w=1000 the right edge is
			// 600; with geo[3]=900, geo[5]=-0.5 and h=800 the bottom edge is 500.
			RasterInserter.InsertRaster(png, geo[0], geo[3] + h * geo[5], geo[0] + w * geo[1], geo[3], GroupManager.RstzKey);
			frm.SetProgress(100, "Готово");
			doc.Editor.WriteMessage($"\n✅ Растр {w}×{h}, {geo[1]:0.###} м/px: {png}");
		}
		catch (Exception ex)
		{
			RuntimeLog.WriteException("", ex);
			doc.Editor.WriteMessage("\n❌ " + ex.Message);
		}
	}

	/// <summary> Примитив AcGi этого плагина в форме рендерера (поля App.Map.RasterOptions). </summary>
	private static App.Map.RasterOptions ToMap(RasterOptions o) => new App.Map.RasterOptions
	{
		Kind = o.Kind == PointMode.Start ? App.Map.PickKind.Primary : o.Kind == PointMode.Middle ? App.Map.PickKind.Secondary : App.Map.PickKind.Tertiary,
		Coordinates = o.Coordinates, IsClosed = o.IsClosed, IsSelected = o.IsSelected, IsAttribute = o.IsAttribute, Coefficients = o.Pixels,
		Color = o.Color, Opacity = o.Opacity, LineWidth = o.LineWidth, LayerName = o.LayerName, Text = o.Text, Description = o.Notes,
		OriginX = o.OriginX, OriginY = o.OriginY, TextHeight = o.TextHeight, Rotation = o.Rotation,
	};

	/// <summary> Растры пространства модели, задевающие окно (кроме прежних выходов rstz_*). </summary>
	private static List<RasterEntry> WindowRasters(Database db, double x0, double y0, double x1, double y1)
	{
		var list = new List<RasterEntry>();
		using (Transaction tr = db.TransactionManager.StartTransaction())
		{
			var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
			foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
			{
				// Skips entities that are not raster images, erased images, and images whose
				// definition does not open as a RasterImageDef.
				if (tr.GetObject(id, OpenMode.ForRead) is not RasterImage ri || ri.IsErased || tr.GetObject(ri.ImageDefId, OpenMode.ForRead) is not RasterImageDef def)
					continue;
				// The resolved ActiveFileName is preferred; the stored SourceFileName is the
				// fallback when it is empty.
				string path = string.IsNullOrEmpty(def.ActiveFileName) ? def.SourceFileName : def.ActiveFileName;
				var e = ri.GeometricExtents;
				// Drops missing files, earlier rstz_ outputs and rasters whose extents miss the
				// window; the comparisons are strict, so extents that only touch the window edge
				// are kept.
				if (!File.Exists(path) || Path.GetFileName(path).StartsWith("rstz_", StringComparison.OrdinalIgnoreCase)
					|| e.MaxPoint.X < x0 || e.MinPoint.X > x1 || e.MaxPoint.Y < y0 || e.MinPoint.Y > y1)
					continue;
				// Pixel dimensions come from the definition's Size, truncated to int.
				list.Add(new RasterEntry { Path = path, MinX = e.MinPoint.X, MinY = e.MinPoint.Y, MaxX = e.MaxPoint.X, MaxY = e.MaxPoint.Y, PixelWidth = (int)def.Size.X, PixelHeight = (int)def.Size.Y });
			}
			tr.Commit();
		}
		return list;
	}

	/// <summary> Установки растеризации из чертежа (RastrNet → RasterizeSettings, JSON); нет записи или ошибка → по умолчанию. </summary>
	private static RasterizeSettings LoadRasterizeSettings(Database db)
	{
		try
		{
			using var tr = db.TransactionManager.StartTransaction();
			var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
			if (nod.Contains("RastrNet"))
			{
				var root = (DBDictionary)tr.GetObject(nod.GetAt("RastrNet"), OpenMode.ForRead);
				// The first value with the Text DXF code is parsed as JSON; returning here
				// disposes the transaction without a commit, which is harmless because only reads
				// were made.
				if (root.Contains("RasterizeSettings") && ((Xrecord)tr.GetObject(root.GetAt("RasterizeSettings"), OpenMode.ForRead)).Data is ResultBuffer rb)
					foreach (TypedValue tv in rb)
						if (tv.TypeCode == (int)DxfCode.Text && tv.Value is string json) return RasterizeSettings.FromJson(json);
			}
			tr.Commit();
		}
		catch (Exception ex) { RuntimeLog.WriteLine("[Rstz] load settings EX: " + ex.Message); }
		// Reached when the dictionary, the record or a text value is missing, or when any step
		// throws, including FromJson.
		return new RasterizeSettings();
	}

	/// <summary>
	/// Stores s as a single JSON text value, creating the RastrNet dictionary and the
	/// RasterizeSettings Xrecord if absent. The document is locked because the named object
	/// dictionary is opened for write.
	/// </summary>
	private static void SaveRasterizeSettings(Document doc, RasterizeSettings s)
	{
		var db = doc.Database;
		using (doc.LockDocument())
		using (Transaction tr = db.TransactionManager.StartTransaction())
		{
			var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
			DBDictionary root;
			if (nod.Contains("RastrNet"))
				root = (DBDictionary)tr.GetObject(nod.GetAt("RastrNet"), OpenMode.ForWrite);
			else { root = new DBDictionary(); nod.SetAt("RastrNet", root); tr.AddNewlyCreatedDBObject(root, true); }
			Xrecord rec;
			if (root.Contains("RasterizeSettings"))
				rec = (Xrecord)tr.GetObject(root.GetAt("RasterizeSettings"), OpenMode.ForWrite);
			else { rec = new Xrecord(); root.SetAt("RasterizeSettings", rec); tr.AddNewlyCreatedDBObject(rec, true); }
			// Replaces the whole buffer with one Text value, which is the shape
			// LoadRasterizeSettings searches for.
			rec.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, s.ToJson()));
			tr.Commit();
		}
	}
}
