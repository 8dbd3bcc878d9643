/*
 * Registers nanoCAD commands that load a preset raster group, show or change the raster insertion
 * mode, and insert one PNG under every mode for comparison. The four preset commands pass a fixed
 * group tag to ApplyPreset. ApplyPreset samples the frame state and the existing rasters of that
 * source before calling RasterGroupManager.ToggleAndSelect. The mode commands share the static
 * RasterInserter.NcMode: the test sets it once per insertion and then puts back the value it
 * saved. Every command returns silently unless LicenseGate.IsLicensed is true.
 */
using System;
using Teigha.Runtime;
using PS = HostMgd.ApplicationServices.Application;
using HostMgd.EditorInput;
using HostMgd.ApplicationServices;

namespace App.Map
{
    using Document = HostMgd.ApplicationServices.Document;
    /// <summary>
    ///   Команды загрузки слоёв NSPD, ФГИС ЛК, Яндекс и Google как растров.
    /// </summary>
    public class ImageFrameCommands
    {
        [CommandMethod("Rstr_Nspd_sv")]
        public void ApplyNspdPreset()
        {
            if (!LicenseGate.IsLicensed()) return; // защита: без лицензии не работает
            ApplyPreset("RSTR_NSPD");
        }

        [CommandMethod("Rstr_Fgislk_sv")]
        public void ApplyFgislkPreset()
        {
            if (!LicenseGate.IsLicensed()) return; // защита: без лицензии не работает
            ApplyPreset("RSTR_FGISLK");
        }
        [CommandMethod("Rstr_Yandex_sv")]
        public void ApplyYandexPreset()
        {
            if (!LicenseGate.IsLicensed()) return; // защита: без лицензии не работает
            ApplyPreset("RSTR_YANDEX");
        }
        [CommandMethod("Rstr_Google_sv")]
        public void ApplyGooglePreset()
        {
            if (!LicenseGate.IsLicensed()) return; // защита: без лицензии не работает
            ApplyPreset("RSTR_GOOGLE");
        }

        private static void ApplyPreset(string groupName)
        {
            // Растры при IMAGEFRAME 0 в nanoCAD видны, но их НЕ ВЫБИРАЮТ.
            // Поэтому если рамки выключены и растров источника ещё нет — включаем.
            bool wasFrameHidden = ImageFrameControl.IsFrameHidden();
            // Both values are read before ToggleAndSelect, so the decision below reflects the
            // drawing as it was before this command changed it.
            bool hasRaster = ImageFrameControl.HasRasterOfSource(groupName);
            RasterGroupManager.ToggleAndSelect(groupName);
            // Frames are turned back on only when they were hidden and the source had no rasters
            // yet. If rasters were already present, the user's IMAGEFRAME setting is left alone.
            if (wasFrameHidden && !hasRaster)
            {
                ImageFrameControl.RestoreFrame();
                // MdiActiveDocument can be null, so the null-conditional operators skip the
                // message instead of throwing.
                HostMgd.EditorInput.Editor edt = HostMgd.ApplicationServices
                    .Application.DocumentManager.MdiActiveDocument?.Editor;
                edt?.WriteMessage("\n🖼 IMAGEFRAME был 0 — рамки включены, чтобы растры группы можно было выбрать.");
            }
        }

        /// <summary>
        ///   ТЕСТ ПРОЗРАЧНОСТИ режимов вставки nanoCAD.
        ///   Вставляет один и тот же PNG по 4 режимам подряд,
        ///   с подписями в командную строку. Режим после теста восстанавливается.
        /// </summary>
        [CommandMethod("RASTR_NC_TRANSP_TEST")]
        public void TestTransparency()
        {
            if (!LicenseGate.IsLicensed()) return;
            Document doc = PS.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            string pngPath;
            PromptPointResult ppr;
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Title = "PNG с альфой для теста прозрачности";
                dlg.Filter = "PNG (*.png)|*.png|Все файлы (*.*)|*.*";
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                pngPath = dlg.FileName;
            }
            ppr = ed.GetPoint("\nЛевый нижний угол площадки: ");
            if (ppr.Status != PromptStatus.OK) return;

            // Each of the four modes gets its own slot on the drawing, in this order.
            string[] modes = new string[] { "BMP", "PNG", "PNG_LOAD", "TIFF" };
            string saved = RasterInserter.NcMode;
            for (int i = 0; i < modes.Length; i++)
            {
                RasterInserter.NcMode = modes[i];
                try
                {
                    // Each square has a side of 500 units and the step is 550, leaving a 50-unit
                    // gap. For example, i = 2 gives x0 = X + 1100, so that square spans X + 1100
                    // to X + 1600.
                    double x0 = ppr.Value.X + i * 500 * 1.1;
                    // A null last argument inserts the raster without a group.
                    RasterInserter.InsertRaster(pngPath, x0, ppr.Value.Y, x0 + 500, ppr.Value.Y + 500, null);
                    ed.WriteMessage("\n[" + (i + 1) + "] " + modes[i] + " — вставлен");
                }
                catch (System.Exception ex)
                {
                    // A failing mode is reported and the loop moves on to the next one.
                    ed.WriteMessage("\n[" + (i + 1) + "] " + modes[i] + ": ❌ " + ex.Message);
                }
            }
            // Restores the saved value even when it is null, which the mode command shows as the
            // default.
            RasterInserter.NcMode = saved;
        }

        /// <summary>Рабочий режим вставки растра nanoCAD.</summary>
        [CommandMethod("Rstr_Nc_Mode")]
        public void ShowRasterMode()
        {
            if (!LicenseGate.IsLicensed()) return;
            Document doc = PS.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            ed.WriteMessage("\nТекущий режим растра nanoCAD: " + (RasterInserter.NcMode ?? "(дефолт PNG)"));
            PromptKeywordOptions pko = new PromptKeywordOptions("\nРежим [PNG/BMP/PNG_LOAD/TIFF/RESET] <без изменения>: ");
            // With AllowNone, pressing Enter gives a non-OK status, so the check below returns and
            // keeps the current mode.
            pko.AllowNone = true;
            foreach (string k in new string[] { "PNG", "BMP", "PNG_LOAD", "TIFF", "RESET" })
                pko.Keywords.Add(k);
            PromptResult pr = ed.GetKeywords(pko);
            if (pr.Status != PromptStatus.OK) return;
            // RESET stores null, which the messages show as the PNG default. Any other keyword is
            // stored as typed.
            RasterInserter.NcMode = pr.StringResult == "RESET" ? null : pr.StringResult;
            ed.WriteMessage("\n✅ Режим: " + (RasterInserter.NcMode ?? "(дефолт PNG)"));
        }
    }
}
