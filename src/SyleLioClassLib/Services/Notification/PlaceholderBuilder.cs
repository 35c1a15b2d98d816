/*
 * Holds the values a notification template's placeholders are filled with and flattens them into a
 * map from placeholder name to text in ToDictionary. The user, tenant and device records each feed
 * several entries. They are read with null-conditional access, so a record left null gives empty
 * texts. String properties left null also become empty texts. Numbers are written in the invariant
 * culture, and the flag becomes "yes" or "no". ToDictionary reads the properties when it is
 * called, so a value set after a call is missing from a dictionary already returned.
 */
using System.Collections.Generic;
using System.Globalization;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Services.Notification.Models
{
    /// <summary>
    /// The values a template's {{name}} placeholders are filled with (NotificationPlaceholders
    /// lists the names). A value left unset is an empty text.
    /// </summary>
    public class PlaceholderBuilder
    {
        /// <summary>
        /// Feeds the six user.* entries and the short names "name" and "username"; when null, all
        /// eight are empty texts.
        /// </summary>
        public TablePartnerUser User { get; set; }
        /// <summary>
        /// Its DomainName fills both "tenant.domain" and "domain", so the two entries always match.
        /// </summary>
        public TablePartner Tenant { get; set; }
        /// <summary>
        /// A device record: its PrintedSerialNumber goes under "token.serialNumber" and its
        /// UniqueIdentifier under "token.id"; TokenKey is a separate value under "tokenKey".
        /// </summary>
        public TableDevice Token { get; set; }
        public string Otp { get; set; }
        public string OtpExpiration { get; set; }
        public string Password { get; set; }
        public string LoginUrl { get; set; }
        public string ResetUrl { get; set; }
        public string ServerUrl { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
        public string CurrentDate { get; set; }
        public string CurrentTime { get; set; }
        public string ActivateTokenLink { get; set; }
        public string ActivateDeviceUrl { get; set; }
        public string ActivateMobileTokenLink { get; set; }
        public string TokenKey { get; set; }
        public string QrCode { get; set; }
        public string Instructions { get; set; }
        public string LockDate { get; set; }
        /// <summary>
        /// An unset count is written as "0", not as an empty text; the same holds for MaxAttempts
        /// and LicenseDaysRemaining.
        /// </summary>
        public int FailedAttempts { get; set; }
        public int MaxAttempts { get; set; }
        public string IpAddress { get; set; }
        public string Transaction { get; set; }
        public string ApprovalCode { get; set; }
        public string Status { get; set; }
        public string Account { get; set; }
        public string Reason { get; set; }
        public string AppName { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Written as "yes" or "no", so an unset flag shows "no".
        /// </summary>
        public bool Success { get; set; }
        public int LicenseDaysRemaining { get; set; }
        public string LicenseExpirationDate { get; set; }
        public string LicenseType { get; set; }
        /// <summary>
        /// A text, unlike the other counts, so it goes under "license.maxUsers" as it is, or empty
        /// when null.
        /// </summary>
        public string MaxUsers { get; set; }
        public string ProductVersion { get; set; }

        /// <summary>The values by placeholder name (the names of NotificationPlaceholders).</summary>
        public Dictionary<string, string> ToDictionary()
        {
            // The user's names, also under the short names older templates use.
            string firstName = User?.FirstName ?? string.Empty;
            // An absent user or name gives an empty text here, so the concatenation below never
            // meets null.
            string lastName = User?.LastName ?? string.Empty;
            // Trim drops the joining space when one part is empty: first name "Ann" with no last
            // name gives "Ann", not "Ann ", and two empty names give "".
            string fullName = (firstName + " " + lastName).Trim();
            // The same login name is also stored under "username".
            string loginName = User?.LoginName ?? string.Empty;
            // The collection initializer calls Add, so each key must be unique; a repeated name
            // would throw ArgumentException on every call. Keys use the default comparer, so a
            // template must match their case.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "user.firstName", firstName },
                { "user.lastName", lastName },
                { "user.fullName", fullName },
                { "user.loginName", loginName },
                { "user.email", User?.Email ?? string.Empty },
                { "user.cellPhone", User?.CellPhone ?? string.Empty },
                { "name", fullName },
                { "username", loginName },
                { "tenant.name", Tenant?.PartnerName ?? string.Empty },
                { "tenant.domain", Tenant?.DomainName ?? string.Empty },
                { "domain", Tenant?.DomainName ?? string.Empty },
                { "token.serialNumber", Token?.PrintedSerialNumber ?? string.Empty },
                { "token.id", Token?.UniqueIdentifier ?? string.Empty },
                { "tokenKey", TokenKey ?? string.Empty },
                { "otp", Otp ?? string.Empty },
                { "otpExpiration", OtpExpiration ?? string.Empty },
                { "password", Password ?? string.Empty },
                { "loginUrl", LoginUrl ?? string.Empty },
                { "resetUrl", ResetUrl ?? string.Empty },
                { "serverUrl", ServerUrl ?? string.Empty },
                { "supportEmail", SupportEmail ?? string.Empty },
                { "supportPhone", SupportPhone ?? string.Empty },
                { "currentDate", CurrentDate ?? string.Empty },
                { "currentTime", CurrentTime ?? string.Empty },
                { "activateTokenLink", ActivateTokenLink ?? string.Empty },
                { "activateDeviceUrl", ActivateDeviceUrl ?? string.Empty },
                { "activateMobileTokenLink", ActivateMobileTokenLink ?? string.Empty },
                { "qrCode", QrCode ?? string.Empty },
                { "instructions", Instructions ?? string.Empty },
                { "lockDate", LockDate ?? string.Empty },
                { "failedAttempts", FailedAttempts.ToString(CultureInfo.InvariantCulture) },
                { "maxAttempts", MaxAttempts.ToString(CultureInfo.InvariantCulture) },
                { "ipAddress", IpAddress ?? string.Empty },
                { "transaction", Transaction ?? string.Empty },
                { "approvalCode", ApprovalCode ?? string.Empty },
                { "status", Status ?? string.Empty },
                { "account", Account ?? string.Empty },
                { "reason", Reason ?? string.Empty },
                { "appName", AppName ?? string.Empty },
                { "message", Message ?? string.Empty },
                { "success", Success ? "yes" : "no" },
                { "license.daysRemaining", LicenseDaysRemaining.ToString(CultureInfo.InvariantCulture) },
                { "license.expirationDate", LicenseExpirationDate ?? string.Empty },
                { "license.type", LicenseType ?? string.Empty },
                { "license.maxUsers", MaxUsers ?? string.Empty },
                { "productVersion", ProductVersion ?? string.Empty }
            };
            // Each call builds a new dictionary, so a caller may change it without affecting the
            // builder or later calls.
            return values;
        }
    }
}
