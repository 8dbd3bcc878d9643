/*
 * Defines three AutoCAD commands: two open the parameter form or the parameter-cleaning form
 * modally, and the third starts the group commands. Each command runs a licence check first.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using RastrNet;
using ApplicationServ = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RastrNet
{
    public static class RasterCommands
    {
        /// <summary>
        /// Команда Kad_param — открывает форму параметров.
        /// </summary>
        [CommandMethod("Kad_param")]
        public static void KadParam()
        {
            if (!Basemap.LicenseGate2.IsLicensed())
                return;

            Basemap.LicenseGate.ApplyAutoCadFlag();
            // Both flags are cleared before the form opens, so it always starts unlocked and not
            // silent, whatever an earlier run left behind.
            Basemap.RasterState.ParamsLocked = false;
            Basemap.RasterState.ParamsSilent = false;
            ApplicationServ.ShowModalDialog(Basemap.LicenseGate.CreateParameterForm());
        }

        /// <summary>
        /// Команда Kad_clean_param — открывает форму очистки параметров.
        /// </summary>
        [CommandMethod("Kad_clean_param")]
        public static void KadCleanParam()
        {
            if (!Basemap.LicenseGate.IsReady())
                return;
            ApplicationServ.ShowModalDialog(Basemap.LicenseGate.CreateCleanParameterForm());
        }

        /// <summary>
        /// Команда Kad_Group — запускает команды работы с группами (CLASSICGROUP, затем GROUP).
        /// </summary>
        [CommandMethod("Kad_Group")]
        public static void KadGroup()
        {
            if (!Basemap.LicenseGate2.IsLicensed())
                return;
            // IsReady also calls LicenseGate2.IsLicensed, so the licence is checked twice here.
            if (!Basemap.LicenseGate.IsReady())
                return;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // SendStringToExecute queues the text to run after this command ends. The underscore
            // selects the English command name and the trailing space acts as Enter. CLASSICGROUP
            // is queued before GROUP, and each failure is swallowed so the other command can still
            // be queued.
            try { doc.SendStringToExecute("_CLASSICGROUP ", false, false, false); }
            catch { }
            try { doc.SendStringToExecute("_GROUP ", false, false, false); }
            catch { }
        }
    }
}
