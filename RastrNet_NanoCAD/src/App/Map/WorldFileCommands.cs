/*
 * Provides commands that write world files for the drawing's rasters, load rasters from world
 * files into their exact frames, and toggle IMAGEFRAME. Rstr_Save_Wrd builds the "<DWG
 * name>_raster" folder next to the saved drawing and collects rasters through RasterWorldService.
 * It asks how to treat files outside that folder, then hands everything to RelinkRasters and
 * prints its counters. Rstr_Load_Wrd works in two passes. The first maps each picked file to a
 * raster path, drops duplicates, reads the world file and computes the extent. The second inserts
 * each extent the drawing does not already link. Problems with a single file are counted and
 * reported and never stop the batch.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Teigha.Runtime;
using PS = HostMgd.ApplicationServices.Application;
using HostMgd.EditorInput;
using HostMgd.ApplicationServices;

namespace App.Map
{
    using Document = HostMgd.ApplicationServices.Document;
    /// <summary>
    ///   КОМАНДЫ ПРИВЯЗКИ И УСТАНОВКИ РАМОК
    ///   
    ///   ▶ Rstr_Save_Wrd   — для растров текущего чертежа пишет world-файлы
    ///                       в папку &lt;имя DWG&gt;_raster; файлы вне неё можно
    ///                       скопировать туда и перепривязать.
    ///   ▶ Rstr_Load_Wrd   — диалог мультивыбора PNG/world; каждый растр с world
    ///                       вставляется ровно в заданную рамку. Группа — по
    ///                       имени файла. Дубли (png+world одного растра) пропускаются.
    ///   ▶ Rstr_Frame_sv   — переключить IMAGEFRAME (рамки растров видны).
    /// </summary>
    public class WorldFileCommands
    {
        [CommandMethod("Rstr_Save_Wrd")]
        public void SaveWorldFiles()
        {
            if (!LicenseGate.IsLicensed()) return;
            Document doc = PS.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            try
            {
                string dwgPath = doc.Database.Filename;
                // An unsaved drawing has an empty or unrooted Filename, so no folder can be
                // derived from it.
                if (string.IsNullOrEmpty(dwgPath) || !Path.IsPathRooted(dwgPath))
                {
                    ed.WriteMessage("\n⚠ Сохраните чертёж (QSAVE): world-файлы и копии растров привязываются к папке DWG.");
                    return;
                }
                // For example, C:\proj\plan.dwg gives C:\proj\plan_raster.
                string folder = Path.Combine(Path.GetDirectoryName(dwgPath),
                    Path.GetFileNameWithoutExtension(dwgPath) + "_raster");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(folder);

                List<RasterWorldService.RasterCandidate> infos = RasterWorldService.CollectRasters(folder);
                if (infos.Count == 0)
                {
                    ed.WriteMessage("\n⚠ В чертеже нет растров с доступными файлами.");
                    return;
                }

                int outsideCount = 0;
                foreach (RasterWorldService.RasterCandidate candidate in infos) if (!candidate.IsInFolder) outsideCount++;
                // Prompt remains the policy when every raster is already inside the folder,
                // because no question is asked in that case.
                RasterWorldService.CopyPolicy mode = RasterWorldService.CopyPolicy.Prompt;
                if (outsideCount > 0)
                {
                    ed.WriteMessage("\nФайлов растров ВНЕ папки чертежа: " + outsideCount + " из " + infos.Count + ".");
                    PromptKeywordOptions pko = new PromptKeywordOptions(
                        "\nКопировать в папку чертежа и перепривязать? [All/No/Ask] <Ask>: ");
                    pko.AllowNone = true; pko.Keywords.Add("All"); pko.Keywords.Add("No"); pko.Keywords.Add("Ask");
                    pko.Keywords.Default = "Ask";
                    PromptResult pr = ed.GetKeywords(pko);
                    // Enter returns None and counts as the default Ask. Cancel or any other status
                    // ends the command before relinking.
                    if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
                    string k = pr.Status == PromptStatus.None ? "Ask" : pr.StringResult;
                    // The keywords map as follows: All becomes Always, No becomes Never, and
                    // anything else becomes Prompt.
                    mode = k == "All" ? RasterWorldService.CopyPolicy.Always : (k == "No" ? RasterWorldService.CopyPolicy.Never : RasterWorldService.CopyPolicy.Prompt);
                }

                var res = RasterWorldService.RelinkRasters(infos, mode, folder);
                // The message labels the tuple items: Item1 is updated, Item3 is unchanged, Item2
                // is copied and relinked, and Item4 is skipped.
                ed.WriteMessage($"\n💾 World: обновлено {res.Item1}, без изменений {res.Item3}; скопировано и перепривязано {res.Item2}; пропущено {res.Item4}.");
                ed.WriteMessage("\n   Папка растра чертежа: " + folder);
            }
            catch (System.Exception ex)
            {
                // Any exception in the command ends it with this single message.
                ed.WriteMessage("\n❌ Rstr_Save_Wrd: " + ex.Message);
            }
        }

        [CommandMethod("Rstr_Load_Wrd")]
        public void LoadWorldFiles()
        {
            if (!LicenseGate.IsLicensed()) return;
            Document doc = PS.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            List<string> files = new List<string>();

            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog() { Title = "RastrNet: растры с world-файлами (мультивыбор, Ctrl+A — вся папка)", Filter = "Растры и world (*.png;*.tif;*.tiff;*.wld;*.pgw)|*.png;*.tif;*.tiff;*.wld;*.pgw|Все файлы (*.*)|*.*", Multiselect = true, CheckFileExists = true, RestoreDirectory = true })
            {
                // The dialog opens in the drawing's raster folder only when the drawing is saved
                // and that folder exists. Otherwise the dialog picks its own start folder.
                string dwgPath = doc.Database.Filename;
                if (!string.IsNullOrEmpty(dwgPath) && Path.IsPathRooted(dwgPath))
                {
                    string defDir = Path.Combine(Path.GetDirectoryName(dwgPath), Path.GetFileNameWithoutExtension(dwgPath) + "_raster");
                    if (Directory.Exists(defDir)) dlg.InitialDirectory = defDir;
                }
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    ed.WriteMessage("\n⚠ Выбор файлов отменён.");
                    return;
                }
                // Errors while reading FileNames are ignored. The line below then falls back to
                // the single FileName.
                try { if (dlg.FileNames != null) foreach (string f in dlg.FileNames) if (!string.IsNullOrWhiteSpace(f)) files.Add(f); }
                catch { }
                if (files.Count == 0 && !string.IsNullOrWhiteSpace(dlg.FileName)) files.Add(dlg.FileName);
            }

            ed.WriteMessage("\n[LoadWrd v2] Выбрано файлов: " + files.Count);
            DiagnosticLog.LogLine("[LoadWrd] picked=" + files.Count);
            if (files.Count == 0)
            {
                ed.WriteMessage("\n⚠ Диалог не вернул ни одного файла. Повторите и выделите PNG (или .wld/.pgw).");
                return;
            }

            List<RasterWorldService.RasterExtent> placements = new List<RasterWorldService.RasterExtent>();
            // The comparison ignores case. As a result, plan.png and plan.pgw, which both resolve
            // to plan.png, count as one raster, and the second is counted in dupSkip.
            HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int noWld = 0, wrongDim = 0, dupSkip = 0;

            foreach (string raw in files)
            {
                string pngPath = ResolveRasterPath(raw);
                if (!done.Add(pngPath)) { dupSkip++; continue; } // png+world одного растра
                DiagnosticLog.LogLine("[LoadWrd] file=" + pngPath + " exists=" + File.Exists(pngPath));
                // A missing raster shares the noWld counter with a missing world file, so both
                // appear in one total.
                if (!File.Exists(pngPath))
                {
                    noWld++;
                    ed.WriteMessage("\n ⚠ файл не найден: " + pngPath);
                    continue;
                }
                double[] w;
                if (!RasterWorldService.TryReadWorld(pngPath, out w))
                {
                    noWld++;
                    ed.WriteMessage("\n ⚠ нет/нечитаем world: " + Path.GetFileName(pngPath));
                    DiagnosticLog.LogLine("[LoadWrd] world NOT found/read for " + pngPath);
                    continue;
                }
                // The six values follow world-file line order: A, D, B, E, C, F.
                DiagnosticLog.LogLine("[LoadWrd] world A=" + w[0].ToString("R") + " D=" + w[1].ToString("R") + " B=" + w[2].ToString("R") + " E=" + w[3].ToString("R") + " C=" + w[4].ToString("R") + " F=" + w[5].ToString("R"));
                try
                {
                    // Any exception from computing the bounds is counted as wrongDim, which the
                    // summary reports as rejected by scale.
                    RasterWorldService.RasterExtent pl = RasterWorldService.ReadRasterBounds(pngPath, w);
                    placements.Add(pl);
                    // The frame size shown is the extent width and height, rounded to two
                    // decimals.
                    ed.WriteMessage("\n ✓ " + Path.GetFileName(pngPath) + ": рамка "
                        + (pl.MaxX - pl.MinX).ToString("F2") + "×" + (pl.MaxY - pl.MinY).ToString("F2") + " м");
                }
                catch (System.Exception ex)
                {
                    wrongDim++;
                    ed.WriteMessage("\n ⚠ " + Path.GetFileName(pngPath) + ": " + ex.Message);
                    DiagnosticLog.LogLine("[LoadWrd] BuildItem fail " + pngPath + ": " + ex.Message);
                }
            }
            if (dupSkip > 0) ed.WriteMessage("\nℹ Дублей (png+world одного растра) пропущено: " + dupSkip + ".");
            if (noWld > 0) ed.WriteMessage("\n⚠ Без world/не найдено: " + noWld + ".");
            if (wrongDim > 0) ed.WriteMessage("\n⚠ Отклонено по масштабу: " + wrongDim + ".");
            if (placements.Count == 0)
            {
                ed.WriteMessage("\n⚠ Ни один растр не подготовлен к вставке — смотрите строки выше и [LoadWrd] в логе.");
                return;
            }
            ed.WriteMessage("\nГотово к вставке: " + placements.Count + ". Группа — по имени файла автоматически.");

            int ok = 0, already = 0, noGroup = 0;
            foreach (RasterWorldService.RasterExtent pl in placements)
            {
                // Files the drawing already links are skipped, so running the command again does
                // not insert them twice.
                if (RasterWorldService.IsRasterLinkedInDrawing(pl.FilePath)) { already++; continue; }
                string grp = RasterWorldService.GetSourceTag(pl.FilePath);
                // A null tag means the file name matched no known source. The raster is still
                // inserted, just without a group.
                if (grp == null) noGroup++;
                try
                {
                    RasterInserter.InsertRaster(pl.FilePath, pl.MinX, pl.MinY, pl.MaxX, pl.MaxY, grp);
                    ok++;
                    ed.WriteMessage("\n + " + Path.GetFileName(pl.FilePath) + " → " + (grp ?? "без группы"));
                }
                catch (System.Exception ex) { ed.WriteMessage("\n ❌ " + Path.GetFileName(pl.FilePath) + ": " + ex.Message); }
            }
            ed.WriteMessage("\n🏁 Загружено: " + ok + "; уже в чертеже: " + already + ".");
            if (noGroup > 0) ed.WriteMessage("\n   Нестандартных имён: " + noGroup + " — без группы (добавите вручную при желании).");
        }

        /// <summary>Если выбрали world-файл — ищем рядом растр. Иначе не меняем.</summary>
        private static string ResolveRasterPath(string path)
        {
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Only these four world extensions are resolved. Any other path, including the
                // image itself, is returned unchanged.
                if (ext != ".wld" && ext != ".pgw" && ext != ".tfw" && ext != ".jgw") return path;
                // GetDirectoryName can return null for a root path, so an empty string keeps
                // Combine from failing.
                string noExt = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
                // Candidates are tried in order, and the first existing file wins. For example,
                // C:\d\a.pgw checks a.png, then a.tif, and so on. If none exist, the world path
                // itself is returned.
                foreach (string cand in new string[] { ".png", ".tif", ".tiff", ".jpg", ".jpeg" })
                    if (File.Exists(noExt + cand)) return noExt + cand;
            }
            catch { }
            // Any path error also falls through to the original path.
            return path;
        }

        [CommandMethod("Rstr_Frame_sv")]
        public void ToggleImageFrame()
        {
            if (!LicenseGate.IsLicensed()) return;
            Document doc = PS.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // The returned status text is printed as is.
            string status = ImageFrameControl.ToggleFrameVisibility();
            ed.WriteMessage("\n🖼 IMAGEFRAME: " + status);
            // A regen makes the changed frame visibility show at once. Failure of the regen is
            // ignored because the toggle has already been applied.
            try { doc.Editor.Regen(); } catch { }
        }
    }
}
