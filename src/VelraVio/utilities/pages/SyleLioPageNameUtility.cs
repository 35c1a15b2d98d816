/*
 * Holds the lowercase page names that identify admin pages, each exposed as a static string. Each
 * getter returns the same string literal on every call. Ordinary string equality is
 * case-sensitive, so callers comparing against these values must pass names in this exact
 * lowercase form.
 */
namespace VelraVio.utilities.pages
{
    public static class SyleLioPageNameUtility
    {
        public static string About
        {
            get { return "about"; }
        }

        public static string BatchDetail
        {
            get { return "batchdetail"; }
        }

        public static string Batches
        {
            get { return "batches"; }
        }

        public static string ClientCustomize
        {
            get { return "clientcustomize"; }
        }

        /// <summary>
        /// Property names are PascalCase, while the returned values are all lowercase with no
        /// separators. For example, ClientCustomizeSMS yields "clientcustomizesms".
        /// </summary>
        public static string ClientCustomizeSMS
        {
            get { return "clientcustomizesms"; }
        }

        public static string ClientCustomizeU2F
        {
            get { return "clientcustomizeu2f"; }
        }

        public static string ClientCustomizeUAF
        {
            get { return "clientcustomizeuaf"; }
        }

        public static string ClientDetail
        {
            get { return "clientdetail"; }
        }

        public static string ClientSettings
        {
            get { return "clientsettings"; }
        }

        public static string ClientSSOPolicies
        {
            get { return "clientssopolicies"; }
        }

        public static string ClientSSORoles
        {
            get { return "clientssoroles"; }
        }

        public static string ContactSupport
        {
            get { return "contactsupport"; }
        }

        public static string DeviceDetail
        {
            get { return "devicedetail"; }
        }

        public static string DeviceImport
        {
            get { return "deviceimport"; }
        }

        public static string Downloads
        {
            get { return "downloads"; }
        }

        public static string FileConfiguration
        {
            get { return "fileconfiguration"; }
        }

        public static string GroupDetail
        {
            get { return "groupdetail"; }
        }

        public static string Groups
        {
            get { return "groups"; }
        }

        public static string JobPrintDetail
        {
            get { return "jobprintdetail"; }
        }

        public static string ManageDashboard
        {
            get { return "managedashboard"; }
        }

        public static string PartnerUserDetail
        {
            // PartnerUserDetail and PartnerUserDetailGroups are distinct values: an equality check
            // for one does not match the other, although the shorter is a prefix of the longer.
            get { return "partneruserdetail"; }
        }

        public static string PartnerUserDetailGroups
        {
            get { return "partneruserdetailgroups"; }
        }

        /// <summary>
        /// PartnerUserImport is a public static field rather than a getter-only property. It is
        /// read the same way, but it can also be assigned, and any assignment changes the value for
        /// every later reader in the process.
        /// </summary>
        public static string PartnerUserImport = "partneruserimport";

        public static string PartnerUserLicenseAcknowledgment
        {
            get { return "partneruserlicenseacknowledgment"; }
        }

        public static string SSOApps
        {
            get { return "ssoapps"; }
        }

        public static string TermsOfUseEditor
        {
            get { return "termsofuseeditor"; }
        }

        public static string TrueUpReport
        {
            get { return "trueupreport"; }
        }
    }
}
