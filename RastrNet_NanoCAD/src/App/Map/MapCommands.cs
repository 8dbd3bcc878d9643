/*
 * Registers the plugin's CAD commands and the helpers they share. Each command fetches the active
 * document's editor, and most return silently unless LicenseGate.IsLicensed passes; they log a
 * section, then report success or the exception message with ✅/❌ prefixes. The AI command renders
 * a picked window to a PNG, shows a chat form, and draws the WKT in the reply as polylines by
 * mapping pixel coordinates through a six-number affine transform. The cleanup command sends each
 * selected key to a routine that erases grouped raster images, drawing settings records or world
 * files. AI provider settings live in a per-user JSON file, and map settings go through
 * MapSettingsStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using RastrNet.Core;
using RastrNet.Core.Settings;
using RastrNet.Ui;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Application = HostMgd.ApplicationServices.Application;

namespace App.Map
{
	using Document = HostMgd.ApplicationServices.Document;
	public partial class MapCommands
	{
		/// <summary>
		/// Подробный вывод всех сообщений в командную строку
		/// (переключается командой Rstr_Verbose, по умолчанию выключен).
		/// </summary>
		public static bool VerboseLogging = false;
		// ── AI provider settings persistence ────────────────────────────────
		private static AiChatSettings LoadAiSettings()
		{
			// A missing file, a parse failure or an IO error all fall through to the built-in
			// defaults below; failures are only logged.
			string path = GetAiSettingsPath();
			try
			{
				if (File.Exists(path))
				{
					string json = System.IO.File.ReadAllText(path);
					// A JSON literal null deserializes to null, which becomes a fresh settings
					// object without the defaults set below.
					return System.Text.Json.JsonSerializer.Deserialize<AiChatSettings>(json) ?? new AiChatSettings();
				}
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogLine("[Aiq] load settings fail: " + ex.Message);
			}
			// Defaults are a provider id, a base URL and a model name, set by method calls on a
			// new object. They are only returned here and reach disk only when SaveAiSettings
			// runs.
			AiChatSettings aiqSettings = new AiChatSettings();
			aiqSettings.ActiveProviderId("qwen");
			aiqSettings.BaseUrl("https://dashscope-intl.aliyuncs.com/compatible-mode/v1");
			aiqSettings.Model("qwen-vl-max");
			return aiqSettings;
		}

		/// <summary>
		/// Overwrites the file with the whole object as JSON. Any failure, including folder
		/// creation, is logged and swallowed, so the caller never sees an exception.
		/// </summary>
		private static void SaveAiSettings(AiChatSettings settings)
		{
			try
			{
				string path = GetAiSettingsPath();
				string directoryName = System.IO.Path.GetDirectoryName(path);
				// The RastrNet folder is created on first save, because WriteAllText fails when
				// the folder is missing.
				if (!string.IsNullOrEmpty(directoryName) && !System.IO.Directory.Exists(directoryName))
				{
					System.IO.Directory.CreateDirectory(directoryName);
				}
				string json = System.Text.Json.JsonSerializer.Serialize(settings);
				System.IO.File.WriteAllText(path, json);
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogLine("[Aiq] save settings fail: " + ex.Message);
			}
		}

		private static string GetAiSettingsPath()
		{
			// This per-user path is shared by load and save, so both always address the same file.
			return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RastrNet", "aiq-settings.json");
		}
		/// <summary>
		/// Rstr_Aiq_Settings: настройки AI-провайдера (сохраняются в
		/// %APPDATA%\RastrNet\aiq-settings.json). Требует активной лицензии.
		/// </summary>
		[CommandMethod("Rstr_Aiq_Settings")]
		public void ShowAiSettings()
		{
			// Null when no drawing is open. The command then does nothing, exactly as it does
			// without a license.
			Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null || !LicenseGate.IsLicensed())
			{
				return;
			}
			try
			{
				DiagnosticLog.LogSection("Run Rstr_Aiq_Settings");
				AiChatSettings aiqSettings = LoadAiSettings();
				// The form gets the loaded object and the same instance is saved on OK, so the
				// form's edits must land in that object before it closes.
				using (FrmAiqSettings frmAiqSettings = new FrmAiqSettings(aiqSettings))
				{
					// Shown as a host modal dialog when a document is active, otherwise as a plain
					// WinForms dialog.
					if (HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null)
					{
						Application.ShowModalDialog(frmAiqSettings);
					}
					else
					{
						frmAiqSettings.ShowDialog();
					}
					// Cancelling or closing the form leaves the settings file untouched.
					if (frmAiqSettings.DialogResult == DialogResult.OK)
					{
						SaveAiSettings(aiqSettings);
						editor.WriteMessage("\n✅ Настройки AI-провайдера сохранены.");
					}
				}
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogException("", ex);
				editor?.WriteMessage("\n❌ " + ex.Message);
			}
		}
		// ── Rstr_Aiq ─────────────────────────────────────────────────────────
		/// <summary>
		/// Rstr_Aiq: растры окна сводятся в base.png, FrmAiqChat спрашивает AI; по «Да» WKT ответа
		/// (пиксели base.png) рисуется полилиниями в координатах чертежа. Требует активной лицензии.
		/// </summary>
		[CommandMethod("Rstr_Aiq")]
		public void RunAiq()
		{
			Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null || !LicenseGate.IsLicensed())
			{
				return;
			}
			try
			{
				DiagnosticLog.LogSection("Run Rstr_Aiq");
				// Returns false when the user cancels, and nothing is built then. The two picked
				// corners go on as the window's opposite corners in drawing coordinates.
				if (WindowPicker.PickWindow(editor, out Point3d p1, out Point3d p2))
				{
					// Settings are reloaded on every run, so changes saved by Rstr_Aiq_Settings
					// apply at once.
					RunAiq(editor, p1.X, p1.Y, p2.X, p2.Y, LoadAiSettings());
				}
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogException("", ex);
				editor.WriteMessage("\n❌ " + ex.Message);
			}
		}

		/// <summary>
		/// Step order matters: BuildBaseMap writes the PNG first, its bytes, size, transform and
		/// path are packed into a texture for the chat form, and drawing happens only after an OK
		/// result.
		/// </summary>
		private static void RunAiq(Editor editor, double x1, double y1, double x2, double y2, AiChatSettings settings)
		{
			// Output goes under the temp folder in RastrNet\aiq. The returned coefficients map
			// pixels of that PNG to drawing coordinates and are reused by DrawWkt.
			ViewTransform view = BaseMapBuilder.BuildBaseMap(x1, y1, x2, y2, Path.Combine(Path.GetTempPath(), "RastrNet", "aiq"));
			App.Texture raster = new App.Texture();
			raster.SetData(File.ReadAllBytes(view.PngPath));
			raster.SetWidth(view.Width);
			raster.SetHeight(view.Height);
			raster.SetBounds(view.Coefficients);
			raster.SetPath(view.PngPath);
			using FrmAiqChat frmAiqChat = new FrmAiqChat(settings, raster);
			// Response is read after the dialog closes. The using declaration keeps the form alive
			// until the method ends.
			Application.ShowModalDialog(frmAiqChat);
			if (frmAiqChat.DialogResult == DialogResult.OK)
			{
				// The printed number is the count of polylines appended. It is zero when the reply
				// holds no parsable geometry.
				editor.WriteMessage("\n✅ AI: нарисовано полилиний: " + DrawWkt(Application.DocumentManager.MdiActiveDocument.Database, frmAiqChat.Response, view.Coefficients));
			}
		}

		/// <summary>Рисует WKT из ответа (пиксели base.png) полилиниями через геопреобразование GDAL <paramref name="geo"/>.</summary>
		private static int DrawWkt(Database db, string reply, double[] geo)
		{
			// All polylines go into one transaction committed at the end. An exception before
			// Commit disposes the transaction and discards every polyline from this call.
			int count = 0;
			using Transaction transaction = db.TransactionManager.StartTransaction();
			BlockTable blockTable = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
			BlockTableRecord space = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
			// Finds POLYGON or LINESTRING in any letter case, followed by a parenthesised run of
			// digits, signs, dots, commas, spaces, exponent letters and parentheses, so WKT
			// embedded in prose is picked out. The \b boundary means names such as MULTIPOLYGON do
			// not match.
			foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(reply ?? "", @"\b(?:POLYGON|LINESTRING)\s*\([-+\d\s.,()eE]*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
			{
				// A polygon yields one array per ring and a linestring yields a single array. Each
				// array interleaves x and y values.
				foreach (double[] ring in ParseWkt(match.Value, out bool closed))
				{
					int n = ring.Length / 2;
					// A closed ring whose last point repeats its first loses the duplicate,
					// because Closed already draws the closing segment. For example, 0 0, 10 0, 10
					// 10, 0 0 gives n = 4, which drops to 3 vertices.
					if (closed && n > 2 && ring[0] == ring[2 * n - 2] && ring[1] == ring[2 * n - 1])
					{
						n--;
					}
					Polyline polyline = new Polyline();
					for (int i = 0; i < n; i++)
					{
						double px = ring[2 * i], py = ring[2 * i + 1];
						// The affine transform follows GDAL order: X = g0 + px·g1 + py·g2 and Y =
						// g3 + px·g4 + py·g5. With geo = {1000, 0.5, 0, 2000, 0, -0.5}, pixel (10,
						// 20) lands at (1005, 1990). Zero bulge and widths give straight segments
						// with no width.
						polyline.AddVertexAt(i, new Point2d(geo[0] + px * geo[1] + py * geo[2], geo[3] + px * geo[4] + py * geo[5]), 0, 0, 0);
					}
					// Linestrings stay open. Every polygon ring, holes included, becomes its own
					// closed polyline.
					polyline.Closed = closed;
					space.AppendEntity(polyline);
					transaction.AddNewlyCreatedDBObject(polyline, true);
					count++;
				}
			}
			transaction.Commit();
			return count;
		}
		// ── Rstr_Cln ─────────────────────────────────────────────────────────
		/// <summary>
		/// Диалог выборочной очистки импортированных объектов: растры групп
		/// Nspd/FGISLK/Yandex/Google/RSTZ, записи настроек чертежа
		/// (RastrNet/MapLoad, ServiceLayers, RasterizeSettings, AiqSettings),
		/// мировые файлы .pgw/.jgw/.tfw/.wld; с опцией удаления файлов с диска.
		/// </summary>
		[CommandMethod("Rstr_Cln")]
		public void CleanRasters()
		{
			Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null || !LicenseGate.IsLicensed())
			{
				return;
			}
			try
			{
				DiagnosticLog.LogSection("");
				using FrmClean frmClean = new FrmClean();
				Application.ShowModalDialog(frmClean);
				// Cancelling the form erases nothing.
				if (frmClean.DialogResult != DialogResult.OK)
				{
					return;
				}
				int total = 0;
				// Keys run in the form's order. A failure in one key is logged inside CleanKey and
				// the loop goes on.
				foreach (string selectedKey in frmClean.SelectedKeys)
				{
					// One delete-from-disk flag is passed for every key, but only the raster
					// groups read it.
					int removed = CleanKey(selectedKey, frmClean.DeleteFilesFromDisk);
					DiagnosticLog.LogLine($"[Clean] {selectedKey}: removed {removed}");
					total += removed;
				}
				// The total mixes erased images, erased records and deleted world files.
				editor.WriteMessage($"\n✅ Очистка завершена: обработано {total} элементов.");
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogException("", ex);
				editor.WriteMessage("\n❌ " + ex.Message);
			}
		}

		/// <summary>
		/// Очистка одного выбранного ключа. key: "rasters:&lt;svc&gt;" (svc=nspd|fgislk|
		/// yandex|google|rstrz), "xrec:&lt;key&gt;", "worldfiles".
		/// Возвращает кол-во затронутых.
		/// </summary>
		private void CleanKey(string key, bool deleteFiles, ref int removed)
		{
			// Reset first so that every early return reports zero. Keys are dispatched by prefix,
			// and any key matching no branch leaves the count at zero.
			removed = 0;
			Document mdiActiveDocument = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			if (mdiActiveDocument == null)
			{
				return;
			}
			Database database = mdiActiveDocument.Database;
			try
			{
				string appId;
				// Ordinal comparison, so the prefix must be lower case exactly as written.
				if (key.StartsWith("rasters:", System.StringComparison.Ordinal))
				{
					switch (key.Substring("rasters:".Length))
					{
						case "nspd":
							appId = "RSTR_NSPD";
							break;
						case "fgislk":
							appId = "RSTR_FGISLK";
							break;
						case "yandex":
							appId = "RSTR_YANDEX";
							break;
						case "google":
							appId = "RSTR_GOOGLE";
							break;
						case "rstrz":
							appId = "RSTR_RSTZ";
							break;
						// An unknown service name returns zero instead of erasing anything.
						default:
							appId = null;
							break;
					}
					if (appId == null)
					{
						return;
					}
					removed = EraseGroupRasters(database, appId, deleteFiles);
				}
				else if (key.StartsWith("xrec:", System.StringComparison.Ordinal))
				{
					removed = EraseSettingsRecord(database, key.Substring("xrec:".Length));
				}
				else if (key == "worldfiles")
				{
					removed = DeleteWorldFiles(mdiActiveDocument);
				}
			}
			catch (System.Exception ex)
			{
				// The exception is swallowed. removed keeps the value it had before the throw,
				// which is zero when the called routine itself threw.
				DiagnosticLog.LogLine("[Clean] " + key + " fail: " + ex.Message);
			}
		}

		/// <summary>
		/// Wraps the ref overload so CleanRasters can use the count as a return value.
		/// </summary>
		private int CleanKey(string key, bool deleteFiles)
		{
			int removed = 0;
			CleanKey(key, deleteFiles, ref removed);
			return removed;
		}
		// ── Rstr_Map_Settings ────────────────────────────────────────────────
		/// <summary>
		/// Диалог настроек загрузки карт.
		/// </summary>
		[CommandMethod("Rstr_Map_Settings")]
		public void ShowMapSettings()
		{
			if (!LicenseGate.IsLicensed())
			{
				return;
			}
			// The form opens on the provider that was used last, taken from the stored settings.
			MapLoadSettings mapLoadSettings = MapSettingsStore.LoadMapSettings();
			using MapLoadForm frmMapLoad = new MapLoadForm(mapLoadSettings, mapLoadSettings.LastProvider);
			// Shown with ShowDialog directly rather than as a host modal dialog, and without an
			// editor check. The editor is looked up only to print the confirmation.
			if (frmMapLoad.ShowDialog() == DialogResult.OK)
			{
				// Settings are saved only on OK, from the values the form returns.
				MapSettingsStore.SaveMapSettings(frmMapLoad.Settings());
				Editor editor = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
				if (editor != null)
				{
					editor.WriteMessage("\n✅ Настройки карты сохранены в чертёж.");
				}
			}
		}

		private static void WriteEditorLine(Editor editor, string message)
		{
			// A null editor or message is a no-op.
			if (editor == null || message == null) return;
			string line = '\n' + message;
			// The first attempt doubles every %. If WriteMessage throws, the second attempt also
			// turns braces into parentheses, so "50% {a}" is written as "50%% (a)". If both
			// attempts fail, the line is dropped silently.
			try { editor.WriteMessage(line.Replace(@"%", @"%%")); return; } catch { }
			try { editor.WriteMessage(line.Replace(@"{", @"(").Replace(@"}", @")").Replace(@"%", @"%%")); } catch { }
		}
		// ── Rstr_License_Diag ────────────────────────────────────────────────
		/// <summary>
		/// Диагностика лицензии (команда Rstr_License_Diag):
		/// состояние гейта, ключ, маркер Balalaika, whitelist Shaverma, Medved.
		/// </summary>
		[CommandMethod("Rstr_License_Diag")]
		public void LicenseDiag()
		{
			// Runs without the license check, so it can report license state even when unlicensed.
			Editor editor = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null)
			{
				return;
			}
			editor.WriteMessage("\n=== ЛИЦЕНЗИЯ: ДИАГНОСТИКА ===");
			editor.WriteMessage("\nГейт: " + LicenseGate.DescribeState());
			string text = LicenseGate.KeyFilePath();
			editor.WriteMessage("\nКлюч: " + text);
			// Shows whether the key file exists at the path the gate uses.
			editor.WriteMessage("\nФайл существует: " + System.IO.File.Exists(text));
			bool flag = false;
			try
			{
				// An exception is printed and the flag stays false, so the IsRegistered line is
				// always written.
				flag = new RegistrationKeyStore().b();
			}
			catch (System.Exception ex)
			{
				editor.WriteMessage("\nIsRegistered EXCEPTION: " + ex.Message);
			}
			editor.WriteMessage("\nIsRegistered = " + flag);
			// LastGroupName is printed only as its length, and 0 when it is null.
			editor.WriteMessage("\nBalalaika=" + SessionState.HasPendingChanges + "  Shaverma.len=" + (SessionState.LastGroupName?.Length ?? 0) + "  Medved=" + SessionState.PendingCount);
			editor.WriteMessage("\nIsAutocad=" + SessionState.AutoCadMode + "  NativeMethods.IsAutoCAD=" + global::RastrNet.Core.NativeMethods.IsAutoCAD);
			editor.WriteMessage("\nАнти-отладка обойдена: " + global::RastrNet.Core.NativeMethods.AntiDebugBypassActive);		editor.WriteMessage("\n==============================");
		}
		// ── вспомогательные ─────────────────────────────────────────────────
		private static string GetAssemblyLocation(Assembly assembly)
		{
			try
			{
				// Location is empty for assemblies loaded from bytes, which is reported as
				// "(in-memory)". Any exception becomes "(n/a)".
				return string.IsNullOrEmpty(assembly.Location) ? "(in-memory)" : assembly.Location;
			}
			catch
			{
				return "(n/a)";
			}
		}

		private static string ComputeFileHash(string path)
		{
			try
			{
				using System.Security.Cryptography.SHA256 sHA = System.Security.Cryptography.SHA256.Create();
				using System.IO.FileStream inputStream = System.IO.File.OpenRead(path);
				// BitConverter gives uppercase hex pairs joined by dashes. With the dashes
				// removed, the first 12 characters (6 bytes) of the SHA-256 remain. A missing or
				// unreadable file returns "(n/a)".
				return System.BitConverter.ToString(sHA.ComputeHash(inputStream)).Replace("-", "").Substring(0, 12);
			}
			catch
			{
				return "(n/a)";
			}
		}

		private static string[] GetSubdirectories(string path)
		{
			try
			{
				// A missing or inaccessible folder yields an empty array instead of an exception.
				return System.IO.Directory.GetDirectories(path);
			}
			catch
			{
				return new string[0];
			}
		}

		private static List<double[]> ParseWkt(string wkt, out bool isPolygon)
		{
			// For "POLYGON((0 0,4 0,4 4,0 0),(1 1,2 1,2 2,1 1))", the text between the outer
			// parentheses goes to SplitRings and comes back as two rings. For "LINESTRING(0 0, 5
			// 5)", the single body "0 0, 5 5" is used.
			isPolygon = false;
			List<double[]> result = new List<double[]>();
			try
			{
				wkt = wkt.Trim();
				int start = wkt.IndexOf('(');
				if (start < 0)
				{
					return result;
				}
				string type = wkt.Substring(0, start).Trim().ToUpperInvariant();
				// Parentheses and spaces are trimmed from both ends only. A linestring thus loses
				// its one pair, while a polygon's inner separators stay.
				string body = wkt.Substring(start).Trim('(', ')', ' ');
				// Any type other than POLYGON, LINESTRING included, is treated as one open line.
				isPolygon = type == "POLYGON";
				int end = wkt.LastIndexOf(')');
				// For polygons, the outer pair is cut by position, using the last ')' in the text.
				// The trimmed body is the fallback when no closing parenthesis follows the opening
				// one.
				List<string> rings = ((!isPolygon) ? new List<string> { body } : SplitRings(end > start ? wkt.Substring(start + 1, end - start - 1) : body));
				foreach (string item in rings)
				{
					List<double> pts = new List<double>();
					// Commas separate points and spaces separate coordinates. A pair with fewer
					// than two numbers, or with values that do not parse, is skipped silently, and
					// values after the second, such as Z, are ignored.
					string[] pairs = item.Split(',');
					foreach (string pair in pairs)
					{
						string[] parts = pair.Trim().Split(new char[1] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
						double x;
						double y;
						// Invariant culture makes dot decimals parse in any locale. Float allows
						// signs and exponents such as 1e3.
						if (parts.Length >= 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
						{
							pts.Add(x);
							pts.Add(y);
						}
					}
					// Rings with fewer than two points are dropped, so callers never get an array
					// shorter than four values.
					if (pts.Count >= 4)
					{
						result.Add(pts.ToArray());
					}
				}
			}
			catch
			{
			}
			// When an exception occurs, the rings parsed before it are still returned.
			return result;
		}

		private static List<string> SplitRings(string body)
		{
			List<string> rings = new List<string>();
			// depth counts open parentheses. start marks where the current top-level group's text
			// begins, and -1 means no group is open.
			int depth = 0;
			int start = -1;
			for (int i = 0; i < body.Length; i++)
			{
				if (body[i] == '(')
				{
					if (depth == 0)
					{
						start = i + 1;
					}
					depth++;
				}
				else if (body[i] == ')')
				{
					depth--;
					if (depth == 0 && start >= 0)
					{
						// Only top-level groups become rings, so "(0 0,1 0),(2 2,3 3)" gives "0
						// 0,1 0" and "2 2,3 3". Text outside parentheses is ignored.
						rings.Add(body.Substring(start, i - start));
						start = -1;
					}
				}
			}
			// A body with no parenthesised group, such as "0 0,1 0,1 1", becomes one ring.
			if (rings.Count == 0 && body.Length > 0)
			{
				rings.Add(body);
			}
			return rings;
		}

		private static int GetLayerColor(string name, int fallback)
		{
			try
			{
				Document mdiActiveDocument = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
				if (mdiActiveDocument == null)
				{
					return fallback;
				}
				using Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction();
				LayerTable layerTable = (LayerTable)transaction.GetObject(mdiActiveDocument.Database.LayerTableId, OpenMode.ForRead);
				if (layerTable.Has(name))
				{
					System.Drawing.Color colorValue = ((LayerTableRecord)transaction.GetObject(layerTable[name], OpenMode.ForRead)).Color.ColorValue;
					transaction.Commit();
					// The colour is packed as 0xRRGGBB: R=255, G=128, B=0 gives 16744448. A
					// missing layer, no open document or any error returns the fallback instead.
					return colorValue.R << 16 | colorValue.G << 8 | colorValue.B;
				}
				transaction.Commit();
			}
			catch
			{
			}
			return fallback;
		}

		private static double GetLayerLineWeight(string name)
		{
			try
			{
				Document mdiActiveDocument = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
				if (mdiActiveDocument == null)
				{
					return 0.3;
				}
				using Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction();
				LayerTable layerTable = (LayerTable)transaction.GetObject(mdiActiveDocument.Database.LayerTableId, OpenMode.ForRead);
				if (layerTable.Has(name))
				{
					// The line-weight value is in hundredths of a millimetre, so 25 becomes 0.25.
					int lineWeight = (int)((LayerTableRecord)transaction.GetObject(layerTable[name], OpenMode.ForRead)).LineWeight;
					transaction.Commit();
					// Zero and negative values, such as the special by-layer or default weights,
					// fall through to the 0.3 default.
					if (lineWeight > 0)
					{
						return lineWeight / 100.0;
					}
				}
				transaction.Commit();
			}
			catch
			{
			}
			return 0.3;
		}

		private static void AppendCrashLog(string line)
		{
			// Errors are swallowed, so crash logging can never break the caller.
			try
			{
				CrashLogger.AppendLog(line);
			}
			catch
			{
			}
		}
		// ── Rstr_Rstz_sv ─────────────────────────────────────────────────────
		[CommandMethod("Rstr_Rstz_sv")]
		public void ToggleRasterizeGroup()
		{
			Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null || !LicenseGate.IsLicensed())
			{
				return;
			}
			try
			{
				DiagnosticLog.LogSection("");
				// ProcessGroup goes through ToggleGroup, which maps "Rstrz" to the RSTR_RSTZ
				// group.
				ProcessGroup("Rstrz");
				try
				{
					// The regen refreshes the display after the toggle. A failure here is ignored
					// so the toggle still counts as done.
					editor.Regen();
				}
				catch
				{
				}
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogException("", ex);
				editor.WriteMessage("\n❌ " + ex.Message);
			}
		}

		/// <summary>
		/// Переключает группу растров: "Rstrz" соответствует RSTR_RSTZ,
		/// остальные имена передаются как есть.
		/// </summary>
		private void ToggleGroup(string target)
		{
			// The comparison ignores case, so "rstrz" also maps to RSTR_RSTZ.
			RasterGroupManager.ToggleAndSelect(target.Equals("Rstrz", System.StringComparison.OrdinalIgnoreCase) ? "RSTR_RSTZ" : target);
		}

		private void ProcessGroup(string target)
		{
			ToggleGroup(target);
		}
		// ── Rstr_Rstz_Diag — диагностика: грид и слои с геометрией ──
		/// <summary>
		/// Диагностика растеризатора: грид из пригодных растров ModelSpace
		/// и список слоёв с геометрией.
		/// </summary>
		[CommandMethod("Rstr_Rstz_Diag")]
		public void RasterizeDiag()
		{
			// Like the license diagnostic, this runs without the license check.
			Editor editor = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null)
			{
				return;
			}
			try
			{
				editor.WriteMessage("\n=== RSTR_RSTZ DIAG ===");
				// The null-coalescing operator guards against a null from GetDirectoryName.
				string directoryName = System.IO.Path.GetDirectoryName(typeof(MapCommands).Assembly.Location) ?? "";
				editor.WriteMessage("\nplugindir: " + directoryName);
				editor.WriteMessage("\nmap log  : " + DiagnosticLog.GetLogPath());
				GridInspector analyzer = new GridInspector();
				double[] geo;
				string axisDiag;
				// Only the origin and pixel sizes (indices 0, 1, 3 and 5) are printed. The
				// rotation terms at indices 2 and 4 are not shown.
				if (analyzer.TryDetectGrid(out var w, out var h, out geo, out axisDiag))
				{
					editor.WriteMessage($"\ngrid: {w}x{h}");
					editor.WriteMessage($"\n  X0={geo[0]:F3}  pxW={geo[1]:F6}  Y0={geo[3]:F3}  pxH={geo[5]:F6}");
				}
				else
				{
					editor.WriteMessage("\ngrid: НЕ ОПРЕДЕЛЕНА (нет пригодных растров в ModelSpace)");
				}
				IReadOnlyList<string> layers = analyzer.DiagLayers();
				editor.WriteMessage($"\nlayers with geometry: {layers.Count}");
				foreach (string item in layers)
				{
					editor.WriteMessage("\n  " + item);
				}
				editor.WriteMessage("\n" + analyzer.DiagLastGrid());
				editor.WriteMessage("\n======================");
			}
			catch (System.Exception ex)
			{
				editor.WriteMessage("\n❌ " + ex.Message);
			}
		}
		// ── Rstr_Nspd ────────────────────────────────────────────────────────
		/// <summary>
		/// Интерактивная загрузка карт НСПД.
		/// </summary>
		[CommandMethod("Rstr_Nspd")]
		public void ShowNspdMap()
		{
			if (!LicenseGate.IsLicensed())
			{
				return;
			}
			// The four map loaders differ only in the MapService value they pass to RunMapLoad.
			RunMapLoad(global::RastrNet.Core.Map.MapService.Default);
		}
		// ── Rstr_Fgislk ──────────────────────────────────────────────────────
		/// <summary>
		/// Интерактивная загрузка слоёв ФГИС ЛК.
		/// </summary>
		[CommandMethod("Rstr_Fgislk")]
		public void ShowFgislkMap()
		{
			if (!LicenseGate.IsLicensed())
			{
				return;
			}
			RunMapLoad(global::RastrNet.Core.Map.MapService.Alternative);
		}
		// ── Rstr_Yandex ──────────────────────────────────────────────────────
		/// <summary>
		/// Интерактивная загрузка подложки/выбранных слоёв Яндекс.Карт.
		/// </summary>
		[CommandMethod("Rstr_Yandex")]
		public void ShowYandexMap()
		{
			if (!LicenseGate.IsLicensed())
			{
				return;
			}
			RunMapLoad(global::RastrNet.Core.Map.MapService.Primary);
		}
		// ── Rstr_Google ──────────────────────────────────────────────────────
		/// <summary>
		/// Интерактивная загрузка подложки/выбранных слоёв Google Карт.
		/// </summary>
		[CommandMethod("Rstr_Google")]
		public void ShowGoogleMap()
		{
			if (!LicenseGate.IsLicensed())
			{
				return;
			}
			RunMapLoad(global::RastrNet.Core.Map.MapService.Secondary);
		}

		/// <summary>Слой загружается тайлами web-карты — если его тип Kind
		/// равен TMS.</summary>
		private static bool IsTileLayer(global::RastrNet.Core.Map.CustomWmsLayer layer)
		{
			// The comparison ignores case, so "tms" also counts. A null Kind returns false.
			return string.Equals(layer.Kind, "TMS", System.StringComparison.OrdinalIgnoreCase);
		}
		// ── Rstr_Verbose: переключение подробного лога в командную строку ──
		/// <summary>
		/// Rstr_Verbose — переключить подробный пошаговый вывод в
		/// командную строку (по умолчанию выключен).
		/// </summary>
		[CommandMethod("Rstr_Verbose")]
		public void ToggleVerbose()
		{
			// The static flag flips for the whole session and is not persisted.
			VerboseLogging = !VerboseLogging;
			Editor editor = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor != null)
			{
				editor.WriteMessage(VerboseLogging ? "\n?? Подробный вывод ВКЛЮЧЁН (все сообщения в командную строку)" : "\n?? Тихий режим: в командной строке только важное, подробности в RastrNet_Map_runtime.log");
			}
		}
		// ── Rstr_Native_Diag: проверка нативной библиотеки ──
		/// <summary>
		/// Rstr_Native_Diag — вывод диагностики нативной библиотеки.
		/// </summary>
		[CommandMethod("Rstr_Native_Diag")]
		public void NativeDiag()
		{
			Editor editor = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
			if (editor == null)
			{
				return;
			}
			editor.WriteMessage("\n=== НАТИВНАЯ БИБЛИОТЕКА ===");
			// Multi-line output is split on \n and any trailing \r is dropped, so CRLF text prints
			// cleanly. Each line goes through WriteEditorLine, which deals with % and braces.
			foreach (string line in global::RastrNet.Core.NativeMethods.Diag().Split('\n'))
			{
				WriteEditorLine(editor, line.TrimEnd('\r'));
			}
			editor.WriteMessage("\n===========================");
		}

		/// <summary>
		/// Пишет сообщение в лог; в командную строку — только важные
		/// сообщения или всё, если включён подробный вывод.
		/// </summary>
		internal static void LogMessage(Editor editor, string message)
		{
			// The message is always written to the log file first, even when there is no editor.
			DiagnosticLog.LogLine(message);
			if (editor == null || message == null)
			{
				return;
			}
			string text = message.TrimStart();
			// The prefixes are checked after leading whitespace is trimmed. So "  ❌ timeout"
			// reaches the command line, while a progress line such as "tile 3/10" appears only in
			// verbose mode.
			bool important = text.StartsWith("✅") || text.StartsWith("❌") || text.StartsWith("Готово") || text.StartsWith("PIPELINE FAIL") || text.StartsWith("Не удалось") || text.StartsWith("Не выбран") || text.StartsWith("Нет URL") || text.StartsWith("Нет файла") || text.StartsWith("Reproject FAIL") || text.StartsWith("Окно слишком большое") || text.StartsWith("Превышен лимит");
			if (VerboseLogging || important)
			{
				WriteEditorLine(editor, message);
			}
		}

		/// <summary>
		/// Удаляет растры группы, перечисленные в словаре RASTRNET_GROUPS,
		/// и очищает запись группы. При deleteFiles — удаляет и файлы растров
		/// вместе с их мировыми файлами.
		/// </summary>
		private static int EraseGroupRasters(Database db, string appId, bool deleteFiles)
		{
			int removed = 0;
			Document mdiActiveDocument = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			if (mdiActiveDocument == null)
			{
				return 0;
			}
			// The case-insensitive set means a file referenced by several images is recorded and
			// deleted only once.
			System.Collections.Generic.HashSet<string> files = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
			// The document is locked around the transaction because it writes to the drawing.
			using (mdiActiveDocument.LockDocument())
			{
				using (Transaction transaction = db.TransactionManager.StartTransaction())
				{
					List<ObjectId> list = new List<ObjectId>();
					DBDictionary nod = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
					if (nod.Contains("RASTRNET_GROUPS"))
					{
						DBDictionary groups = (DBDictionary)transaction.GetObject(nod.GetAt("RASTRNET_GROUPS"), OpenMode.ForRead);
						if (groups.Contains(appId))
						{
							Xrecord xrecord = (Xrecord)transaction.GetObject(groups.GetAt(appId), OpenMode.ForRead);
							if (xrecord.Data != null)
							{
								ResultBufferEnumerator enumerator = xrecord.Data.GetEnumerator();
								while (enumerator.MoveNext())
								{
									TypedValue current = enumerator.Current;
									// Only hard pointer entries holding ObjectIds are collected;
									// other entries in the group record are ignored.
									if (current.TypeCode == (int)DxfCode.HardPointerId && current.Value is ObjectId id)
									{
										list.Add(id);
									}
								}
							}
						}
					}
					foreach (ObjectId rasterId in list)
					{
						// Null or invalid ids are skipped.
						if (!(rasterId == ObjectId.Null) && rasterId.IsValid)
						{
							try
							{
								// Entries that are not raster images, or are already erased, are
								// skipped. Each image sits in its own try block, so one failure
								// does not stop the rest.
								if (!(transaction.GetObject(rasterId, OpenMode.ForWrite) is RasterImage rasterImage) || rasterImage.IsErased)
								{
									continue;
								}
								if (deleteFiles)
								{
									try
									{
										// The file name is read from the image definition before
										// the image is erased.
										if (transaction.GetObject(rasterImage.ImageDefId, OpenMode.ForRead) is RasterImageDef rasterImageDef && !string.IsNullOrEmpty(rasterImageDef.ActiveFileName))
										{
											files.Add(rasterImageDef.ActiveFileName);
										}
									}
									catch
									{
									}
								}
								rasterImage.Erase();
								removed++;
							}
							catch
							{
							}
						}
					}
					// The group record is emptied rather than removed, and only when it listed at
					// least one id.
					if (list.Count > 0)
					{
						try
						{
							DBDictionary nodForWrite = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
							if (nodForWrite.Contains("RASTRNET_GROUPS"))
							{
								DBDictionary groupsForWrite = (DBDictionary)transaction.GetObject(nodForWrite.GetAt("RASTRNET_GROUPS"), OpenMode.ForWrite);
								if (groupsForWrite.Contains(appId))
								{
									Xrecord groupRecord = (Xrecord)transaction.GetObject(groupsForWrite.GetAt(appId), OpenMode.ForWrite);
									groupRecord.Data = new ResultBuffer();
								}
							}
						}
						catch
						{
						}
					}
					transaction.Commit();
				}
			}
			// Files are deleted only after the transaction has committed and the lock is released.
			// The returned count covers erased images, not deleted files.
			if (deleteFiles)
			{
				foreach (string file in files)
				{
					try
					{
						if (System.IO.File.Exists(file))
						{
							System.IO.File.Delete(file);
							// Sibling world files are found by changed extension: a.png yields
							// a.pgw, a.jgw, a.tfw and a.wld. They are looked for only when the
							// raster file itself existed.
							foreach (string ext in new string[4] { ".pgw", ".jgw", ".tfw", ".wld" })
							{
								string path = System.IO.Path.ChangeExtension(file, ext);
								try
								{
									if (System.IO.File.Exists(path))
									{
										System.IO.File.Delete(path);
									}
								}
								catch
								{
								}
							}
						}
					}
					catch (System.Exception ex)
					{
						DiagnosticLog.LogLine("[Clean] delete file fail '" + file + "': " + ex.Message);
					}
				}
			}
			return removed;
		}

		private static int EraseSettingsRecord(Database db, string which)
		{
			string ns;
			string key;
			// Short names map to entries under the RastrNet dictionary. An unknown name returns 0
			// without opening a transaction.
			switch (which)
			{
				case "mapload":
					ns = "RastrNet";
					key = "MapLoad";
					break;
				case "svclayers":
					ns = "RastrNet";
					key = "ServiceLayers";
					break;
				case "rstrz":
					ns = "RastrNet";
					key = "RasterizeSettings";
					break;
				case "aiq":
					ns = "RastrNet";
					key = "AiqSettings";
					break;
				default:
					return 0;
			}
			int result = 0;
			Document mdiActiveDocument = global::HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			if (mdiActiveDocument == null)
			{
				return 0;
			}
			using (mdiActiveDocument.LockDocument())
			{
				using Transaction transaction = db.TransactionManager.StartTransaction();
				DBDictionary nod = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
				if (nod.Contains(ns))
				{
					// The parent dictionary is opened for write so its child entry can be erased.
					DBDictionary root = (DBDictionary)transaction.GetObject(nod.GetAt(ns), OpenMode.ForWrite);
					if (root.Contains(key))
					{
						transaction.GetObject(root.GetAt(key), OpenMode.ForWrite).Erase();
						// The result is 0 or 1, since at most one record is erased.
						result = 1;
					}
				}
				transaction.Commit();
			}
			return result;
		}

		private static int DeleteWorldFiles(Document doc)
		{
			// A drawing name without a folder part, or a folder that does not exist, returns 0.
			if (doc == null || string.IsNullOrEmpty(doc.Name))
			{
				return 0;
			}
			string directoryName = global::System.IO.Path.GetDirectoryName(doc.Name);
			if (string.IsNullOrEmpty(directoryName))
			{
				return 0;
			}
			if (!System.IO.Directory.Exists(directoryName))
			{
				return 0;
			}
			int result = 0;
			try
			{
				string[] array = new string[4] { "*.pgw", "*.jgw", "*.tfw", "*.wld" };
				// Searches the drawing's folder and a sibling "<name>_raster" folder, so
				// C:\p\site.dwg covers C:\p and C:\p\site_raster. Subfolders are not searched.
				foreach (string folder in new[] { directoryName, System.IO.Path.Combine(directoryName, System.IO.Path.GetFileNameWithoutExtension(doc.Name) + "_raster") })
				foreach (string searchPattern in array)
				{
					string[] files = System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder, searchPattern) : new string[0];
					foreach (string text in files)
					{
						try
						{
							System.IO.File.Delete(text);
							// Only files that were actually deleted are counted. Files that cannot
							// be deleted are skipped silently.
							result++;
						}
						catch
						{
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				DiagnosticLog.LogLine("[Clean] worldfiles scan fail: " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Exposes a raw window handle through IWin32Window, the owner type WinForms dialogs
		/// accept. It only stores and returns the handle.
		/// </summary>
		private sealed class WindowHandleWrapper : IWin32Window
		{
			private readonly nint handle;

			public nint Handle
			{
				get
				{
					return handle;
				}
			}

			public WindowHandleWrapper(nint hwnd)
			{
				handle = hwnd;
			}
		}
	}
}
