/*
 * Four AutoCAD commands show or hide one basemap source group each. Each command passes a fixed
 * group name to a shared helper, and a failed LicenseGate2.IsLicensed check ends the command
 * first. The helper reads the frame state and whether a raster of that source exists before
 * GroupManager.ToggleAndSelect runs. If frames were hidden and no such raster existed, it turns
 * image frames back on and tells the user.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Basemap
{
    public class MapSourceCommands
    {
        [CommandMethod("Rstr_Nspd_sv")]
        public void ImportNspd()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            ExecuteViewCommand("RSTR_NSPD");
        }

        [CommandMethod("Rstr_Fgislk_sv")]
        public void ImportFgislk()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            ExecuteViewCommand("RSTR_FGISLK");
        }

        [CommandMethod("Rstr_Yandex_sv")]
        public void ImportYandex()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            ExecuteViewCommand("RSTR_YANDEX");
        }

        [CommandMethod("Rstr_Google_sv")]
        public void ImportGoogle()
        {
            if (!LicenseGate2.IsLicensed())
                return;

            ExecuteViewCommand("RSTR_GOOGLE");
        }

        private static void ExecuteViewCommand(string groupName)
        {
            // Both checks must run before the toggle so they describe the drawing as it was; read
            // afterwards, the toggle could already have changed them.
            var wasFrameHidden = ImageFrameControl.IsFrameHidden();
            var hasRaster = ImageFrameControl.HasRasterOfSource(groupName);
            GroupManager.ToggleAndSelect(groupName);

            // Frames are restored only in this one case (hidden frames and no raster of this
            // source yet), so an existing frame setting is otherwise left alone.
            if (wasFrameHidden && !hasRaster)
            {
                ImageFrameControl.RestoreImageFrame();
                var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage($"\n🖼 IMAGEFRAME был 0 — рамки включены, чтобы растры группы можно было выбрать.");
            }
        }
    }
}
