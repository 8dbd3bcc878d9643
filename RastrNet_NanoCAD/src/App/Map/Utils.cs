/*
 * Operations on raster images kept in named groups of the active drawing. Group names and folder
 * paths come from SessionState slots. Each public command first passes AllParamsExist (licence,
 * registration, settings), then fetches group members through DialogFactory.GetGroupObjects and
 * reads or edits them inside transactions on the active database. BoundsRect supports the area
 * selection, which keeps only images whose extents overlap the picked rectangle. NormalizeDecimal
 * and ParseDecimal adapt decimal text to the current culture's separator.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;

namespace App.Map
{
    /// <summary>
    /// Axis-aligned rectangle that is normalised so that each Min is never above its Max, whatever
    /// order the corners arrive in. For example, corners (5,2) and (1,8) give MinX 1, MaxX 5, MinY
    /// 2, MaxY 8.
    /// </summary>
    public struct BoundsRect
    {
        public double MinX, MinY, MaxX, MaxY;

        public BoundsRect(double x1, double y1, double x2, double y2)
        {
            MinX = Math.Min(x1, x2); MaxX = Math.Max(x1, x2);
            MinY = Math.Min(y1, y2); MaxY = Math.Max(y1, y2);
        }

        /// <summary>
        /// Uses strict comparisons, so rectangles that only touch along an edge do not count as
        /// overlapping. For example, X ranges [0,1] and [1,2] fail because 1 &lt; 1 is false.
        /// </summary>
        public bool Intersects(BoundsRect rect) =>
            MinX < rect.MaxX && rect.MinX < MaxX && MinY < rect.MaxY && rect.MinY < MaxY;
    }

    public static class GroupOperations
    {
        /// <summary>
        /// Reads the active document on every call, so each operation acts on whichever drawing is
        /// active at that moment.
        /// </summary>
        static HostMgd.ApplicationServices.Document Doc_() =>
            HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        static Teigha.DatabaseServices.Database Db_() => Doc_().Database;

        /// <summary>
        /// Pumps the WinForms message queue so that the host can repaint between steps of a longer
        /// loop.
        /// </summary>
        public static void ProcessEvents() => System.Windows.Forms.Application.DoEvents();

        /// <summary>
        /// Formats 0.5 in the current culture and takes the character at index 1, which is the
        /// decimal separator: "0.5" gives "." and "0,5" gives ",".
        /// </summary>
        static bool IsClientCultNumSeparatorPoint() =>
            ((0.5).ToString(System.Globalization.CultureInfo.CurrentCulture).Substring(1, 1) == ".");

        /// <summary>
        /// Rewrites the decimal text to the current culture's separator. Under a comma culture
        /// "12.5" becomes "12,5"; under a point culture "12,5" becomes "12.5". Null input throws
        /// NullReferenceException at Replace.
        /// </summary>
        public static string NormalizeDecimal(string pValue)
        {
            if (!IsClientCultNumSeparatorPoint())
                return pValue.Replace(".", ",");
            else return pValue.Replace(",", ".");
        }

        public static double ParseDecimal(string pValue) => Convert.ToDouble(NormalizeDecimal(pValue));

        /// <summary>
        /// Pairs group slots with layer slots: groups in slots 25 and 52 move to the layer in slot
        /// 18, and the pairs 71→72, 57→66, 58→67 and 70→68 follow. Afterwards five of these groups
        /// are passed to NotifyLayerWithFlag with false; the group in slot 70 is not among them.
        /// </summary>
        public static void ApplyDefaultLayers()
        {
            UpdateGroupLayer(SessionState.GetSlotName(25), SessionState.GetSlotName(18));
            UpdateGroupLayer(SessionState.GetSlotName(52), SessionState.GetSlotName(18));
            UpdateGroupLayer(SessionState.GetSlotName(71), SessionState.GetSlotName(72));
            UpdateGroupLayer(SessionState.GetSlotName(57), SessionState.GetSlotName(66));
            UpdateGroupLayer(SessionState.GetSlotName(58), SessionState.GetSlotName(67));
            UpdateGroupLayer(SessionState.GetSlotName(70), SessionState.GetSlotName(68));
            DialogFactory.NotifyLayerWithFlag(SessionState.GetSlotName(25), false);
            DialogFactory.NotifyLayerWithFlag(SessionState.GetSlotName(57), false);
            DialogFactory.NotifyLayerWithFlag(SessionState.GetSlotName(58), false);
            DialogFactory.NotifyLayerWithFlag(SessionState.GetSlotName(52), false);
            DialogFactory.NotifyLayerWithFlag(SessionState.GetSlotName(71), false);
        }

        /// <summary>
        /// An empty group name returns at once. A name that is not in the group dictionary commits
        /// an unchanged transaction. An empty layerName leaves every entity as it is. Only entities
        /// on a different layer are moved, and NotifyLayer runs once for each moved entity, before
        /// its layer changes.
        /// </summary>
        static void UpdateGroupLayer(string groupName, string layerName)
        {
            if (string.IsNullOrEmpty(groupName)) return;
            using (var trans = Db_().TransactionManager.StartTransaction())
            {
                var dbDict = (Teigha.DatabaseServices.DBDictionary)trans.GetObject(Db_().GroupDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
                if (dbDict.Contains(groupName))
                    foreach (var id in ((Teigha.DatabaseServices.Group)trans.GetObject(dbDict.GetAt(groupName), Teigha.DatabaseServices.OpenMode.ForWrite)).GetAllEntityIds())
                    {
                        var ent = (Teigha.DatabaseServices.Entity)trans.GetObject(id, Teigha.DatabaseServices.OpenMode.ForWrite);
                        if (layerName != "" && ent.Layer != layerName)
                        {
                            DialogFactory.NotifyLayer(layerName);
                            ent.Layer = layerName;
                        }
                    }
                // Without Commit, disposing the transaction would discard the layer changes.
                trans.Commit();
            }
        }

        /// <summary>
        /// Merges the optional list with the optional single id and skips a null id. When nothing
        /// remains, it returns before opening a transaction. The ids are moved to the top of the
        /// model space draw order in one call, keeping their relative order.
        /// </summary>
        public static void MoveGroupToTop(List<Teigha.DatabaseServices.ObjectId> pIds = null, Teigha.DatabaseServices.ObjectId pid = default)
        {
            var ids = new List<Teigha.DatabaseServices.ObjectId>();
            if (pIds != null) ids.AddRange(pIds);
            if (!pid.IsNull) ids.Add(pid);
            if (ids.Count == 0) return;

            using (var trans = Db_().TransactionManager.StartTransaction())
            {
                var table = (Teigha.DatabaseServices.BlockTable)trans.GetObject(Db_().BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead);
                // The draw order table belongs to the model space record, so the record has to be
                // opened to reach it.
                var brec = (Teigha.DatabaseServices.BlockTableRecord)trans.GetObject(table[Teigha.DatabaseServices.BlockTableRecord.ModelSpace], Teigha.DatabaseServices.OpenMode.ForWrite);
                ((Teigha.DatabaseServices.DrawOrderTable)trans.GetObject(brec.DrawOrderTableId, Teigha.DatabaseServices.OpenMode.ForWrite))
                    .MoveToTop(new Teigha.DatabaseServices.ObjectIdCollection(ids.ToArray()));
                trans.Commit();
            }
        }

        /// <summary>
        /// Runs three checks in a fixed order: licence, registration, settings. When unregistered,
        /// it shows the registration form and returns false even if the user registers in it, so
        /// the command has to be started again. When settings are missing, the user may open the
        /// parameters form.
        /// </summary>
        static bool AllParamsExist(string pTitle)
        {
            if (!DialogFactory.IsLicenseExist()) return false;
            if (!DialogFactory.IsRegistered())
            {
                HostMgd.ApplicationServices.Application.ShowModalDialog(DialogFactory.CreateRegistrationForm());
                return false;
            }
            if (!DialogFactory.AreSettingsReady())
            {
                if (System.Windows.Forms.MessageBox.Show("Для продолжения ввода,\nнеобходимы начальные установки", pTitle,
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                    HostMgd.ApplicationServices.Application.ShowModalDialog(DialogFactory.CreateParameterForm());
                else return false;
            }
            // Checks again because the parameters form may be closed without the settings being
            // completed.
            if (!DialogFactory.AreSettingsReady()) return false;
            return true;
        }

        static void ShowInfoForGroup()
        {
            System.Windows.Forms.MessageBox.Show("В группу не было загружено\nни одного объекта!",
                "Растр.net - выбор группы", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }

        /// <summary>
        /// pGroup is a slot index whose value is the group name. An empty result shows a warning.
        /// Otherwise the ids become the editor's implied (pickfirst) selection.
        /// </summary>
        public static void SelectGroup(int pGroup)
        {
            if (!AllParamsExist("Растр.net - выбор группы")) return;
            var ids = DialogFactory.GetGroupObjects(SessionState.GetSlotName(pGroup));
            if (ids.Count == 0) { ShowInfoForGroup(); return; }
            Doc_().Editor.SetImpliedSelection(ids.ToArray());
        }

        /// <summary>
        /// Flips ShowImage on each image separately, so a group with some images shown and some
        /// hidden stays mixed, with each image inverted. Each entity gets its own transaction,
        /// which is committed and followed by an event pump, so changes appear one by one.
        /// </summary>
        public static void ToggleImageVisibility(int pGroup)
        {
            if (!AllParamsExist("Растр.net - выбор группы")) return;
            var ids = DialogFactory.GetGroupObjects(SessionState.GetSlotName(pGroup));
            if (ids.Count == 0) { ShowInfoForGroup(); return; }
            for (int i = 0; i < ids.Count; i++)
                using (var trans = Db_().TransactionManager.StartTransaction())
                {
                    // The cast to Entity succeeds for any group member, and the as-cast yields
                    // null for non-image entities, which are then skipped.
                    var r = (Teigha.DatabaseServices.Entity)trans.GetObject(ids[i], Teigha.DatabaseServices.OpenMode.ForWrite) as Teigha.DatabaseServices.RasterImage;
                    if (r != null) r.ShowImage = !r.ShowImage;
                    trans.Commit();
                    ProcessEvents();
                }
        }

        /// <summary>
        /// Reads IMAGEFRAME and treats a failed read as 0. Any non-zero value, such as 2, is
        /// collapsed to 1 and therefore switched to 0. The user confirms the change before the
        /// variable is set.
        /// </summary>
        public static void ToggleFrameSetting()
        {
            int curVal = 0;
            try { curVal = Convert.ToInt32(HostMgd.ApplicationServices.Application.GetSystemVariable("IMAGEFRAME")); } catch { }
            if (curVal != 0) curVal = 1;
            string valCur, valNew;
            if (curVal == 1)
            {
                curVal = 0;
                valCur = "отображение контуров";
                valNew = "контура не видны";
            }
            else
            {
                curVal = 1;
                valCur = "контура не видны";
                valNew = "отображение контуров";
            }
            if (System.Windows.Forms.MessageBox.Show("Текущее значение: " + valCur +
                "\n\nНовое значение: " + valNew,
                "Переключатель отображения контуров",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
            HostMgd.ApplicationServices.Application.SetSystemVariable("IMAGEFRAME", curVal);
            ProcessEvents();
            // Regenerates the drawing so that image frames are redrawn with the new setting.
            Doc_().Editor.Regen();
        }

        /// <summary>
        /// Returns the ACAD_IMAGE_VARS object opened for write, creating it in the named objects
        /// dictionary when it is absent. The object is created inside the caller's transaction, so
        /// the caller must commit for a new object to persist.
        /// </summary>
        static Teigha.DatabaseServices.RasterVariables CheckImageVars(Teigha.DatabaseServices.Transaction pTrans)
        {
            var namedDict = (Teigha.DatabaseServices.DBDictionary)pTrans.GetObject(Db_().NamedObjectsDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
            if (namedDict.Contains("ACAD_IMAGE_VARS"))
                return (Teigha.DatabaseServices.RasterVariables)pTrans.GetObject(namedDict.GetAt("ACAD_IMAGE_VARS"), Teigha.DatabaseServices.OpenMode.ForWrite);
            var imageVars = new Teigha.DatabaseServices.RasterVariables();
            // The dictionary was opened for read, so it has to be upgraded before SetAt.
            namedDict.UpgradeOpen();
            namedDict.SetAt("ACAD_IMAGE_VARS", imageVars);
            pTrans.AddNewlyCreatedDBObject(imageVars, true);
            return imageVars;
        }

        /// <summary>
        /// Either prompt cancelled ends the command. The two picked points may be any opposite
        /// corners. Images are collected from slots 3, 1, 0, 2 and 4 in that order, which is also
        /// their order in the selection form. The form is shown even when nothing was found.
        /// </summary>
        public static void SelectRegionGroups()
        {
            if (!AllParamsExist("Растр.net - выбор группы")) return;
            var pnt1 = Doc_().Editor.GetPoint("\nВыбор области. Первая точка: ");
            if (pnt1.Status != HostMgd.EditorInput.PromptStatus.OK) return;
            var pnt2 = Doc_().Editor.GetCorner("\nВыбор области. Вторая точка: ", pnt1.Value);
            if (pnt2.Status != HostMgd.EditorInput.PromptStatus.OK) return;
            // Only X and Y are used; Z of the picked points is ignored.
            var rect = new BoundsRect(pnt1.Value.X, pnt1.Value.Y, pnt2.Value.X, pnt2.Value.Y);
            var listRast = new List<GroupEntry>();
            listRast.AddRange(GetVisibleRastrNamedGroup(SessionState.GetSlotName(SessionState.SlotThree), rect));
            listRast.AddRange(GetVisibleRastrNamedGroup(SessionState.GetSlotName(SessionState.SlotOne), rect));
            listRast.AddRange(GetVisibleRastrNamedGroup(SessionState.GetSlotName(SessionState.SlotZero), rect));
            listRast.AddRange(GetVisibleRastrNamedGroup(SessionState.GetSlotName(SessionState.SlotTwo), rect));
            listRast.AddRange(GetVisibleRastrNamedGroup(SessionState.GetSlotName(4), rect));
            HostMgd.ApplicationServices.Application.ShowModalDialog(DialogFactory.CreateSelectForm(listRast));
        }

        /// <summary>
        /// Filters only by overlap of the image's geometric extents with pRect; ShowImage is not
        /// checked. The transaction only reads and is never committed. Non-image members are
        /// skipped.
        /// </summary>
        static List<GroupEntry> GetVisibleRastrNamedGroup(string pGroupName, BoundsRect pRect)
        {
            var listObj = new List<GroupEntry>();
            var ids = DialogFactory.GetGroupObjects(pGroupName);
            using (var trans = Db_().TransactionManager.StartTransaction())
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    var r = (Teigha.DatabaseServices.Entity)trans.GetObject(ids[i], Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.RasterImage;
                    if (r != null)
                    {
                        var recBox = r.GeometricExtents;
                        var box = new BoundsRect(recBox.MinPoint.X, recBox.MinPoint.Y, recBox.MaxPoint.X, recBox.MaxPoint.Y);
                        if (pRect.Intersects(box))
                        {
                            var item = new GroupEntry();
                            item.EntityId = ids[i];
                            item.FileName = System.IO.Path.GetFileNameWithoutExtension(r.Path);
                            item.GroupKey = pGroupName;
                            listObj.Add(item);
                        }
                    }
                }
                return listObj;
            }
        }

        /// <summary>
        /// Relinks only the groups in slots 0 to 3.
        /// </summary>
        public static void RelinkAllGroups()
        {
            if (!AllParamsExist("Растр.net - выбор группы")) return;
            CorrectGroupPath(SessionState.GetSlotName(SessionState.SlotZero));
            CorrectGroupPath(SessionState.GetSlotName(SessionState.SlotOne));
            CorrectGroupPath(SessionState.GetSlotName(SessionState.SlotTwo));
            CorrectGroupPath(SessionState.GetSlotName(SessionState.SlotThree));
        }

        /// <summary>
        /// The image folder comes from slots 10 to 13, matching the group in slots 0 to 3. The
        /// first match wins, and an unmatched name leaves the folder as "". A folder without both
        /// ":" and "\" is taken as relative to the drawing's folder: for drawing C:\work\plan.dwg,
        /// "img" becomes C:\work\img.
        /// </summary>
        static void CorrectGroupPath(string pGroupName)
        {
            string basePath = "";
            if (pGroupName == SessionState.GetSlotName(SessionState.SlotZero)) basePath = SessionState.GetSlotName(10);
            else if (pGroupName == SessionState.GetSlotName(SessionState.SlotOne)) basePath = SessionState.GetSlotName(11);
            else if (pGroupName == SessionState.GetSlotName(SessionState.SlotTwo)) basePath = SessionState.GetSlotName(12);
            else if (pGroupName == SessionState.GetSlotName(SessionState.SlotThree)) basePath = SessionState.GetSlotName(13);
            string dwgDir = System.IO.Path.GetDirectoryName(Doc_().Name);
            if (!(basePath.Contains(":") && basePath.Contains(@"\")))
                if (dwgDir != null) basePath = System.IO.Path.Combine(dwgDir, basePath);
            var ids = DialogFactory.GetGroupObjects(pGroupName);
            using (var trans = Db_().TransactionManager.StartTransaction())
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    var r = (Teigha.DatabaseServices.Entity)trans.GetObject(ids[i], Teigha.DatabaseServices.OpenMode.ForWrite) as Teigha.DatabaseServices.RasterImage;
                    if (r != null)
                    {
                        var imgDef = (Teigha.DatabaseServices.RasterImageDef)trans.GetObject(r.ImageDefId, Teigha.DatabaseServices.OpenMode.ForWrite);
                        // Only image definitions with no active file name are repointed;
                        // definitions that already resolve are left alone.
                        if (imgDef.ActiveFileName == "")
                        {
                            var oldPath = imgDef.SourceFileName;
                            // Keeps the file name and replaces the folder: D:\old\a.tif with
                            // folder C:\work\img becomes C:\work\img\a.tif. The definition changes
                            // and reloads only when that file exists.
                            var newPath = System.IO.Path.Combine(basePath, System.IO.Path.GetFileName(oldPath));
                            if (System.IO.File.Exists(newPath))
                            {
                                imgDef.SourceFileName = newPath;
                                imgDef.Load();
                            }
                        }
                    }
                }
                trans.Commit();
            }
        }
    }
}
