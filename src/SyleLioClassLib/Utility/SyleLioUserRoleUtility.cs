using System;
using SyleLioClassLib.Database;

namespace SyleLioClassLib
{
    /// <summary>The portal's administrator roles of a user.</summary>
    public static class SyleLioUserRoleUtility
    {
        /// <summary>
        /// The administrator role of a user: [Super Admin Privilege] "Y" is a super admin, else
        /// [Admin Privilege] as the portal's user pages write it (S = super admin, Y = tenant admin,
        /// 1 = user manager, 2 = helpdesk plus, 3 = helpdesk).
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
                case "S":
                    return Enums.AdminRoleEnum.SuperAdmin;
                case "Y":
                    return Enums.AdminRoleEnum.PartnerAdmin;
                case "3":
                    return Enums.AdminRoleEnum.HelpdeskAdmin;
                case "2":
                    return Enums.AdminRoleEnum.HelpdeskPlus;
                case "1":
                    return Enums.AdminRoleEnum.UserManager;
                default:
                    return Enums.AdminRoleEnum.None;
            }
        }

        /// <summary>Every administrator role of the portal (the roles a page open to all administrators admits).</summary>
        public static Enums.AdminRoleEnum[] GetAdminRoleList()
        {
            return new Enums.AdminRoleEnum[]
            {
                Enums.AdminRoleEnum.SuperAdmin,
                Enums.AdminRoleEnum.PartnerAdmin,
                Enums.AdminRoleEnum.UserManager,
                Enums.AdminRoleEnum.HelpdeskAdmin,
                Enums.AdminRoleEnum.HelpdeskPlus
            };
        }

        /// <summary>The roles that own the application: super admins, tenant admins and user managers (no helpdesk roles).</summary>
        public static Enums.AdminRoleEnum[] GetAdminRoleApplicationOwnerList()
        {
            return new Enums.AdminRoleEnum[]
            {
                Enums.AdminRoleEnum.SuperAdmin,
                Enums.AdminRoleEnum.PartnerAdmin,
                Enums.AdminRoleEnum.UserManager
            };
        }

        /// <summary>A super admin.</summary>
        public static bool IsUserSuperAdmin(TablePartnerUser user)
        {
            return GetAdminRole(user) == Enums.AdminRoleEnum.SuperAdmin;
        }

        /// <summary>A tenant administrator (not a super admin).</summary>
        public static bool IsUserAdmin(TablePartnerUser user)
        {
            return GetAdminRole(user) == Enums.AdminRoleEnum.PartnerAdmin;
        }

        /// <summary>One of the helpdesk roles (helpdesk admin or helpdesk plus).</summary>
        public static bool IsUserHelpDeskSupport(TablePartnerUser user)
        {
            Enums.AdminRoleEnum role = GetAdminRole(user);
            return role == Enums.AdminRoleEnum.HelpdeskAdmin || role == Enums.AdminRoleEnum.HelpdeskPlus;
        }

        /// <summary>The [Admin Privilege] code of a role (S super admin, Y tenant admin, 1 user manager, 2 help desk plus, 3 help desk, N none).</summary>
        public static string ConvertAdminRoleToAdminPriv(Enums.AdminRoleEnum role)
        {
            switch (role)
            {
                case Enums.AdminRoleEnum.SuperAdmin:
                    return "S";
                case Enums.AdminRoleEnum.PartnerAdmin:
                    return "Y";
                case Enums.AdminRoleEnum.UserManager:
                    return "1";
                case Enums.AdminRoleEnum.HelpdeskPlus:
                    return "2";
                case Enums.AdminRoleEnum.HelpdeskAdmin:
                    return "3";
                default:
                    return "N";
            }
        }

        /// <summary>A helpdesk manager: the helpdesk plus role.</summary>
        public static bool IsUserHelpDeskManager(TablePartnerUser user)
        {
            return GetAdminRole(user) == Enums.AdminRoleEnum.HelpdeskPlus;
        }
    }
}
