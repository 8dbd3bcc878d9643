/*
 * Registers three host commands. Kad_param checks the licence, applies AutoCAD mode, clears both
 * prompt-suppression flags and shows the parameters form. Kad_clean_param shows the
 * clean-parameters form after a licence check. Kad_Group queues the host's _CLASSICGROUP and then
 * _GROUP commands.
 */
using App.Map;
using Teigha.Runtime;

namespace RastrNet
{
    public static class RasterCommands
    {
        [CommandMethod("Kad_param")]
        public static void KadParam()
        {
            if (!LicenseGate.IsLicensed()) return;
            DialogFactory.ApplyAutoCadMode();
            SessionState.SuppressParamPrompt = false;
            SessionState.SuppressCleanPrompt = false;
            HostMgd.ApplicationServices.Application.ShowModalDialog(DialogFactory.CreateParameterForm());
        }

        [CommandMethod("Kad_clean_param")]
        public static void KadCleanParam()
        {
            if (!DialogFactory.IsLicenseExist()) return;
            HostMgd.ApplicationServices.Application.ShowModalDialog(DialogFactory.CreateCleanParamForm());
        }

        [CommandMethod("Kad_Group")]
        public static void KadGroup()
        {
            if (!LicenseGate.IsLicensed()) return;
            if (!DialogFactory.IsLicenseExist()) return;
            var doc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // SendStringToExecute queues the text for the command line, and the trailing space
            // ends the command name. Each call has its own try block, so a failure of the first
            // does not stop the second.
            try { doc.SendStringToExecute("_CLASSICGROUP ", false, false, false); } catch { }
            try { doc.SendStringToExecute("_GROUP ", false, false, false); } catch { }
        }
    }
}
