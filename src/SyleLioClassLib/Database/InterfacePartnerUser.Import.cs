using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ElsaRix.Types;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;

namespace SyleLioClassLib.Database
{
    // The portal's user import (partneruserimport3): the rows of a CSV file or a directory search become users.
    public partial class InterfacePartnerUser
    {
        /// <summary>
        /// Imports the rows of importTable (column 0 the row id; only rows whose "selected" column
        /// is true when there is one) as users of the tenant. importMap holds, for each data column
        /// i + 1, the UserImportColumnsEnum number it fills (-1: not imported). A user that exists
        /// already is an error, or with mergeDuplicateUsers is updated. Each new user joins group
        /// groupId (-1: none) and gets a token made like deviceTemplate (none when it is null or
        /// of type -1), unless its row names the serial number of a free token to assign. The log
        /// of each row goes into importResults. With errors and without commitWithErrors nothing
        /// is saved. Notifications (account information, token activation by notificationTransport)
        /// go out once the users are saved. UnexpectedException tells of an error no row caused
        /// (GetLastError).
        /// </summary>
        public InterfaceDevice.ImportDeviceStats ImportPartnerUsers(Connection conn, KeyProviderInfo keyProvider, TablePartnerUser currentUser, int partnerId,
            int groupId, DataTable importTable, ArrayList importMap, ImportResults importResults, bool optionSendEmail, bool sendUserAccountInfo,
            bool sendDeviceActivationInfo, NotificationTransportEnum notificationTransport, TableDevice deviceTemplate, bool commitWithErrors,
            bool mergeDuplicateUsers, IpAddressData ipAddressData, string userActivationTemplateName, string deviceActivationTemplateName)
        {
            InterfaceDevice.ImportDeviceStats stats = new InterfaceDevice.ImportDeviceStats();
            stats.OptionCommitWithErrors = commitWithErrors;
            stats.OptionSendEmail = optionSendEmail;
            LastError = string.Empty;

            // the users saved and their new tokens, notified once everything is committed
            List<TablePartnerUser> savedUsers = new List<TablePartnerUser>();
            List<TableDevice> savedDevices = new List<TableDevice>();
            List<int> resultRows = new List<int>();
            bool transactionOpen = false;

            try
            {
                TablePartner partner = new InterfacePartner().GetPartner(conn, partnerId);
                if (partner == null)
                {
                    throw new InvalidOperationException("Account " + partnerId + " not found");
                }

                conn.SqlTransactionRequest(TransactionTypeEnum.Begin, 1);
                transactionOpen = true;

                bool hasSelection = importTable.Columns.Contains("selected");
                foreach (DataRow row in importTable.Rows)
                {
                    // only the rows chosen on the previous page
                    if (hasSelection && !(row["selected"] is bool && (bool)row["selected"]))
                    {
                        continue;
                    }

                    // the row's fields by what they are mapped to
                    Dictionary<UserImportColumnsEnum, string> fields = ReadImportFields(row, importMap);
                    string loginName = ImportField(fields, UserImportColumnsEnum.LoginUserName);
                    string serialNumber = ImportField(fields, UserImportColumnsEnum.SerialNumber);

                    bool updated;
                    string error = ImportUserRow(conn, keyProvider, partner, groupId, fields, deviceTemplate, mergeDuplicateUsers, stats, savedUsers, savedDevices,
                        out updated);
                    if (error != null)
                    {
                        stats.UserAddErrorCount++;
                        importResults.AddResult("Error", loginName, serialNumber, error, string.Empty);
                        resultRows.Add(-1);
                    }
                    else
                    {
                        TableDevice device = savedDevices[savedDevices.Count - 1];
                        importResults.AddResult(updated ? "Updated" : "Added", loginName, device == null ? serialNumber : device.PrintedSerialNumber,
                            string.Empty, string.Empty);
                        resultRows.Add(savedUsers.Count - 1);
                    }
                }

                // with errors and without "commit with errors" nothing is kept
                if (stats.UserAddErrorCount > 0 && !commitWithErrors)
                {
                    conn.SqlTransactionRequest(TransactionTypeEnum.Rollback, 1);
                    transactionOpen = false;
                    return stats;
                }
                conn.SqlTransactionRequest(TransactionTypeEnum.Commit, 1);
                transactionOpen = false;
            }
            catch (Exception ex)
            {
                // an error no row caused undoes the import
                LastError = ex.Message;
                stats.UnexpectedException = true;
                if (transactionOpen)
                {
                    conn.SqlTransactionRequest(TransactionTypeEnum.Rollback, 1);
                }
                return stats;
            }

            // the notifications of the saved users, noted in their log rows
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
            for (int resultIndex = 0; resultIndex < resultRows.Count; resultIndex++)
            {
                if (resultRows[resultIndex] < 0)
                {
                    continue;
                }
                TablePartnerUser user = savedUsers[resultRows[resultIndex]];
                TableDevice device = savedDevices[resultRows[resultIndex]];
                string notification = NotifyImportedUser(conn, user, settings, device, sendUserAccountInfo, sendDeviceActivationInfo, notificationTransport,
                    ipAddressData, userActivationTemplateName, deviceActivationTemplateName, stats);
                importResults.Tables[0].Rows[resultIndex]["NotificationMessage"] = notification;
            }
            return stats;
        }

        /// <summary>Adds (or, when it exists and merging is on, updates) the user of one row; the error text, or null.</summary>
        private string ImportUserRow(Connection conn, KeyProviderInfo keyProvider, TablePartner partner, int groupId, Dictionary<UserImportColumnsEnum, string> fields,
            TableDevice deviceTemplate, bool mergeDuplicateUsers, InterfaceDevice.ImportDeviceStats stats, List<TablePartnerUser> savedUsers, List<TableDevice> savedDevices,
            out bool updated)
        {
            updated = false;

            // the login name is required
            string loginName = ImportField(fields, UserImportColumnsEnum.LoginUserName);
            if (string.IsNullOrEmpty(loginName))
            {
                return "The login name is missing";
            }

            // the e-mail address and cell phone number must be valid when given
            string email = ImportField(fields, UserImportColumnsEnum.Email);
            if (!string.IsNullOrEmpty(email) && !email.IsEmailValid())
            {
                return "The e-mail address is not valid: " + email;
            }
            string cellPhone = ImportField(fields, UserImportColumnsEnum.CellPhone);
            if (!string.IsNullOrEmpty(cellPhone))
            {
                (PhoneNumber phoneNumber, string error, string pretty) = PhoneNumber.TryCreate(cellPhone, "US");
                if (error != null)
                {
                    return "The cell phone number is not valid: " + cellPhone;
                }
                cellPhone = phoneNumber.E164;
            }

            // a password, or else a PIN, stored as the tenant keeps secrets
            string password = ImportField(fields, UserImportColumnsEnum.Password);
            if (string.IsNullOrEmpty(password))
            {
                password = ImportField(fields, UserImportColumnsEnum.Pin);
            }

            // a token the row names must be the tenant's and free (or the user's own)
            TablePartnerUser user = FindPartnerUserByLoginName(conn, partner.Id, loginName);
            TableDevice device = null;
            string serialNumber = ImportField(fields, UserImportColumnsEnum.SerialNumber);
            string tokenAlias = ImportField(fields, UserImportColumnsEnum.TokenAlias);
            if (!string.IsNullOrEmpty(serialNumber))
            {
                DataTable free = conn.Select("SELECT * FROM [Device] WHERE [Partner Id]=@p0 AND [Printed Serial Number]=@p1", partner.Id, serialNumber);
                if (free.Rows.Count == 0)
                {
                    return "Token " + serialNumber + " not found";
                }
                device = RowMapper.Map<TableDevice>(free.Rows[0]);
                if (device.AssignedPartnerUserId.HasValue && (user == null || device.AssignedPartnerUserId.Value != user.Id))
                {
                    return "Token " + serialNumber + " is assigned to another user";
                }
            }

            if (user != null && !mergeDuplicateUsers)
            {
                return "The user exists already";
            }

            string ssoName = ImportField(fields, UserImportColumnsEnum.SsoName);
            if (user == null)
            {
                // a new user without an administrator role
                user = new TablePartnerUser();
                user.PartnerId = partner.Id;
                user.LoginName = loginName;
                user.FirstName = ImportField(fields, UserImportColumnsEnum.FirstName);
                user.LastName = ImportField(fields, UserImportColumnsEnum.LastName);
                user.Email = email;
                user.CellPhone = cellPhone;
                user.LoginPassword = string.IsNullOrEmpty(password) ? null : keyProvider.Protect(password);
                user.AdminPrivilege = "N";
                user.SuperAdminPrivilege = "N";
                user.GroupId = groupId > 0 ? (int?)groupId : null;
                TablePartnerUserSSOActivation activation = new TablePartnerUserSSOActivation();
                activation.SSOName = string.IsNullOrEmpty(ssoName) ? loginName : ssoName;
                if (!InsertPartnerUser(conn, user, activation))
                {
                    throw new InvalidOperationException(LastError);
                }
                stats.UserAddSuccessCount++;
            }
            else
            {
                // an existing user takes the fields the row gives
                user.FirstName = ImportField(fields, UserImportColumnsEnum.FirstName) ?? user.FirstName;
                user.LastName = ImportField(fields, UserImportColumnsEnum.LastName) ?? user.LastName;
                user.Email = string.IsNullOrEmpty(email) ? user.Email : email;
                user.CellPhone = string.IsNullOrEmpty(cellPhone) ? user.CellPhone : cellPhone;
                if (!string.IsNullOrEmpty(password))
                {
                    user.LoginPassword = keyProvider.Protect(password);
                }
                if (!UpdatePartnerUser(conn, user, null, false))
                {
                    throw new InvalidOperationException(LastError);
                }
                stats.UserAddDuplicateCount++;
                updated = true;
            }

            // the group membership
            if (groupId > 0 && conn.Scalar("SELECT [Id] FROM [PartnerGroupsUser] WHERE [Group Id]=@p0 AND [Partner User Id]=@p1", groupId, user.Id) == null)
            {
                conn.Execute("INSERT INTO [PartnerGroupsUser] ([Partner Id],[Group Id],[Partner User Id]) VALUES (@p0,@p1,@p2)", partner.Id, groupId, user.Id);
            }

            // the token: the free one the row names, else a new one like the template
            if (device != null)
            {
                conn.Execute("UPDATE [Device] SET [Assigned Partner User Id]=@p0 WHERE [Id]=@p1", user.Id, device.Id);
            }
            else if (deviceTemplate != null && deviceTemplate.DeviceType >= 0)
            {
                MobileUsage usage = new MobileUsage((MobileUsage.FlagsEnum)deviceTemplate.MobileUsageFlags);
                device = new AuthServerApi().CreateToken(conn, partner, user, deviceTemplate.DeviceType, deviceTemplate.OTPType, deviceTemplate.OTPLength,
                    deviceTemplate.OTPWindowSize, null, null, null, DeviceEnabledStatusEnum.Enabled, usage);
                conn.Execute("UPDATE [Device] SET [Time Drift]=@p0, [Mobile Token Issuer Name]=@p1 WHERE [Id]=@p2",
                    deviceTemplate.TimeDrift, deviceTemplate.MobileTokenIssuerName, device.Id);
            }
            if (device != null && !string.IsNullOrEmpty(tokenAlias))
            {
                conn.Execute("UPDATE [Device] SET [Token Alias]=@p0 WHERE [Id]=@p1", tokenAlias, device.Id);
            }

            savedUsers.Add(user);
            savedDevices.Add(device);
            return null;
        }

        /// <summary>Sends an imported user what the import's options ask for; the text for the log.</summary>
        private string NotifyImportedUser(Connection conn, TablePartnerUser user, TablePartnerSettings settings, TableDevice device, bool sendUserAccountInfo,
            bool sendDeviceActivationInfo, NotificationTransportEnum notificationTransport, IpAddressData ipAddressData, string userActivationTemplateName,
            string deviceActivationTemplateName, InterfaceDevice.ImportDeviceStats stats)
        {
            List<string> notes = new List<string>();
            bool byEmail = notificationTransport != NotificationTransportEnum.Sms;
            string qrCodeUrl = string.Empty;

            // the account information goes by e-mail
            if (sendUserAccountInfo)
            {
                if (string.IsNullOrEmpty(user.Email))
                {
                    stats.EmailMissingCount++;
                    notes.Add("No e-mail address");
                }
                else
                {
                    string error = string.Empty;
                    if (SendActivationEmail(conn, user, settings, new TableDevice(), NotificationTemplateEnum.UserActivation, false, ipAddressData,
                        ref qrCodeUrl, ref error, userActivationTemplateName))
                    {
                        stats.EmailSuccessCount++;
                        notes.Add("Account e-mail sent");
                    }
                    else
                    {
                        stats.EmailErrorCount++;
                        notes.Add("Account e-mail failed: " + error);
                    }
                }
            }

            // the token's activation by e-mail or SMS
            if (sendDeviceActivationInfo && device != null)
            {
                string error = string.Empty;
                if (byEmail && string.IsNullOrEmpty(user.Email))
                {
                    stats.EmailMissingCount++;
                    notes.Add("No e-mail address for the token activation");
                }
                else if (byEmail)
                {
                    if (SendActivationEmail(conn, user, settings, device, NotificationTemplateEnum.DeviceActivation, false, ipAddressData, ref qrCodeUrl,
                        ref error, deviceActivationTemplateName))
                    {
                        stats.EmailSuccessCount++;
                        notes.Add("Token activation e-mail sent");
                    }
                    else
                    {
                        stats.EmailErrorCount++;
                        notes.Add("Token activation e-mail failed: " + error);
                    }
                }
                else
                {
                    TablePartner partner = new InterfacePartner().GetPartner(conn, user.PartnerId);
                    notes.Add(SendActivationSms(conn, user, partner, settings, device, out error)
                        ? "Token activation SMS sent"
                        : "Token activation SMS failed: " + error);
                }
            }
            return string.Join("; ", notes);
        }

        /// <summary>The row's values by the user field their column is mapped to (trimmed; blank ones left out).</summary>
        private static Dictionary<UserImportColumnsEnum, string> ReadImportFields(DataRow row, ArrayList importMap)
        {
            Dictionary<UserImportColumnsEnum, string> fields = new Dictionary<UserImportColumnsEnum, string>();
            for (int mapIndex = 0; mapIndex < importMap.Count && mapIndex + 1 < row.Table.Columns.Count; mapIndex++)
            {
                // map entry i names the field of data column i + 1
                int field = Convert.ToInt32(importMap[mapIndex]);
                string value = Convert.ToString(row[mapIndex + 1]).Trim();
                if (field >= 0 && value.Length > 0)
                {
                    fields[(UserImportColumnsEnum)field] = value;
                }
            }
            return fields;
        }

        private static string ImportField(Dictionary<UserImportColumnsEnum, string> fields, UserImportColumnsEnum field)
        {
            string value;
            return fields.TryGetValue(field, out value) ? value : null;
        }
    }
}
