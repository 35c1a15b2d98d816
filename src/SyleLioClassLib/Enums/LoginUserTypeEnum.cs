namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>Whose credentials ValidateUser checks: an end user, or an administrator of the portal.</summary>
    public enum LoginUserTypeEnum
    {
        EndUser = 0,
        AdminPortalUser = 1,
        // the SSO site's names: its web portal's users, and administrators of the portal
        WebPortal = EndUser,
        PortalAdmin = AdminPortalUser,
        /// <summary>The portal's login by e-mail address instead of login name (appSetting Login.Type EMAIL).</summary>
        EMAIL = 2
    }
}
