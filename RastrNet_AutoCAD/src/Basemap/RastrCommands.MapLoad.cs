using System.IO;
using System.Linq;
using App;
using GlyphRendering;
using RastrNet.Core.Map;
using RastrNet.Core.Models;
using RastrNet.Core.Settings;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Basemap;

public partial class RastrCommands
{
	/// <summary>
	/// Загрузка карты сервиса: слои провайдера из настроек чертежа (Rstr_Map_Settings) и свои слои
	/// сервиса, окно курсором (Preset — последнее окно или область установок), PNG и world-файл
	/// в папке &lt;DWG&gt;_raster, вставка растра в группу сервиса.
	/// </summary>
	private void OpenMapWindow(MapService service)
	{
		var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
		Editor? editor = doc?.Editor;
		if (editor == null)
		{
			return;
		}
		try
		{
			RuntimeLog.WriteSection("Run map load " + MapServiceHelper.ServiceDisplayName(service));
			MapLoadSettings settings = MapSettingsStore.LoadSettings();
			ServiceLayerConfig cfg = ServiceLayerStore.Load();
			// Custom layers from the drawing settings are merged into the service config before
			// the options are built, so they can be chosen.
			foreach (CustomWmsLayer layer in settings.CustomLayers)
			{
				MapServiceHelper.SaveCustomLayer(cfg, layer);
			}
			// Provider order is the last-used provider, then one with a non-empty saved selection,
			// then the rest. OrderBy is stable, so ties keep ProvidersOf order. First() throws if
			// the service has no providers.
			MapProviderId provider = MapServiceHelper.ProvidersOf(service).OrderBy(p => p == settings.LastProvider ? 0 : settings.SelectedLayersByProvider.TryGetValue(p.ToString(), out var l) && l.Count > 0 ? 1 : 2).First();
			var ids = settings.GetSelectedLayers(provider);
			// Custom layers match by Key under any provider; built-in layers must belong to the
			// chosen provider and match by LayerId.
			var chosen = MapServiceHelper.BuildLayerOptions(service, cfg).Where(o => o.IsCustom ? ids.Contains(o.Key) : o.ProviderId == provider && ids.Contains(o.LayerId)).ToList();
			LogMessage(editor, MapProviders.GetProviderDisplayName(provider) + ": " + string.Join(", ", chosen.Select(o => o.Label)));

			GeodeticTransforms.Projection local = MapExporter.ResolveCrsFromSettings(settings);
			double[] preset = null;
			if (settings.AreaUsePreset)
			{
				var c = GeodeticTransforms.UnprojectFromWgs84(settings.AreaLat, settings.AreaLon, local);
				double h = settings.AreaSideM / 2.0;
				// Square centred on the preset point in local coordinates. A side of 1000 gives
				// ±500 around the centre.
				preset = new[] { c.X - h, c.Y - h, c.X + h, c.Y + h };
			}
			else if (settings.TryGetLastWindow(out double x0, out double y0, out double x1, out double y1))
			{
				preset = new[] { x0, y0, x1, y1 };
			}
			Point3d p1, p2;
			// A preset without refinement is used as is, with no picker. Otherwise the preset, the
			// last window or null seeds the picker.
			if (settings.AreaUsePreset && !settings.AreaRefinePicker)
			{
				p1 = new Point3d(preset[0], preset[1], 0);
				p2 = new Point3d(preset[2], preset[3], 0);
			}
			else if (!WindowPicker.PickWindow(editor, out p1, out p2, preset))
			{
				LogMessage(editor, "Не выбрано окно.");
				return;
			}
			// The window is stored before export, so it is kept for the next run even if the
			// export fails.
			settings.RememberWindow(p1.X, p1.Y, p2.X, p2.Y, local);
			MapSettingsStore.SaveSettings(settings);

			var customs = chosen.Where(o => o.IsCustom).Select(o => o.CustomLayer).ToList();
			// These static hooks are replaced on every run. WMS customs become extra layers, and
			// tile customs are resolved through LayerLookup.
			MapProviders.ExtraLayerProvider = p => customs.Where(c => !IsTmsLayer(c)).Select(c => new MapLayerInfo { Id = c.Key, Title = c.Title, WmsLayers = c.LayerId, Styles = c.Styles }).ToList();
			MapProviders.LayerLookup = id => customs.FirstOrDefault(c => c.Key == id && IsTmsLayer(c))?.BuildTileSource();
			foreach (CustomWmsLayer cl in customs.Where(c => !IsTmsLayer(c)))
			{
				settings.LayerUrlTemplates[cl.Key] = cl.UrlTemplate;
			}

			string dwg = Path.GetFullPath(doc.Name);
			// The folder name is the DWG name plus RasterSubfolder, next to the drawing file.
			string outDir = Path.Combine(Path.GetDirectoryName(dwg), Path.GetFileNameWithoutExtension(dwg) + settings.RasterSubfolder);
			var progress = new MapLoadProgress { Status = s => LogMessage(editor, s) };
			MapBuildResult result = MapExporter.ExportWmsLayers(provider, chosen.Select(o => o.IsCustom ? o.Key : o.LayerId).ToList(),
				p1.X, p1.Y, p2.X, p2.Y, local, settings, outDir, progress, s => LogMessage(editor, s));
			LogMessage(editor, result.Info);
			if (!result.Ok)
			{
				return;
			}
			var (minX, minY, maxX, maxY) = result.MapExtent;
			if (settings.SaveWorldFile)
			{
				WriteWorldFile(result.MapPath, minX, minY, maxX, maxY);
			}
			string group = GroupManager.GetProviderKey(provider);
			RasterInserter.InsertRaster(result.MapPath, minX, minY, maxX, maxY, group);
			MapServiceHelper.SetSelectedLayers(cfg, service, chosen.Select(o => o.Key));
			ServiceLayerStore.Save(cfg);
			editor.WriteMessage("\n✅ " + result.MapPath + " → " + group);
		}
		catch (System.Exception ex)
		{
			RuntimeLog.WriteException("", ex);
			editor.WriteMessage("\n❌ " + ex.Message);
		}
	}

	/// <summary>World-файлы .pgw/.wld растра на рамку: шаг пикселя и центр левого верхнего пикселя.</summary>
	private static void WriteWorldFile(string png, double minX, double minY, double maxX, double maxY)
	{
		int w, h;
		using (var bmp = new System.Drawing.Bitmap(png))
		{
			w = bmp.Width;
			h = bmp.Height;
		}
		// Step per axis from the frame and the PNG size. The origin is the centre of the top-left
		// pixel, half a step in. Example: 1000 m over 2000 px gives a = 0.5 and X = minX + 0.25.
		double a = (maxX - minX) / w, e = (maxY - minY) / h;
		WorldFileTools.WriteWorldFiles(png, a, 0, 0, -e, minX + a / 2, maxY - e / 2);
	}
}
