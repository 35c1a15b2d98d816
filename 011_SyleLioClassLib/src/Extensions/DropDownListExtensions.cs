using System;
using System.Data;
using System.Web.UI.WebControls;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;

namespace SyleLioClassLib.Extensions
{
    /// <summary>The portal's drop-down lists: each Populate* fills a list with its items and selects one.</summary>
    public static class DropDownListExtensions
    {
        /// <summary>The areas a support request may be about.</summary>
        public static void PopulateContactSupportProblemArea(this DropDownList dropDownList)
        {
            dropDownList.Items.Clear();
            foreach (string area in new[] { "Login", "Users", "Tokens", "Single Sign-On", "Audit Trail", "Licence", "Installation", "Other" })
            {
                dropDownList.Items.Add(new ListItem(area, area));
            }
        }

        /// <summary>The e-mail body formats (EmailFormat: 0 text, 1 HTML), the given one selected.</summary>
        public static void PopulateEmailFormat(this DropDownList dropDownList, int selectedFormatId)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("Text", EmailFormat.Text.Id.ToString()));
            dropDownList.Items.Add(new ListItem("HTML", EmailFormat.Html.Id.ToString()));
            SelectValue(dropDownList, selectedFormatId.ToString());
        }

        /// <summary>The comparators of a list filter (FilterQueryComparatorsEnum numbers; None turns the filter off).</summary>
        public static void PopulateQueryFilterComparator(this DropDownList list, string selectedValue)
        {
            // one item a comparator
            list.Items.Clear();
            list.Items.Add(new ListItem("(no filter)", ((int)FilterQueryComparatorsEnum.None).ToString()));
            list.Items.Add(new ListItem("Equals", ((int)FilterQueryComparatorsEnum.Equal).ToString()));
            list.Items.Add(new ListItem("Contains", ((int)FilterQueryComparatorsEnum.Contains).ToString()));
            list.Items.Add(new ListItem("Starts with", ((int)FilterQueryComparatorsEnum.StartsWith).ToString()));
            SelectValue(list, selectedValue);
        }

        /// <summary>The comparators of a list filter as FilterComparatorType (selectedId: the one chosen).</summary>
        public static void PopulateFilterComparatorType(this DropDownList list, int selectedId)
        {
            // one item a comparator
            list.Items.Clear();
            foreach (FilterComparatorType comparator in FilterComparatorType.All)
            {
                list.Items.Add(new ListItem(comparator == FilterComparatorType.None ? "(no filter)" : comparator.Name, comparator.Id.ToString()));
            }
            SelectValue(list, selectedId.ToString());
        }

        /// <summary>The rows a grid page may show.</summary>
        public static void PopulateGridPageSizeLength(this DropDownList list, string selectedValue)
        {
            // the page sizes offered
            list.Items.Clear();
            foreach (int size in new int[] { 10, 20, 50, 100 })
            {
                list.Items.Add(new ListItem(size.ToString(), size.ToString()));
            }
            SelectValue(list, selectedValue);
        }

        /// <summary>
        /// The user list's role filter: every role (UserDefined) and each role the signed-in
        /// administrator may see (a super administrator's only for a super administrator).
        /// </summary>
        public static void PopulatePartnerUserRole(this DropDownList list, AdminRoleEnum loggedInAdminRole, string selectedValue)
        {
            // all roles first, then one item a role
            list.Items.Clear();
            list.Items.Add(new ListItem("(all roles)", ((int)AdminRoleEnum.UserDefined).ToString("D")));
            if (loggedInAdminRole == AdminRoleEnum.SuperAdmin)
            {
                list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelSuperAdministratorRole"), ((int)AdminRoleEnum.SuperAdministratorRole).ToString("D")));
            }
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelAdministratorRole"), ((int)AdminRoleEnum.AdministratorRole).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelUserManagerRole"), ((int)AdminRoleEnum.UserManager).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelHelpDeskPlusRole"), ((int)AdminRoleEnum.HelpdeskPlus).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelHelpDeskRole"), ((int)AdminRoleEnum.HelpDesk).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelNoAdministratorRole"), ((int)AdminRoleEnum.NoRole).ToString("D")));
            SelectValue(list, selectedValue);
        }

        /// <summary>The user fields an imported column may fill ("-1": not imported).</summary>
        public static void PopulateImportColumn(this DropDownList list)
        {
            // not imported, then one item a field
            list.Items.Clear();
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportSelect"), "-1"));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportUsername"), ((int)UserImportColumnsEnum.LoginUserName).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportFirstName"), ((int)UserImportColumnsEnum.FirstName).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportLastName"), ((int)UserImportColumnsEnum.LastName).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImporteMail"), ((int)UserImportColumnsEnum.Email).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportCellPhone"), ((int)UserImportColumnsEnum.CellPhone).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportPassword"), ((int)UserImportColumnsEnum.Password).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelPIN"), ((int)UserImportColumnsEnum.Pin).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelSerialNumber"), ((int)UserImportColumnsEnum.SerialNumber).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelUserSsoName"), ((int)UserImportColumnsEnum.SsoName).ToString("D")));
            list.Items.Add(new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelTokenAlias"), ((int)UserImportColumnsEnum.TokenAlias).ToString("D")));
        }

        /// <summary>Where the user import reads users: a CSV file ("0") or the directory by LDAP (AuthenticationDirectoryEnum.Azure).</summary>
        public static void PopulatePartnerUserImportType(this DropDownList list, string selectedValue, bool addSelectItem)
        {
            // the two sources (a "choose" item first when asked)
            list.Items.Clear();
            if (addSelectItem)
            {
                list.Items.Add(new ListItem("(choose)", "-1"));
            }
            list.Items.Add(new ListItem("CSV file", "0"));
            list.Items.Add(new ListItem("Active Directory (LDAP)", ((int)AuthenticationDirectoryEnum.Azure).ToString("D")));
            SelectValue(list, selectedValue);
        }

        /// <summary>The tenants of a GetPartnerList data set (Id, Partner Name); addSelectItem: "(choose)" with value 0 first.</summary>
        public static void PopulatePartners(this DropDownList list, DataSet partners, bool addSelectItem, bool addAllItem)
        {
            // the optional first items, then one item a tenant
            list.Items.Clear();
            if (addSelectItem)
            {
                list.Items.Add(new ListItem("(choose an account)", "0"));
            }
            if (addAllItem)
            {
                list.Items.Add(new ListItem("(all accounts)", "-1"));
            }
            foreach (DataRow row in partners.Tables[0].Rows)
            {
                list.Items.Add(new ListItem(Convert.ToString(row["Partner Name"]), Convert.ToString(row["Id"])));
            }
        }

        /// <summary>How an import's notifications go: e-mail, and SMS when allowSms (the values are NotificationTransportEnum names).</summary>
        public static void PopulateSendNotificationTransport(this DropDownList list, string selectedValue, bool allowSms)
        {
            // e-mail always, SMS when the token type takes it
            list.Items.Clear();
            list.Items.Add(new ListItem("E-mail", "Email"));
            if (allowSms)
            {
                list.Items.Add(new ListItem("SMS", "Sms"));
            }
            SelectValue(list, selectedValue);
        }

        /// <summary>A user's secure mobile SSO option ([PartnerUserSSOActivation].[Secure SSO Option]; -1: the tenant's default).</summary>
        public static void PopulateSsoSecureMobileOption(this DropDownList list, string selectedValue)
        {
            // the tenant's default, off or on
            list.Items.Clear();
            list.Items.Add(new ListItem("(account default)", "-1"));
            list.Items.Add(new ListItem("Off", "0"));
            list.Items.Add(new ListItem("On", "1"));
            SelectValue(list, selectedValue);
        }

        /// <summary>Selects the item with the value, when the list has one.</summary>
        private static void SelectValue(DropDownList dropDownList, string value)
        {
            ListItem item = dropDownList.Items.FindByValue(value);
            if (item != null)
            {
                dropDownList.ClearSelection();
                item.Selected = true;
            }
        }
    }
}
