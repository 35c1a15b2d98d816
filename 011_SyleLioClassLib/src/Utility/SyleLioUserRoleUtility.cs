using System;
using SyleLioClassLib.Database;

namespace SyleLioClassLib
{
    public static class SyleLioUserRoleUtility
    {
        /// <summary>
        /// The administrator role of a user: [Super Admin Privilege] "Y" is a super admin, else
        /// [Admin Privilege] A/S = tenant admin, H = helpdesk admin, P = helpdesk plus, U = user manager.
        /// </summary>
        public static Enums.AdminRoleEnum GetAdminRole(TablePartnerUser user)
        {
            if (user == null)
            {
                return Enums.AdminRoleEnum.None;
            }

            if (string.Equals(user.SuperAdminPrivilege, "Y", StringComparison.OrdinalIgnoreCase))
            {
                return Enums.AdminRoleEnum.SuperAdmin;
            }

            switch ((user.AdminPrivilege ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "A":
                case "Y":
                case "S":
                    return Enums.AdminRoleEnum.PartnerAdmin;
                case "H":
                    return Enums.AdminRoleEnum.HelpdeskAdmin;
                case "P":
                    return Enums.AdminRoleEnum.HelpdeskPlus;
                case "U":
                    return Enums.AdminRoleEnum.UserManager;
                default:
                    return Enums.AdminRoleEnum.None;
            }
        }
    }
}
