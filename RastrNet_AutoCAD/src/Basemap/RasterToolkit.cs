/*
 * Implements the AutoCAD-side raster operations on named groups: moving group members onto layers,
 * selecting and hiding them, picking them by area and relinking missing image files. Group names,
 * layers and folders are read by index from RasterState.SlotValues through GetSlotString, so an
 * unset or non-string slot gives an empty string rather than null. The public commands first pass
 * EnsureReady, then get member ids from LicenseGate.FindGroupObjects and work on them inside
 * transactions on the active document's database. The decimal helpers switch text between dot and
 * comma separators to match the current culture before parsing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ApplicationServ = Autodesk.AutoCAD.ApplicationServices.Application;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Acad_app = Autodesk.AutoCAD.ApplicationServices;
using Acad_D = Autodesk.AutoCAD.DatabaseServices;

namespace Basemap
{
    public static partial class RasterToolkit
    {
        #region Методы

        /// <summary>
        /// Both properties re-read the active document on every access, so they follow a switch to
        /// another drawing between calls.
        /// </summary>
        private static Acad_app.Document ActiveDocument =>
            Application.DocumentManager.MdiActiveDocument;

        private static Acad_D.Database ActiveDatabase =>
            ActiveDocument.Database;

        public static void PumpMessages() => System.Windows.Forms.Application.DoEvents();

        /// <summary>
        /// Formats 0.5 in the current culture and takes the character at index 1, which is the
        /// decimal separator: "0.5" gives "." and "0,5" gives ",".
        /// </summary>
        private static bool IsDotDecimalSeparator() =>
            0.5.ToString(CultureInfo.CurrentCulture).Substring(1, 1) == ".";

        /// <summary>Приводит десятичный разделитель к разделителю текущей культуры.</summary>
        public static string NormalizeDecimal(string s)
        {
            // Every dot becomes a comma under a comma culture, and every comma becomes a dot
            // otherwise, so "1.25" becomes "1,25" when the separator is a comma.
            if (!IsDotDecimalSeparator())
                return s.Replace(".", ",");
            return s.Replace(",", ".");
        }

        public static double ParseDecimal(string s) => Convert.ToDouble(NormalizeDecimal(s));
        #endregion

        #region Допусковая установка

        /// <summary>
        /// Each call pairs a group-name slot with a layer-name slot; the groups in slots 25 and 52
        /// both go to the layer held in slot 18. Afterwards the group names from slots 25, 57, 58,
        /// 52 and 71 are passed to SetGroupNameVisible with false, while slot 70 is moved but not
        /// passed.
        /// </summary>
        public static void ResetDefaultParams()
        {
            UpdateGroupLayer(RasterState.GetSlotString(25), RasterState.GetSlotString(18));
            UpdateGroupLayer(RasterState.GetSlotString(52), RasterState.GetSlotString(18));
            UpdateGroupLayer(RasterState.GetSlotString(71), RasterState.GetSlotString(72));
            UpdateGroupLayer(RasterState.GetSlotString(57), RasterState.GetSlotString(66));
            UpdateGroupLayer(RasterState.GetSlotString(58), RasterState.GetSlotString(67));
            UpdateGroupLayer(RasterState.GetSlotString(70), RasterState.GetSlotString(68));

            LicenseGate.SetGroupNameVisible(RasterState.GetSlotString(25), false);
            LicenseGate.SetGroupNameVisible(RasterState.GetSlotString(57), false);
            LicenseGate.SetGroupNameVisible(RasterState.GetSlotString(58), false);
            LicenseGate.SetGroupNameVisible(RasterState.GetSlotString(52), false);
            LicenseGate.SetGroupNameVisible(RasterState.GetSlotString(71), false);
        }

        /// <summary>
        /// Moves the members of a group onto its layer.
        /// An empty group slot is skipped, and an empty layer name leaves the members untouched.
        /// </summary>
        private static void UpdateGroupLayer(string groupName, string layerName)
        {
            if (string.IsNullOrEmpty(groupName)) return;
            // The commit runs even when the group is absent, so the transaction always ends
            // committed rather than aborted.
            using (var tr = ActiveDatabase.TransactionManager.StartTransaction())
            {
                var dict = (Acad_D.DBDictionary)tr.GetObject(ActiveDatabase.GroupDictionaryId, OpenMode.ForRead);
                // A name with no entry in the group dictionary is skipped silently. Every member
                // is opened for write, including members already on the target layer.
                if (dict.Contains(groupName))
                    foreach (var id in ((Acad_D.Group)tr.GetObject(dict.GetAt(groupName), OpenMode.ForWrite)).GetAllEntityIds())
                    {
                        var ent = (Acad_D.Entity)tr.GetObject(id, OpenMode.ForWrite);
                        // The comparison is exact and case-sensitive, so a member on layer "Scan"
                        // is reassigned when the target is "scan".
                        if (layerName != "" && ent.Layer != layerName)
                        {
                            // LicenseGate.SetGroupName receives the layer name once for each
                            // member that actually changes, before the assignment is made.
                            LicenseGate.SetGroupName(layerName);
                            ent.Layer = layerName;
                        }
                    }
                tr.Commit();
            }
        }

        #endregion

    #region Операции с растрами AIQ

        /// <summary>
        /// Order matters. Readiness comes first. Then registration: a failed check shows the
        /// registration form and aborts. Then activation, where the parameter form is offered. title
        /// is only the message box title.
        /// </summary>
        private static bool EnsureReady(string title)
        {
            if (!LicenseGate.IsReady())
                return false;
            // A failed registration check opens the registration form modally and still returns
            // false, so the command has to be run again after registering.
            if (!LicenseGate.CheckRegistration())
            {
                ApplicationServ.ShowModalDialog(LicenseGate.CreateRegistrationForm());
                return false;
            }
            if (!LicenseGate.IsActivated())
            {
                if (MessageBox.Show(
                        "Для продолжения ввода,\nнеобходимы начальные установки",
                        title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    ApplicationServ.ShowModalDialog(LicenseGate.CreateParameterForm());
                }
                else
                {
                    return false;
                }
            }
            // Activation is read again after the parameter form closes, so the command proceeds
            // only if activation is reported at that point.
            if (!LicenseGate.IsActivated())
                return false;
            return true;
        }

        private static void ShowEmptyGroupWarning()
        {
            MessageBox.Show("В группу не было загружено\nни одного объекта!",
                "Растр.net - выбор группы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Выделить объекты группы подложек.
        /// </summary>
        public static void SelectGroupObjects(int iGroup)
        {
            if (!EnsureReady("Растр.net - выбор группы"))
                return;

            // An unset slot passes an empty group name. An empty id list, whatever the cause,
            // shows the warning and stops before the selection is touched.
            var ids = LicenseGate.FindGroupObjects(RasterState.GetSlotString(iGroup));
            if (ids.Count == 0) { ShowEmptyGroupWarning(); return; }

            // SetImpliedSelection makes these ids the pickfirst selection, so the next command
            // that accepts a selection starts with them.
            ActiveDocument.Editor.SetImpliedSelection(ids.ToArray());
        }

        /// <summary>
        /// Скрыть/отобразить растры группы подложек.
        /// </summary>
        public static void ToggleGroupVisibility(int iGroup)
        {
            if (!EnsureReady("Растр.net - выбор группы"))
                return;

            var ids = LicenseGate.FindGroupObjects(RasterState.GetSlotString(iGroup));
            if (ids.Count == 0) { ShowEmptyGroupWarning(); return; }

            // Each raster gets its own transaction, committed and followed by a message pump. This
            // keeps the UI responsive over large groups, and toggles already made are kept if a
            // later one throws.
            for (var j = 0; j < ids.Count; j++)
            {
                using (var tr = ActiveDatabase.TransactionManager.StartTransaction())
                {
                    var rast = tr.GetObject(ids[j], OpenMode.ForWrite) as Acad_D.RasterImage;
                    // Each image flips on its own, so mixed states stay mixed: one shown and one
                    // hidden image become hidden and shown. Ids that are not raster images are
                    // skipped.
                    if (rast != null)
                        rast.ShowImage = !rast.ShowImage;
                    tr.Commit();
                    PumpMessages();
                }
            }
        }

        /// <summary>
        /// Переключить отображение контуров растра (IMAGEFRAME).
        /// </summary>
        public static void ToggleContourFrame()
        {
            int sysvar = 0;
            // A missing or unreadable IMAGEFRAME leaves sysvar at 0, which the code treats as
            // frames hidden.
            try { sysvar = Convert.ToInt32(ApplicationServ.GetSystemVariable("IMAGEFRAME")); }
            catch { }

            // Any nonzero value counts as on, so a value of 2 is reported as contours visible and
            // is replaced by 0.
            if (sysvar != 0) sysvar = 1;

            string valCur, valNew;
            if (sysvar == 1)
            {
                sysvar = 0;
                valCur = "отображение контуров";
                valNew = "контура не видны";
            }
            else
            {
                sysvar = 1;
                valCur = "контура не видны";
                valNew = "отображение контуров";
            }

            if (MessageBox.Show(
                    "Текущее значение: " + valCur + "\n\nНовое значение: " + valNew,
                    "Переключатель отображения контуров",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Declining the prompt returns before this point and leaves the variable unchanged.
            // The regen after the pump redraws existing images with the new frame setting.
            ApplicationServ.SetSystemVariable("IMAGEFRAME", sysvar);
            PumpMessages();
            ActiveDocument.Editor.Regen();
        }

        /// <summary>
        /// Получить или создать RasterVariables в NamedObjectsDictionary.
        /// </summary>
        private static Acad_D.RasterVariables GetRasterVariables(Transaction tr)
        {
            // The named objects dictionary is opened for read and upgraded only when the entry has
            // to be created; an existing entry is returned already opened for write.
            var nod = (DBDictionary)tr.GetObject(ActiveDatabase.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains("ACAD_IMAGE_VARS"))
                return (Acad_D.RasterVariables)tr.GetObject(nod.GetAt("ACAD_IMAGE_VARS"), OpenMode.ForWrite);

            var rv = new Acad_D.RasterVariables();
            nod.UpgradeOpen();
            nod.SetAt("ACAD_IMAGE_VARS", rv);
            // The new object is registered with the caller's transaction, so it is saved only if
            // the caller commits, and tr must still be open while the result is used.
            tr.AddNewlyCreatedDBObject(rv, true);
            return rv;
        }

        /// <summary>
        /// Выбор области по карте — показывает форму выбора с растрами, попавшими в прямоугольник.
        /// </summary>
        public static void SelectAreaRegion()
        {
            if (!EnsureReady("Растр.net - выбор группы"))
                return;

            // Cancelling either prompt returns without showing the form.
            var ptStart = ActiveDocument.Editor.GetPoint("\nВыбор области. Первая точка: ");
            if (ptStart.Status != PromptStatus.OK) return;
            var p1 = ptStart.Value;

            // GetCorner draws a rubber-band rectangle from p1, and ScreenRect orders the corners,
            // so the two points can be picked in any direction.
            var ptEnd = ActiveDocument.Editor.GetCorner("\nВыбор области. Вторая точка: ", p1);
            if (ptEnd.Status != PromptStatus.OK) return;
            var p2 = ptEnd.Value;

            var rect = new ScreenRect(p1.X, p1.Y, p2.X, p2.Y);
            var allObjects = new List<RasterGroupItem>();

            // Results are concatenated in slot order 3, 1, 0, 2, 4, which is the order the
            // selection form receives. A raster returned for two group names appears once for each
            // of them.
            allObjects.AddRange(CollectRastersInRect(RasterState.GetSlotString(RasterState.FourthSlot), rect));
            allObjects.AddRange(CollectRastersInRect(RasterState.GetSlotString(RasterState.SecondSlot), rect));
            allObjects.AddRange(CollectRastersInRect(RasterState.GetSlotString(RasterState.FirstSlot), rect));
            allObjects.AddRange(CollectRastersInRect(RasterState.GetSlotString(RasterState.ThirdSlot), rect));
            allObjects.AddRange(CollectRastersInRect(RasterState.GetSlotString(4), rect));

            ApplicationServ.ShowModalDialog(LicenseGate.CreateSelectForm(allObjects));
        }

        private static List<RasterGroupItem> CollectRastersInRect(string groupName, ScreenRect area)
        {
            // The transaction only reads and is never committed; disposing it aborts it, which
            // discards nothing because nothing was changed.
            var list = new List<RasterGroupItem>();
            var ids = LicenseGate.FindGroupObjects(groupName);
            using (var tr = ActiveDatabase.TransactionManager.StartTransaction())
            {
                for (var j = 0; j < ids.Count; j++)
                {
                    var rast = tr.GetObject(ids[j], OpenMode.ForRead) as Acad_D.RasterImage;
                    if (rast == null) continue;

                    // GeometricExtents is the world-space bounding box, so a rotated image is
                    // tested by its enclosing axis-aligned box.
                    var bounds = rast.GeometricExtents;
                    var box = new ScreenRect(bounds.MinPoint.X, bounds.MinPoint.Y,
                                     bounds.MaxPoint.X, bounds.MaxPoint.Y);

                    // Intersects uses strict comparisons, so a box that only touches the area's
                    // edge is left out, for example area Right 10 with box Left 10. Name drops the
                    // folder and extension, so maps\sheet12.tif is listed as sheet12.
                    if (area.Intersects(box))
                        list.Add(new RasterGroupItem
                        {
                            RasterObjectId = ids[j],
                            Name = Path.GetFileNameWithoutExtension(rast.Path),
                            GroupName = groupName,
                        });
                }
            }
            return list;
        }

        /// <summary>
        /// Восстановление путей к незагруженным растрам по папкам групп.
        /// </summary>
        public static void RelinkAllGroups()
        {
            if (!EnsureReady("Растр.net - выбор группы"))
                return;

            // Only the groups in slots 0 to 3 are relinked, and each one is processed in its own
            // transaction by RelinkGroup.
            RelinkGroup(RasterState.GetSlotString(RasterState.FirstSlot));
            RelinkGroup(RasterState.GetSlotString(RasterState.SecondSlot));
            RelinkGroup(RasterState.GetSlotString(RasterState.ThirdSlot));
            RelinkGroup(RasterState.GetSlotString(RasterState.FourthSlot));
        }

        /// <summary>Перепривязывает незагруженные растры к файлам из папки, заданной для группы.</summary>
        private static void RelinkGroup(string groupName)
        {
            string basePath = "";
            // The folder for a group comes from slots 10 to 13, chosen by matching the name
            // against slots 0 to 3 in order. The first match wins. A name that matches none leaves
            // basePath empty, and an empty basePath resolves to the drawing's own folder.
            if (groupName == RasterState.GetSlotString(RasterState.FirstSlot)) basePath = RasterState.GetSlotString(10);
            else if (groupName == RasterState.GetSlotString(RasterState.SecondSlot)) basePath = RasterState.GetSlotString(11);
            else if (groupName == RasterState.GetSlotString(RasterState.ThirdSlot)) basePath = RasterState.GetSlotString(12);
            else if (groupName == RasterState.GetSlotString(RasterState.FourthSlot)) basePath = RasterState.GetSlotString(13);

            var folder = System.IO.Path.GetDirectoryName(ActiveDocument.Name);
            // A path counts as absolute only when it contains both a colon and a backslash;
            // otherwise it is joined to the drawing folder. For example, "scans" next to
            // D:\proj\plan.dwg becomes D:\proj\scans.
            if (!basePath.Contains(":") || !basePath.Contains("\\"))
            {
                if (folder != null)
                    basePath = System.IO.Path.Combine(folder, basePath);
            }

            var ids = LicenseGate.FindGroupObjects(groupName);
            using (var tr = ActiveDatabase.TransactionManager.StartTransaction())
            {
                for (var j = 0; j < ids.Count; j++)
                {
                    var rast = tr.GetObject(ids[j], OpenMode.ForWrite) as Acad_D.RasterImage;
                    if (rast == null) continue;

                    var rastDef = (Acad_D.RasterImageDef)tr.GetObject(rast.ImageDefId, OpenMode.ForWrite);
                    // Only definitions with an empty ActiveFileName are relinked; all other
                    // definitions are left alone.
                    if (rastDef.ActiveFileName == "")
                    {
                        var srcName = rastDef.SourceFileName;
                        // Only the file name of the stored source is kept and looked for in
                        // basePath, so a reference to old\a.tif is tried as basePath\a.tif.
                        var corrected = System.IO.Path.Combine(basePath, System.IO.Path.GetFileName(srcName));
                        // A file that does not exist there is skipped and the definition stays
                        // unchanged; otherwise Load reads the image from the new path.
                        if (System.IO.File.Exists(corrected))
                        {
                            rastDef.SourceFileName = corrected;
                            rastDef.Load();
                        }
                    }
                }
                // This single commit saves all the definition changes made for the group together.
                tr.Commit();
            }
        }

    #endregion
    }
}
