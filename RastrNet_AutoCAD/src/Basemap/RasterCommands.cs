/*
 * Three licensed AutoCAD commands work with georeferenced rasters and their world files.
 * Rstr_Save_Wrd needs a saved drawing and uses a "<drawing name>_raster" folder beside it. It asks
 * how to treat raster files outside that folder, then lets WorldFileTools update world files and
 * relink or copy images. Rstr_Load_Wrd takes files from a multi-select dialog and maps world files
 * to their raster. It drops duplicates, reads world parameters and bounds, and inserts each raster
 * not already linked, with a group taken from its file name. Rstr_Frame_sv toggles IMAGEFRAME and
 * regenerates the view. Results go to the command line as counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Basemap
{
    public class RasterCommands
    {
        [CommandMethod("Rstr_Save_Wrd")]
        public void SaveWorldFiles()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            // With no active document the command ends without any message, since there is no
            // editor to write to.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            try
            {
                var dwgPath = doc.Database.Filename;
                // The raster folder is derived from the drawing's own path, so an empty or
                // relative Filename stops the command with a request to save first.
                if (string.IsNullOrEmpty(dwgPath) || !Path.IsPathRooted(dwgPath))
                {
                    ed.WriteMessage("\n⚠ Сохраните чертёж (QSAVE): world-файлы и копии растров привязываются к папке DWG.");
                    return;
                }
                // Папка растров чертежа — <DWG>_raster рядом с DWG.
                var dwgDir = Path.GetDirectoryName(dwgPath)!;
                // For example, C:\proj\site.dwg gives C:\proj\site_raster.
                var rasterDir = Path.Combine(dwgDir, Path.GetFileNameWithoutExtension(dwgPath) + "_raster");
                // CreateDirectory does nothing if the folder already exists, so the copy target is
                // always present before relinking.
                Directory.CreateDirectory(rasterDir);

                // An empty list ends the command here, so the prompt and relinking below only run
                // when there is at least one raster.
                var rasters = WorldFileTools.CollectRasterEntries(rasterDir);
                if (rasters.Count == 0)
                {
                    ed.WriteMessage("\n⚠ В чертеже нет растров с доступными файлами.");
                    return;
                }

                // The policy prompt appears only if at least one raster file lies outside the
                // drawing folder; otherwise the mode stays Ask.
                int outsideCount = 0;
                foreach (var r in rasters)
                    if (!r.IsInsideFolder) outsideCount++;

                var mode = WorldFileTools.CopyPolicy.Ask;
                if (outsideCount > 0)
                {
                    ed.WriteMessage($"\nФайлов растров ВНЕ папки чертежа: {outsideCount} из {rasters.Count}.");
                    var opts = new PromptKeywordOptions("\nКопировать в папку чертежа и перепривязать? [All/No/Ask] <Ask>: ");
                    // AllowNone lets a bare Enter return PromptStatus.None, which is mapped to the
                    // default Ask below.
                    opts.AllowNone = true;
                    opts.Keywords.Add("All");
                    opts.Keywords.Add("No");
                    opts.Keywords.Add("Ask");
                    opts.Keywords.Default = "Ask";

                    var pResult = ed.GetKeywords(opts);
                    // Cancel or any other status besides OK and None aborts without relinking
                    // anything.
                    if (pResult.Status != PromptStatus.OK && pResult.Status != PromptStatus.None)
                        return;

                    string choice = (pResult.Status == PromptStatus.None) ? "Ask" : pResult.StringResult;
                    // All maps to Copy, No to Keep, and anything else to Ask.
                    mode = choice == "All" ? WorldFileTools.CopyPolicy.Copy
                                           : choice == "No" ? WorldFileTools.CopyPolicy.Keep
                                                            : WorldFileTools.CopyPolicy.Ask;
                }

                // The four returned counts are only reported; this method takes no further action
                // based on them.
                var (updated, relinked, unchanged, skipped) = WorldFileTools.RelinkRasterImages(rasters, mode, rasterDir);
                ed.WriteMessage($"\n💾 World: обновлено {updated}, без изменений {unchanged}; скопировано и перепривязано {relinked}; пропущено {skipped}.");
                ed.WriteMessage($"\n   Папка растра чертежа: {rasterDir}");
            }
            catch (System.Exception ex)
            {
                // Any exception from the steps above is reported with the command name and not
                // rethrown, so AutoCAD keeps running.
                ed.WriteMessage("\n❌ Rstr_Save_Wrd: " + ex.Message);
            }
        }

        /// <summary>
        /// Rstr_Load_Wrd: loads rasters with world files picked in one file dialog (multi-select)
        /// and inserts each raster that is not yet in the drawing, with the group taken from its file name.
        /// </summary>
        [CommandMethod("Rstr_Load_Wrd")]
        public void LoadWorldFiles()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            var picked = new List<string>();
            using (var dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Title = "RastrNet: растры с world-файлами (мультивыбор, Ctrl+A — вся папка)";
                dlg.Filter = "Растры и world (*.png;*.tif;*.tiff;*.wld;*.pgw)|*.png;*.tif;*.tiff;*.wld;*.pgw|Все файлы (*.*)|*.*";
                // Папка предлагается <DWG>_raster (если есть).
                dlg.Multiselect = true;
                // CheckFileExists rejects typed names of missing files. RestoreDirectory puts the
                // process's current directory back after the dialog closes.
                dlg.CheckFileExists = true;
                dlg.RestoreDirectory = true;
                var dwgFile = doc.Database.Filename;
                // The raster folder is offered only when the drawing is saved and the folder
                // already exists; otherwise the dialog opens at its own default.
                if (!string.IsNullOrEmpty(dwgFile) && Path.IsPathRooted(dwgFile))
                {
                    var rasterDir = Path.Combine(Path.GetDirectoryName(dwgFile)!, Path.GetFileNameWithoutExtension(dwgFile) + "_raster");
                    if (Directory.Exists(rasterDir))
                        dlg.InitialDirectory = rasterDir;
                }
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    ed.WriteMessage("\n⚠ Выбор файлов отменён.");
                    return;
                }
                // Errors while reading FileNames are swallowed and blank entries are dropped. If
                // nothing survives, the single FileName on the next line serves as a fallback.
                try { if (dlg.FileNames != null) foreach (var fn in dlg.FileNames) { if (!string.IsNullOrWhiteSpace(fn)) picked.Add(fn); } } catch { }
                if (picked.Count == 0 && !string.IsNullOrWhiteSpace(dlg.FileName))
                    picked.Add(dlg.FileName);
            }
            ed.WriteMessage($"\n[LoadWrd v2] Выбрано файлов: {picked.Count}");
            RuntimeLog.WriteLine($"[LoadWrd] picked={picked.Count}");

            if (picked.Count == 0)
            {
                ed.WriteMessage("\n⚠ Диалог не вернул ни одного файла. Повторите и выделите PNG (или .wld/.pgw).");
                return;
            }

            // Дедуп по паре (png+world одного растра считаем один раз).
            var rasters = new List<WorldFileTools.RasterBounds>();
            // Duplicates are checked on the resolved raster path, ignoring case. Picking tile.png
            // and tile.pgw resolves both to tile.png, so the second counts as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int missingFile = 0, badSize = 0, dupSkipped = 0;
            foreach (var raw in picked)
            {
                string pngPath = ResolveRasterPath(raw);
                if (!seen.Add(pngPath)) { dupSkipped++; continue; }   // уже учли
                RuntimeLog.WriteLine($"[LoadWrd] file={pngPath} exists={File.Exists(pngPath)}");
                // A missing raster and a missing or unreadable world file both add to missingFile,
                // so the summary does not tell them apart.
                if (!File.Exists(pngPath)) { missingFile++; ed.WriteMessage($"\n ⚠ файл не найден: {pngPath}"); continue; }
                if (!WorldFileTools.TryReadWorldFile(pngPath, out var p))
                {
                    missingFile++;
                    ed.WriteMessage($"\n ⚠ нет/нечитаем world: {Path.GetFileName(pngPath)}");
                    RuntimeLog.WriteLine($"[LoadWrd] world NOT found/read for {pngPath}");
                    continue;
                }
                RuntimeLog.WriteLine($"[LoadWrd] world A={p[0]:R} D={p[1]:R} B={p[2]:R} E={p[3]:R} C={p[4]:R} F={p[5]:R}");
                try
                {
                    // If building the bounds throws, the raster is counted in badSize and skipped,
                    // and the loop goes on with the next file.
                    var item = WorldFileTools.ReadRasterBounds(pngPath, p);
                    rasters.Add(item);
                    ed.WriteMessage($"\n ✓ {Path.GetFileName(pngPath)}: рамка {item.MaxX - item.MinX:F2}×{item.MaxY - item.MinY:F2} м");
                }
                catch (System.Exception bex)
                {
                    badSize++;
                    ed.WriteMessage($"\n ⚠ {Path.GetFileName(pngPath)}: {bex.Message}");
                    RuntimeLog.WriteLine($"[LoadWrd] BuildItem fail {pngPath}: {bex.Message}");
                }
            }
            if (dupSkipped > 0)
                ed.WriteMessage($"\nℹ Дублей (png+world одного растра) пропущено: {dupSkipped}.");
            if (missingFile > 0) ed.WriteMessage($"\n⚠ Без world/не найдено: {missingFile}.");
            if (badSize > 0) ed.WriteMessage($"\n⚠ Отклонено по масштабу: {badSize}.");
            // Insertion starts only when at least one raster has valid bounds.
            if (rasters.Count == 0)
            {
                ed.WriteMessage("\n⚠ Ни один растр не подготовлен к вставке — смотрите строки выше и [LoadWrd] в логе.");
                return;
            }
            ed.WriteMessage($"\nГотово к вставке: {rasters.Count}. Группа — по имени файла автоматически.");

            // Insert each raster that is not yet in the drawing; unrecognised names go in without a group.
            int inserted = 0, alreadyIn = 0, ungrouped = 0;
            foreach (var item in rasters)
            {
                // A raster already linked in the drawing is skipped, so running the command again
                // does not insert it twice.
                if (WorldFileTools.IsRasterLinked(item.FilePath)) { alreadyIn++; continue; }
                // A null tag still leads to insertion, without a group; it only adds to the
                // ungrouped count.
                string? groupKey = WorldFileTools.DetectSourceTag(item.FilePath);
                if (groupKey == null)
                    ungrouped++;
                try
                {
                    // A failed insertion is reported and not counted, and the remaining rasters
                    // are still processed.
                    RasterInserter.InsertRaster(item.FilePath, item.MinX, item.MinY, item.MaxX, item.MaxY, groupKey);
                    inserted++;
                    ed.WriteMessage($"\n + {Path.GetFileName(item.FilePath)} → {groupKey ?? "без группы"}");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n ❌ {Path.GetFileName(item.FilePath)}: {ex.Message}");
                }
            }
            ed.WriteMessage($"\n🏁 Загружено: {inserted}; уже в чертеже: {alreadyIn}.");
            if (ungrouped > 0)
                ed.WriteMessage($"\n   Нестандартных имён: {ungrouped} — без группы (добавите вручную при желании).");
        }

        /// <summary>
        /// Если выбран world-файл (.wld/.pgw/.tfw/.jgw) — возвращает путь к растру рядом с ним, если он есть.
        /// </summary>
        private static string ResolveRasterPath(string picked)
        {
            try
            {
                var ext = Path.GetExtension(picked).ToLowerInvariant();
                // Any extension other than these four world-file extensions is returned unchanged.
                if (ext != ".wld" && ext != ".pgw" && ext != ".tfw" && ext != ".jgw")
                    return picked;
                var dir = Path.GetDirectoryName(picked) ?? "";
                // For D:\t\tile.pgw the stem is D:\t\tile, and the first existing file among .png,
                // .tif, .tiff, .jpg and .jpeg wins. If both tile.png and tile.tif exist, tile.png
                // is used.
                var stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(picked));
                foreach (var rext in new[] { ".png", ".tif", ".tiff", ".jpg", ".jpeg" })
                    if (File.Exists(stem + rext)) return stem + rext;
                // If no raster sits beside the world file, the world-file path itself is returned,
                // and the caller treats it as the raster path.
                return picked;
            }
            catch { return picked; }
        }

        /// <summary>
        /// Переключает IMAGEFRAME и перерисовывает чертёж.
        /// </summary>
        [CommandMethod("Rstr_Frame_sv")]
        public void RegenFrame()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // The returned mode is only echoed to the user.
            var mode = ImageFrameControl.ToggleImageFrame();
            ed.WriteMessage($"\n🖼 IMAGEFRAME: {mode}");
            // A failed regeneration is ignored, so the command does not end in an error after the
            // frame setting has already changed.
            try { ed.Regen(); } catch { }
        }
    }
}
