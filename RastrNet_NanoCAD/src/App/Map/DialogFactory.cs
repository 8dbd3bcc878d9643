/*
 * Static helpers that the commands use to check licence and registration and to obtain their
 * dialog forms. Registration checks first copy SessionState.AutoCadMode into
 * RastrNet.Core.NativeMethods.IsAutoCAD, then ask one shared key store whether a valid key exists.
 * Form creators return new form instances that callers show modally through the host application.
 */
using Microsoft.Win32;

namespace App.Map
{
    public static class DialogFactory
    {
        /// <summary>
        /// Copies the session flag into the native layer. Later native calls read the copied value,
        /// so it is refreshed before each registration check and before the registration form is
        /// built.
        /// </summary>
        public static void ApplyAutoCadMode()
        {
            RastrNet.Core.NativeMethods.IsAutoCAD = SessionState.AutoCadMode;
        }

        public static bool AreSettingsReady()
        {
            return true;
        }

        /// <summary>
        /// The licence check of the Kad_* commands and the group commands: the licence gate.
        /// </summary>
        public static bool IsLicenseExist() => LicenseGate.IsLicensed();

        public static void Reset()
        {
        
        }

        /// <summary>
        /// Sets the AutoCAD mode first, so that the key store check runs in the same mode as the
        /// current session.
        /// </summary>
        public static bool IsRegistered()
        {
            ApplyAutoCadMode();
            return _keyStore.HasValidKey();
        }

        public static System.Windows.Forms.Form CreateRegistrationForm()
        {
            ApplyAutoCadMode();
            return new RastrNet.Ui.FrmRegistration();
        }

        public static System.Windows.Forms.Form CreateParameterForm()
        {
            return new RastrNet.Ui.FrmParameterStub();
        }

        public static System.Windows.Forms.Form CreateCleanParamForm()
        {
            return new RastrNet.Ui.FrmCleanParametrStub();
        }

        /// <summary>
        /// Receives the image entries gathered by GroupOperations.SelectRegionGroups, in the order
        /// they were collected.
        /// </summary>
        public static System.Windows.Forms.Form CreateSelectForm(System.Collections.Generic.List<GroupEntry> objects)
        {
            return new RastrNet.Ui.FrmSelectStub(objects);
        }

        public static System.Windows.Forms.Form CreateLoginForm()
        {
            return new RastrNet.Ui.FrmLoginStub();
        }

        public static void ShowOpenXmlStub()
        {
            System.Windows.Forms.MessageBox.Show("ЗАГЛУШКА: Open_Xml — шаг 4");
        }

        public static void ShowSaveXmlStub()
        {
            System.Windows.Forms.MessageBox.Show("ЗАГЛУШКА: Save_Xml — шаг 4");
        }

        public static System.Collections.Generic.List<Teigha.DatabaseServices.ObjectId> GetGroupObjects(object groupName)
        {
            return new System.Collections.Generic.List<Teigha.DatabaseServices.ObjectId>();
        }

        public static void NotifyLayer(string groupName)
        {
        }

        public static void NotifyLayerWithFlag(string groupName, bool addInTotalGroup)
        {
        }

        /// <summary>
        /// One key store instance, created with the class and used by every IsRegistered call.
        /// </summary>
        private static readonly RegistrationKeyStore _keyStore = new RegistrationKeyStore();
    }
}
