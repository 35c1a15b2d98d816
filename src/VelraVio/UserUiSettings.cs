/*
 * Keeps per-user UI choices, page sizes and last-used import options, as subkeys of a single
 * UserSettings cookie. Each public getter reads one subkey through GetUserSettingCookie, and the
 * page-size getters parse it to int with a default of 20. Each saver writes one subkey through
 * SaveUserSettingsCookie, which also resets the cookie's lifetime and attributes. Values travel as
 * strings and are not checked on save, so the getters absorb missing or unparsable values.
 */
using System;
using System.Web;

namespace VelraVio
{
    /// <summary>
    /// Could store this in Session or the Database, but these are low sensitivity and only used to show last settings user used.
    /// As cookies, they persist between logins so users only have to set values every once in a while. The trade off is no RBAC.
    /// If you don't like them stored or don't trust the cookie value, don't use this feature.
    /// </summary>
    public class UserUiSettings
    {
        /// <summary>
        /// Subkey names inside the UserSettings cookie; a value round-trips only when its getter
        /// and saver use the same name.
        /// </summary>
        private const string Aps = "aps";
        private const string ImportDeviceLastUsedDeviceType = "idludt";
        private const string ImportDeviceLastUsedOtpType = "idluot";
        private const string ImportUserLastUsedDeviceType = "iuludt";
        private const string ImportUserLastUsedOtpHmacSha = "iuluoths";
        private const string ImportUserLastUsedOtpLength = "iuluotln";
        private const string ImportUserLastUsedOtpType = "iuluot";
        private const string Tps = "tps";
        private const string Ups = "ups";
        private const string Lcps = "licps";

        public const int ApsDefaultPageSize = 20;
        public const int CpsDefaultPageSize = 20;
        public const int TpsDefaultPageSize = 20;
        public const int UpsDefaultPageSize = 20;
        public const int LcpsDefaultPageSize = 20;

        /// <summary>
        /// Returns the subkey's value, or an empty string when the cookie or subkey is absent. The
        /// null-conditional covers a missing cookie, and the catch turns any read failure into an
        /// empty string as well.
        /// </summary>
        protected static string GetUserSettingCookie(HttpRequest req, string cookieName)
        {
            if (req.Cookies["UserSettings"]?[cookieName] == null)
            {
                return string.Empty;
            }

            try
            {
                return req.Cookies["UserSettings"][cookieName];
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes one subkey into the response cookie and refreshes its attributes; when the
        /// response collection yields no cookie, nothing is saved.
        /// </summary>
        protected static void SaveUserSettingsCookie(HttpResponse resp, string cookieName, string value)
        {
            HttpCookie cookie = resp.Cookies["UserSettings"];
            if (cookie == null)
            {
                return;
            }

            cookie[cookieName] = value;
            // Each save moves expiry to a year from now in server local time, so regular use keeps
            // the settings alive.
            cookie.Expires = DateTime.Now.AddDays(365);
            cookie.Secure = true;
            // SameSite rides inside the Path value so that it is emitted in the Set-Cookie header
            // alongside path=/.
            cookie.Path = "/; SameSite=Strict";
        }

        public static int GetAuditPageSize(HttpRequest req)
        {
            // Falls back to 20 only when parsing fails (missing, empty or non-numeric); any
            // integer that parses, including 0 or a negative number, is returned as is.
            bool value = int.TryParse(GetUserSettingCookie(req, Aps), out int pageSize);
            return value ? pageSize : ApsDefaultPageSize;
        }

        public static string GetImportDeviceLastUsedDeviceType(HttpRequest req)
        {
            return GetUserSettingCookie(req, ImportDeviceLastUsedDeviceType);
        }

        public static string GetImportDeviceLastUsedOtpType(HttpRequest req)
        {
            return GetUserSettingCookie(req, ImportDeviceLastUsedOtpType);
        }

        public static string GetImportUserLastUsedDeviceType(HttpRequest req)
        {
            return GetUserSettingCookie(req, ImportUserLastUsedDeviceType);
        }

        public static string GetImportUserLastUsedOtpLength(HttpRequest req)
        {
            return GetUserSettingCookie(req, ImportUserLastUsedOtpLength);
        }

        public static string GetImportUserLastUsedOtpType(HttpRequest req)
        {
            return GetUserSettingCookie(req, ImportUserLastUsedOtpType);
        }

        public static int GetTokenPageSize(HttpRequest req)
        {
            bool value = int.TryParse(GetUserSettingCookie(req, Tps), out int pageSize);
            return value ? pageSize : TpsDefaultPageSize;
        }

        public static int GetUserPageSize(HttpRequest req)
        {
            bool value = int.TryParse(GetUserSettingCookie(req, Ups), out int pageSize);
            return value ? pageSize : UpsDefaultPageSize;
        }

        public static int GetLicenseAckPageSize(HttpRequest req)
        {
            bool value = int.TryParse(GetUserSettingCookie(req, Lcps), out int pageSize);
            return value ? pageSize : LcpsDefaultPageSize;
        }

        public static void SaveLicenseAckPageSize(HttpResponse resp, string pageSize)
        {
            SaveUserSettingsCookie(resp, Lcps, pageSize);
        }

        public static void SaveAuditPageSize(HttpResponse resp, string pageSize)
        {
            SaveUserSettingsCookie(resp, Aps, pageSize);
        }

        public static void SaveImportDeviceLastUsedDeviceType(HttpResponse resp, string deviceType)
        {
            SaveUserSettingsCookie(resp, ImportDeviceLastUsedDeviceType, deviceType);
        }

        /// <summary>
        /// Writes the subkey named by ImportUserLastUsedOtpHmacSha.
        /// </summary>
        public static void SaveImportDeviceLastUsedOtpHmacSha(HttpResponse resp, string otpHmacSha)
        {
            SaveUserSettingsCookie(resp, ImportUserLastUsedOtpHmacSha, otpHmacSha);
        }

        /// <summary>
        /// Shares its subkey with GetImportUserLastUsedOtpLength, so device import and user import
        /// see the same length value.
        /// </summary>
        public static void SaveImportDeviceLastUsedOtpLength(HttpResponse resp, string otpLength)
        {
            SaveUserSettingsCookie(resp, ImportUserLastUsedOtpLength, otpLength);
        }

        public static void SaveImportDeviceLastUsedOtpType(HttpResponse resp, string otpType)
        {
            SaveUserSettingsCookie(resp, ImportDeviceLastUsedOtpType, otpType);
        }

        public static void SaveImportUserLastUsedDeviceType(HttpResponse resp, string deviceType)
        {
            SaveUserSettingsCookie(resp, ImportUserLastUsedDeviceType, deviceType);
        }

        public static void SaveImportUserLastUsedOtpType(HttpResponse resp, string otpType)
        {
            SaveUserSettingsCookie(resp, ImportUserLastUsedOtpType, otpType);
        }

        public static void SaveTokenPageSize(HttpResponse resp, string pageSize)
        {
            SaveUserSettingsCookie(resp, Tps, pageSize);
        }

        public static void SaveUserPageSize(HttpResponse resp, string pageSize)
        {
            SaveUserSettingsCookie(resp, Ups, pageSize);
        }
    }
}
