using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Basemap
{
    /// <summary>
    /// Controls the <c>IMAGEFRAME</c> system variable (0 = raster frames hidden)
    /// and inspects the raster images shown in model space.
    /// </summary>
    public static class ImageFrameControl
    {
        /// <summary>
        /// Shared by every document in the process. It stays null until frames are first hidden
        /// through the toggle.
        /// </summary>
        private static int? s_savedValue;

        /// <summary>Reads <c>IMAGEFRAME</c>. -1 without the host.</summary>
        private static int GetFrameSetting()
        {
            try
            {
                return Convert.ToInt32(Application.GetSystemVariable("IMAGEFRAME"), CultureInfo.InvariantCulture);
            }
            catch
            {
                // -1 marks the variable as unreadable; callers treat any negative value as
                // unavailable.
                return -1;
            }
        }

        /// <summary>Sets <c>IMAGEFRAME</c>. 0 hides raster frames everywhere in the drawing.</summary>
        private static void SetFrameSetting(int value)
        {
            try
            {
                Application.SetSystemVariable("IMAGEFRAME", value);
            }
            catch (Exception ex)
            {
                // Failure is only logged, so the toggle's status line still reports the requested
                // value.
                RuntimeLog.WriteLine("[Frame] set IMAGEFRAME fail: " + ex.Message);
            }
        }

        /// <summary>Raster frames are hidden when <c>IMAGEFRAME == 0</c>.</summary>
        public static bool IsFrameHidden()
        {
            return GetFrameSetting() == 0;
        }

        /// <summary>Switches the frames on or off and returns a status line for the command prompt.</summary>
        public static string ToggleImageFrame()
        {
            int cur = GetFrameSetting();
            if (cur < 0)
                return "IMAGEFRAME недоступен в этом хосте";
            if (cur == 0)
            {
                // If frames were hidden before any toggle in this process, there is no saved
                // value, and 2 is used.
                int saved = s_savedValue ?? 2;
                SetFrameSetting(saved);
                return string.Format("{0} → {1} (рамки видимы, растры выбираются)", cur, saved);
            }
            // The current non-zero value is saved before hiding, so the next toggle restores it.
            s_savedValue = cur;
            SetFrameSetting(0);
            return string.Format("{0} → 0 (рамки невидимы)", cur);
        }

        /// <summary>Restores the saved value if the frames are hidden.</summary>
        public static void RestoreImageFrame()
        {
            // Acts only when frames are hidden, so a non-zero value set elsewhere is left alone.
            if (GetFrameSetting() == 0)
                SetFrameSetting(s_savedValue ?? 2);
        }

        /// <summary>Maps a source command name to its file-name key: nspd, fgislk, yandex, google.</summary>
        private static string ToSourceKey(string raw)
        {
            if (raw == "RSTR_NSPD")
                return "nspd";
            if (raw == "RSTR_FGISLK")
                return "fgislk";
            if (raw == "RSTR_YANDEX")
                return "yandex";
            if (raw == "RSTR_GOOGLE")
                return "google";
            // Unknown names pass through lowercased and are matched as they are.
            return (raw ?? "").ToLowerInvariant();
        }

        /// <summary>Whether a shown raster of the given source is present in model space.</summary>
        public static bool HasRasterOfSource(string raw)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return false;
            string token = ToSourceKey(raw);
            bool found = false;
            using (doc.LockDocument())
            using (Transaction t = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)t.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    if (id.IsErased)
                        continue;
                    RasterImage ri = t.GetObject(id, OpenMode.ForRead) as RasterImage;
                    // Images with display turned off are not counted.
                    if (ri == null || !ri.ShowImage)
                        continue;
                    string file = "";
                    try
                    {
                        RasterImageDef def = (RasterImageDef)t.GetObject(ri.ImageDefId, OpenMode.ForRead);
                        // Only the file name is matched, so directory names in the path never
                        // count as a source.
                        file = System.IO.Path.GetFileName(def.SourceFileName ?? "");
                    }
                    catch { }
                    // The match is a case-insensitive substring, and the first hit ends the scan.
                    if (file.ToLowerInvariant().Contains(token))
                    {
                        found = true;
                        break;
                    }
                }
                t.Commit();
            }
            return found;
        }
    }
}
