namespace SyleLioClassLib.Enums
{
    /// <summary>Administrator role of a user ([PartnerUser].[Admin Privilege] / [Super Admin Privilege]).</summary>
    public enum AdminRoleEnum
    {
        Unknown = -1,
        None = 0,
        UserManager = 1,
        HelpdeskAdmin = 2,
        HelpdeskPlus = 3,
        PartnerAdmin = 4,
        SuperAdmin = 5,
        MobileDeviceUser = 6,
        STdefaultEndUserRole = 7,
        API = 8,
        Auditor = 9,
        Administrator = PartnerAdmin,
        Admin = PartnerAdmin,
        SuperUser = SuperAdmin,
        // the names the portal's user pages use ([Admin Privilege] codes: S super admin, Y tenant admin,
        // 1 user manager, 2 help desk plus, 3 help desk, N none)
        RootAdmin = SuperAdmin,
        ServerAdmin = SuperAdmin,
        SuperAdministratorRole = SuperAdmin,
        AdministratorRole = PartnerAdmin,
        HelpDeskAdmin = HelpdeskPlus,
        SyleLioSysSupport = HelpdeskPlus,
        HelpDeskUser = HelpdeskAdmin,
        HelpDesk = HelpdeskAdmin,
        PartnerSupport = HelpdeskAdmin,
        NoRole = None,
        PartnerUser = None,
        // the user list's role filter: every role
        UserDefined = 10,
        // the portal's names: a user with no administrator role, a limited and a read-only tenant administrator
        REGULAR = None,
        EndUser = None,
        PartnerAdminLimited = UserManager,
        PartnerAdminReadonly = Auditor
    }
}
