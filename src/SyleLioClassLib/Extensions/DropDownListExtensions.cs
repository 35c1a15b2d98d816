using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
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

        /// <summary>Fills the list with items (text, value) and selects the one whose value is selected (else the first).</summary>
        private static void FillItems(DropDownList dropDownList, string selected, params string[] textsAndValues)
        {
            // one item a pair of text and value
            dropDownList.Items.Clear();
            for (int index = 0; index + 1 < textsAndValues.Length; index += 2)
            {
                dropDownList.Items.Add(new ListItem(textsAndValues[index], textsAndValues[index + 1]));
            }
            // the value asked for, when the list has it
            SelectValue(dropDownList, selected ?? string.Empty);
        }

        /// <summary>Whether a token is given to a user: all (-1), not assigned (0), assigned (1).</summary>
        public static void PopulateDeviceUserStatus(this DropDownList dropDownList, string selected)
        {
            FillItems(dropDownList, selected,
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelAll"), "-1",
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelUnassigned"), "0",
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelAssigned"), "1");
        }

        /// <summary>A token's status (DeviceEnabledStatusEnum); with includeAll also all (-2).</summary>
        public static void PopulateDeviceEnabledStatus(this DropDownList dropDownList, string selected, bool includeAll = true)
        {
            // the statuses, then "all" in front when asked
            FillItems(dropDownList, selected,
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelEnabled"), ((int)DeviceEnabledStatusEnum.Enabled).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelDisabled"), ((int)DeviceEnabledStatusEnum.Disabled).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelInventory"), ((int)DeviceEnabledStatusEnum.Inventory).ToString());
            if (includeAll)
            {
                dropDownList.Items.Insert(0, new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelAll"), "-2"));
                SelectValue(dropDownList, selected);
            }
        }

        /// <summary>The kinds of token, after "all" (-1): the token list's filter.</summary>
        public static void PopulateDeviceType(this DropDownList dropDownList, string selected)
        {
            PopulateDeviceType(dropDownList, selected, DeviceTypeOptionsEnum.ShowAll);
            dropDownList.Items.Insert(0, new ListItem(SyleLioMessageUtility.GetSystemMessage("GEN_LabelAll"), "-1"));
            SelectValue(dropDownList, selected);
        }

        /// <summary>The kinds of token a token may be made as (Restricted: the ones users are given on import, after "no token" (-1)).</summary>
        public static void PopulateDeviceType(this DropDownList dropDownList, string selected, DeviceTypeOptionsEnum options)
        {
            // the kinds, each with its name
            DeviceTypesEnum[] types = options == DeviceTypeOptionsEnum.Restricted
                ? new[] { DeviceTypesEnum.SurePassIdMobileApp, DeviceTypesEnum.OathHard, DeviceTypesEnum.Yubikey, DeviceTypesEnum.Fido, DeviceTypesEnum.Messaging }
                : new[] { DeviceTypesEnum.OathHard, DeviceTypesEnum.SurePassIdDesktopTOTP, DeviceTypesEnum.SurePassIdMobileApp, DeviceTypesEnum.GoogleAuthenticator,
                          DeviceTypesEnum.MatrixCard, DeviceTypesEnum.Yubikey, DeviceTypesEnum.Fido, DeviceTypesEnum.Messaging, DeviceTypesEnum.Voice };
            List<string> items = new List<string>();
            foreach (DeviceTypesEnum type in types)
            {
                items.Add(DeviceTypeExtensions.GetDeviceTypeDisplayText((short)type));
                items.Add(((int)type).ToString());
            }
            if (options == DeviceTypeOptionsEnum.Restricted)
            {
                items.Insert(0, SyleLioMessageUtility.GetSystemMessage("GEN_LabelNoToken"));
                items.Insert(1, "-1");
            }
            FillItems(dropDownList, selected, items.ToArray());
        }

        /// <summary>
        /// The one-time code algorithms a token may be made with (TOTP128Counter: time based
        /// only); with showNoneOption also "none" (-1).
        /// </summary>
        public static void PopulateOtpType(this DropDownList dropDownList, string selected, OTPTypeOptionsEnum options = OTPTypeOptionsEnum.All,
            bool showNoneOption = false)
        {
            // the user import's lists (no hash choice beside them) offer the SHA-1 types themselves
            bool sha1Types = options == OTPTypeOptionsEnum.RestrictedForTotpHotp || options == OTPTypeOptionsEnum.Yubikey;

            // event and time, or time only
            List<string> items = new List<string>();
            if (options != OTPTypeOptionsEnum.TOTP128Counter)
            {
                items.Add(SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeEvent"));
                items.Add(((int)(sha1Types ? OTPTypesEnum.OATH_C_SHA1 : OTPTypesEnum.OATH_C)).ToString());
            }
            items.Add(SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeTime"));
            items.Add(((int)(sha1Types ? OTPTypesEnum.OATH_T_SHA1 : OTPTypesEnum.OATH_T)).ToString());
            if (showNoneOption)
            {
                items.Insert(0, SyleLioMessageUtility.GetSystemMessage("GEN_LabelNone"));
                items.Insert(1, ((int)OTPTypesEnum.None).ToString());
            }
            FillItems(dropDownList, selected, items.ToArray());
        }

        /// <summary>
        /// The one-time code algorithms as above; for a FIDO key (options Fido) the FIDO protocols
        /// instead (U2F, UAF), offered when the tenant's settings have FIDO on, after "none" (-1).
        /// </summary>
        public static void PopulateOtpType(this DropDownList dropDownList, string selected, OTPTypeOptionsEnum options, bool showNoneOption,
            Database.TablePartnerSettings partnerSettings)
        {
            // the algorithms of an OATH token
            if (options != OTPTypeOptionsEnum.Fido)
            {
                PopulateOtpType(dropDownList, selected, options, showNoneOption);
                return;
            }

            // the FIDO protocols the tenant allows
            List<string> items = new List<string>();
            items.Add(SyleLioMessageUtility.GetSystemMessage("GEN_LabelNone"));
            items.Add(((int)OTPTypesEnum.None).ToString());
            if (Configuration.SyleLioConfiguration.FidoIsEnabled(partnerSettings))
            {
                items.Add(FidoType.U2F.ToString());
                items.Add(((int)FidoType.U2F).ToString());
                items.Add(FidoType.UAF.ToString());
                items.Add(((int)FidoType.UAF).ToString());
            }
            FillItems(dropDownList, selected, items.ToArray());
        }

        /// <summary>The code lengths a token may have (Item8 / OTP_LENGTH_OPTIONS_6: that length only).</summary>
        public static void PopulateOtpLength(this DropDownList dropDownList, string selected, OTPLengthOptionsEnum options = OTPLengthOptionsEnum.All)
        {
            if (options == OTPLengthOptionsEnum.Item8)
            {
                FillItems(dropDownList, selected, "8", "8");
            }
            else if (options == OTPLengthOptionsEnum.OTP_LENGTH_OPTIONS_6)
            {
                FillItems(dropDownList, selected, "6", "6");
            }
            else
            {
                FillItems(dropDownList, selected, "6", "6", "8", "8");
            }
        }

        /// <summary>The HMAC hashes of an OATH token (HmacShaTypesEnum).</summary>
        public static void PopulateOtpHmacSha(this DropDownList dropDownList)
        {
            FillItems(dropDownList, ((int)HmacShaTypesEnum.Item1).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelHmacSha1"), ((int)HmacShaTypesEnum.Item1).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelHmacSha256"), ((int)HmacShaTypesEnum.Item256).ToString());
        }

        /// <summary>The makers of tokens an import may name.</summary>
        public static void PopulateManufacturer(this DropDownList dropDownList, string selected)
        {
            FillItems(dropDownList, selected, "SyleLio", "SyleLio", "Yubico", "Yubico", "Feitian", "Feitian", "Other", "Other");
        }

        /// <summary>The kinds of token import file (DeviceImportFileFormatEnum).</summary>
        public static void PopulateImportDeviceFormat(this DropDownList dropDownList, string selected)
        {
            FillItems(dropDownList, selected,
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportFormatCsv"), ((int)DeviceImportFileFormatEnum.Csv).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportFormatXml"), ((int)DeviceImportFileFormatEnum.Xml).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportFormatMatrix"), ((int)DeviceImportFileFormatEnum.Matrix).ToString());
        }

        /// <summary>How the keys of a token import file are protected: in clear.</summary>
        public static void PopulateImportDeviceEncryption(this DropDownList dropDownList, string selected)
        {
            FillItems(dropDownList, selected, SyleLioMessageUtility.GetSystemMessage("GEN_LabelImportEncryptionNone"), "0");
        }

        /// <summary>What a column of a CSV token file holds (DeviceImportColumnsEnum; -1 not imported).</summary>
        public static void PopulateDeviceImportColumn(this DropDownList dropDownList)
        {
            FillItems(dropDownList, "-1",
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceImportNotUsed"), "-1",
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceImportSerialNumber"), ((int)DeviceImportColumnsEnum.SerialNumber).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceImportSecretKey"), ((int)DeviceImportColumnsEnum.SecretKey).ToString(),
                SyleLioMessageUtility.GetSystemMessage("GEN_LabelDeviceImportSecretKeyBase32"), ((int)DeviceImportColumnsEnum.SecretKeyBase32).ToString());
        }

        /// <summary>The audit actions with "All" (-1) first, the given one selected.</summary>
        public static void PopulateAuditAction(this DropDownList dropDownList, int selectedActionId)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("All", AuditAction.All.Id.ToString()));
            for (int actionId = 1; actionId < 1000; actionId++)
            {
                AuditAction action = AuditAction.Find(actionId);
                if (action != null)
                {
                    dropDownList.Items.Add(new ListItem(action.Name, action.Id.ToString()));
                }
            }
            SelectValue(dropDownList, selectedActionId.ToString());
        }

        /// <summary>The audit severities (each value once) with "All" (-1) first, the given one selected.</summary>
        public static void PopulateAuditSeverity(this DropDownList dropDownList, int selectedSeverity)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("All", AuditSeverity.All.Id().ToString()));
            foreach (short severity in Enum.GetValues(typeof(AuditSeverity)).Cast<short>().Distinct())
            {
                if (severity >= 0)
                {
                    dropDownList.Items.Add(new ListItem(((AuditSeverity)severity).ToString(), severity.ToString()));
                }
            }
            SelectValue(dropDownList, selectedSeverity.ToString());
        }

        /// <summary>Enabled (1) and Disabled (0), the given one selected.</summary>
        public static void PopulateEnabledDisabled(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("Enabled", "1"));
            dropDownList.Items.Add(new ListItem("Disabled", "0"));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>The hours of a 12-hour clock, 1 to 12, the given one selected.</summary>
        public static void PopulateHours(this DropDownList dropDownList, short selectedHour)
        {
            PopulateNumbers(dropDownList, 1, 12, selectedHour);
        }

        /// <summary>AM (0) and PM (1), PM selected when afterNoon.</summary>
        public static void PopulateAmPm(this DropDownList dropDownList, bool afterNoon)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("AM", "0"));
            dropDownList.Items.Add(new ListItem("PM", "1"));
            SelectValue(dropDownList, afterNoon ? "1" : "0");
        }

        /// <summary>Minutes (or seconds) 0 to 59, the given one selected.</summary>
        public static void PopulateMinutesTimeSpan(this DropDownList dropDownList, int selectedMinute)
        {
            PopulateNumbers(dropDownList, 0, 59, selectedMinute);
        }

        /// <summary>Seconds 0 to 59, the given one selected.</summary>
        public static void PopulateSeconds(this DropDownList dropDownList, int selectedSecond)
        {
            PopulateNumbers(dropDownList, 0, 59, selectedSecond);
        }

        /// <summary>Hours of a time span, 1 to 23 (0 to 23 with includeZero), the given one selected.</summary>
        public static void PopulateHoursTimeSpan(this DropDownList dropDownList, int selectedHours, bool includeZero = false)
        {
            PopulateNumbers(dropDownList, includeZero ? 0 : 1, 23, selectedHours);
        }

        /// <summary>Days of a time span, 0 to 30, the given one selected.</summary>
        public static void PopulateDaysTimeSpan(this DropDownList dropDownList, int selectedDays)
        {
            PopulateNumbers(dropDownList, 0, 30, selectedDays);
        }

        /// <summary>How a SAML2 app may be started (SSOAppsStartOptionsEnum but the policy's own value), the given one selected.</summary>
        public static void PopulateSsoAppStartOptions(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("Started by the service provider", ((int)SSOAppsStartOptionsEnum.ProviderInitiated).ToString()));
            dropDownList.Items.Add(new ListItem("Started by the service provider or the IdP", ((int)SSOAppsStartOptionsEnum.AllowIdPInitiation).ToString()));
            dropDownList.Items.Add(new ListItem("Started by the IdP only", ((int)SSOAppsStartOptionsEnum.IdpOnly).ToString()));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>The SAML2 bindings a service provider's single logout may use, the given one selected.</summary>
        public static void PopulateSsoSloBinding(this DropDownList dropDownList, string selectedBinding)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("HTTP-POST", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"));
            dropDownList.Items.Add(new ListItem("HTTP-Redirect", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"));
            SelectValue(dropDownList, selectedBinding);
        }

        /// <summary>What a SAML2 app's NameID is made from (SSOSubjectSourceEnum), the given one selected.</summary>
        public static void PopulateSsoSubjectSource(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("E-mail address", ((int)SSOSubjectSourceEnum.Email).ToString()));
            dropDownList.Items.Add(new ListItem("Login name", ((int)SSOSubjectSourceEnum.UserName).ToString()));
            dropDownList.Items.Add(new ListItem("SSO name", ((int)SSOSubjectSourceEnum.SsoName).ToString()));
            dropDownList.Items.Add(new ListItem("Persistent id", ((int)SSOSubjectSourceEnum.Persistent).ToString()));
            dropDownList.Items.Add(new ListItem("Transient id", ((int)SSOSubjectSourceEnum.Transient).ToString()));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>The kind of a SAML2 app's subject ([SSO Subject Type]; 0 the user), the given one selected.</summary>
        public static void PopulateSsoSubjectType(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("User", "0"));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>A policy day's access (DaysAccessTypeEnum), the given one selected.</summary>
        public static void PopulateSsoAccessTimeOptions(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("No access", ((int)DaysAccessTypeEnum.NoAccess).ToString()));
            dropDownList.Items.Add(new ListItem("Any time", ((int)DaysAccessTypeEnum.AnyTimeAccess).ToString()));
            dropDownList.Items.Add(new ListItem("Between the times", ((int)DaysAccessTypeEnum.TimeRestrictedAccess).ToString()));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>How a policy lets users in ([Partner User Identity Type], SSOAppsStartOptionsEnum), the given one selected.</summary>
        public static void PopulateSsoPolicyEnforcement(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("Sign in at the tenant's SSO site", ((int)SSOAppsStartOptionsEnum.LoginUsingPartnerSsoSite).ToString()));
            dropDownList.Items.Add(new ListItem("Started by the service provider", ((int)SSOAppsStartOptionsEnum.ProviderInitiated).ToString()));
            dropDownList.Items.Add(new ListItem("Started by the service provider or the IdP", ((int)SSOAppsStartOptionsEnum.AllowIdPInitiation).ToString()));
            dropDownList.Items.Add(new ListItem("Started by the IdP only", ((int)SSOAppsStartOptionsEnum.IdpOnly).ToString()));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>What checks an SSO user's first factor (UserAuthOption), the given one selected.</summary>
        public static void PopulateSsoUserAuthenticationType(this DropDownList dropDownList, string selectedValue)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("This server", ((int)UserAuthOption.None).ToString()));
            dropDownList.Items.Add(new ListItem("Token endpoint", ((int)UserAuthOption.VerisignTokenEndpoint).ToString()));
            dropDownList.Items.Add(new ListItem("RADIUS: one-time code", ((int)UserAuthOption.Radius_Otp).ToString()));
            dropDownList.Items.Add(new ListItem("RADIUS: native MFA", ((int)UserAuthOption.Radius_NativeMfa).ToString()));
            dropDownList.Items.Add(new ListItem("RADIUS: one-time code and Active Directory", ((int)UserAuthOption.Radius_Otp_AD).ToString()));
            dropDownList.Items.Add(new ListItem("RADIUS: native MFA and Active Directory", ((int)UserAuthOption.Radius_Native_AD).ToString()));
            SelectValue(dropDownList, selectedValue);
        }

        /// <summary>The API key permission templates (ApiPermissionTemplatesEnum names), the given one selected.</summary>
        public static void PopulateApiPermissions(this DropDownList dropDownList, string selectedTemplate)
        {
            dropDownList.Items.Clear();
            foreach (string template in Enum.GetNames(typeof(ApiPermissionTemplatesEnum)))
            {
                dropDownList.Items.Add(new ListItem(template, template));
            }
            SelectValue(dropDownList, selectedTemplate);
        }

        /// <summary>The licence types of a hosted install's tenants (LicenseType), the given one (default: yearly subscription) selected.</summary>
        public static void PopulateLicenseType(this DropDownList dropDownList, int? selectedLicenseTypeId = null)
        {
            dropDownList.Items.Clear();
            foreach (LicenseType licenseType in LicenseType.All)
            {
                dropDownList.Items.Add(new ListItem(licenseType.Name, licenseType.Id.ToString()));
            }
            SelectValue(dropDownList, (selectedLicenseTypeId ?? LicenseType.SubscriptionYearly.Id).ToString());
        }

        /// <summary>
        /// How a tenant keeps its secrets (KeyManagementProviderEnum numbers): none, the server's
        /// key, and with isKmsAllowed the key management services; forceSelection selected.
        /// required leaves "none" out unless it is the selection.
        /// </summary>
        public static void PopulateEncryptionType(this DropDownList dropDownList, string forceSelection, bool required, bool isKmsAllowed)
        {
            dropDownList.Items.Clear();
            List<KeyValuePair<string, KeyManagementProviderEnum>> providers = new List<KeyValuePair<string, KeyManagementProviderEnum>>();
            if (!required || forceSelection == KeyManagementProviderEnum.None.ToString("D"))
            {
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("None", KeyManagementProviderEnum.None));
            }
            providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("Server key (AES-GCM 256)", KeyManagementProviderEnum.AesGcm256));
            if (isKmsAllowed)
            {
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("Key service (AES-GCM 256)", KeyManagementProviderEnum.KmsAesGcm256));
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("Amazon KMS", KeyManagementProviderEnum.AmazonKms));
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("Thales Luna HSM", KeyManagementProviderEnum.ThalesLunaKsm));
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("Azure Key Vault", KeyManagementProviderEnum.AzureKeyVault));
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("Google Cloud KMS", KeyManagementProviderEnum.GoogleCloudKms));
                providers.Add(new KeyValuePair<string, KeyManagementProviderEnum>("HashiCorp Vault", KeyManagementProviderEnum.HashicorpKeyVault));
            }
            foreach (KeyValuePair<string, KeyManagementProviderEnum> provider in providers)
            {
                dropDownList.Items.Add(new ListItem(provider.Key, provider.Value.ToString("D")));
            }
            SelectValue(dropDownList, forceSelection);
        }

        /// <summary>After how many days passwords expire (0: never), the given number selected.</summary>
        public static void PopulateExpirationDays(this DropDownList dropDownList, string selectedDays)
        {
            dropDownList.Items.Clear();
            foreach (int days in new[] { 0, 30, 45, 60, 90, 120, 180, 365 })
            {
                dropDownList.Items.Add(new ListItem(days == 0 ? "Never" : days + " days", days.ToString()));
            }
            SelectValue(dropDownList, selectedDays);
        }

        /// <summary>
        /// Where a tenant's passwords are checked ([PartnerSettings].[DirectoryAuthType]): 0 the
        /// server, 1 a directory service, 2 an LDAP server; hostedRestricted (a hosted install
        /// that forbids it) offers the server only.
        /// </summary>
        public static void PopulateUserAuthenticationType(this DropDownList dropDownList, string selectedType, bool hostedRestricted)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("SyleLio ID server", "0"));
            if (!hostedRestricted)
            {
                dropDownList.Items.Add(new ListItem("Directory service", "1"));
                dropDownList.Items.Add(new ListItem("LDAP / Active Directory", "2"));
            }
            SelectValue(dropDownList, selectedType);
        }

        /// <summary>The time zones of this server, the given one (id or standard name) selected.</summary>
        public static void PopulateTimeZone(this DropDownList dropDownList, string selectedTimeZone)
        {
            dropDownList.Items.Clear();
            foreach (TimeZoneInfo timeZone in TimeZoneInfo.GetSystemTimeZones())
            {
                dropDownList.Items.Add(new ListItem(timeZone.DisplayName, timeZone.Id));
            }

            // A zone the server does not know (a Windows name on Linux) is kept as it is stored.
            if (!string.IsNullOrEmpty(selectedTimeZone) && dropDownList.Items.FindByValue(selectedTimeZone) == null)
            {
                dropDownList.Items.Insert(0, new ListItem(selectedTimeZone, selectedTimeZone));
            }
            SelectValue(dropDownList, selectedTimeZone);
        }

        /// <summary>The minutes 0 to 59, the given one selected.</summary>
        public static void PopulateMinutes(this DropDownList dropDownList, int selectedMinute)
        {
            PopulateNumbers(dropDownList, 0, 59, selectedMinute);
        }

        /// <summary>The SMS / voice gateways (SmsMessageProvider numbers), the given one selected.</summary>
        public static void PopulateSmsServerProvider(DropDownList dropDownList, string selectedProvider)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("None", ((short)SmsMessageProvider.None).ToString()));
            dropDownList.Items.Add(new ListItem("CellTrust", ((short)SmsMessageProvider.Cellit).ToString()));
            dropDownList.Items.Add(new ListItem("Twilio", ((short)SmsMessageProvider.Twilio).ToString()));
            SelectValue(dropDownList, selectedProvider);
        }

        /// <summary>The kinds of token a new user may get (DeviceType), the given one selected.</summary>
        public static void PopulateDeviceType(this DropDownList dropDownList, int default_value)
        {
            dropDownList.Items.Clear();
            foreach (DeviceType deviceType in DeviceType.All)
            {
                dropDownList.Items.Add(new ListItem(deviceType.Name, deviceType.Id.ToString()));
            }
            SelectValue(dropDownList, default_value.ToString());
        }

        /// <summary>The integration configuration files (ConfigurationFileType).</summary>
        public static void PopulateConfigurationFileType(this DropDownList dropDownList)
        {
            dropDownList.Items.Clear();
            foreach (ConfigurationFileType fileType in ConfigurationFileType.All)
            {
                dropDownList.Items.Add(new ListItem(fileType.Name, fileType.Id.ToString()));
            }
        }

        /// <summary>The ADFS adapter's authentication modes, the given one (default: second factor only) selected.</summary>
        public static void PopulateAuthenticationMode(this DropDownList dropDownList, int? selectedModeId)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("Second factor only", AuthenticationMode.SecondFactorOnly.Id().ToString()));
            dropDownList.Items.Add(new ListItem("Password and second factor", AuthenticationMode.FirstAndSecondFactor.Id().ToString()));
            SelectValue(dropDownList, (selectedModeId ?? AuthenticationMode.SecondFactorOnly.Id()).ToString());
        }

        /// <summary>What the ADFS adapter starts by itself (AutoStartMethod), the given one selected.</summary>
        public static void PopulateAutoStartMethod(this DropDownList dropDownList, int? selectedMethodId)
        {
            dropDownList.Items.Clear();
            foreach (AutoStartMethod method in AutoStartMethod.All)
            {
                dropDownList.Items.Add(new ListItem(method.Name, method.Id.ToString()));
            }
            SelectValue(dropDownList, (selectedMethodId ?? AutoStartMethod.SyleLioIDMobileApp.Id).ToString());
        }

        /// <summary>How the PAM module has the passcode sent (OneTimePasscodeType), the given one (default: the first) selected.</summary>
        public static void PopulateOneTimePasscodeType(this DropDownList dropDownList, int? selectedTypeId = null)
        {
            dropDownList.Items.Clear();
            foreach (OneTimePasscodeType passcodeType in OneTimePasscodeType.All)
            {
                dropDownList.Items.Add(new ListItem(passcodeType.Name, passcodeType.Id.ToString()));
            }
            if (selectedTypeId.HasValue)
            {
                SelectValue(dropDownList, selectedTypeId.Value.ToString());
            }
        }

        /// <summary>The hours 0 to 23 of a lifetime, the given one selected.</summary>
        public static void PopulateHours(this DropDownList dropDownList, int selectedHours)
        {
            PopulateNumbers(dropDownList, 0, 23, selectedHours);
        }

        /// <summary>The numbers from first to last, the given one selected.</summary>
        private static void PopulateNumbers(DropDownList dropDownList, int first, int last, int selectedNumber)
        {
            dropDownList.Items.Clear();
            for (int number = first; number <= last; number++)
            {
                dropDownList.Items.Add(new ListItem(number.ToString(), number.ToString()));
            }
            SelectValue(dropDownList, selectedNumber.ToString());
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
