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
        SuperUser = SuperAdmin
    }
}
