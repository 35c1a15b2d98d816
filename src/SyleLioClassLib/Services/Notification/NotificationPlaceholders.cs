/*
 * Builds, for one message code, the list of placeholder names and their labels that a template of
 * that code may use. ForTemplate copies the twelve shared entries and then appends the group its
 * switch picks for the code. NotificationTemplateService.GetPlaceholdersForTemplateCode calls it
 * after parsing a code name.
 */
using System.Collections.Generic;
using System.Linq;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Services.Notification.Models;

namespace SyleLioClassLib.Services.Notification
{
    /// <summary>The placeholders a template of each code may hold (PlaceholderBuilder fills them).</summary>
    public static class NotificationPlaceholders
    {
        /// <summary>What every message may name: the user, the tenant, the server and the date.</summary>
        private static readonly PlaceholderInfo[] Common =
        {
            new PlaceholderInfo("user.firstName", "User first name"),
            new PlaceholderInfo("user.lastName", "User last name"),
            new PlaceholderInfo("user.fullName", "User full name"),
            new PlaceholderInfo("user.loginName", "User login name"),
            new PlaceholderInfo("user.email", "User e-mail address"),
            new PlaceholderInfo("tenant.name", "Tenant name"),
            new PlaceholderInfo("tenant.domain", "Tenant domain"),
            new PlaceholderInfo("serverUrl", "Server address"),
            new PlaceholderInfo("supportEmail", "Support e-mail address"),
            new PlaceholderInfo("supportPhone", "Support phone number"),
            new PlaceholderInfo("currentDate", "Current date"),
            new PlaceholderInfo("currentTime", "Current time")
        };

        /// <summary>The placeholders of a message code: the common ones and those of its kind.</summary>
        public static List<PlaceholderInfo> ForTemplate(NotificationTemplateEnum templateCode)
        {
            // ToList makes a new list for each call, so the Adds below never grow the shared
            // static array.
            List<PlaceholderInfo> placeholders = Common.ToList();
            // A code that no case names gets just the twelve common entries.
            switch (templateCode)
            {
                // The three OTP transports share the same two names, so OtpDeliveryViaSms yields
                // 12 + 2 = 14 entries.
                case NotificationTemplateEnum.OtpDelivery:
                case NotificationTemplateEnum.OtpDeliveryViaSms:
                case NotificationTemplateEnum.OtpDeliveryViaIvr:
                    placeholders.Add(new PlaceholderInfo("otp", "One-time passcode"));
                    placeholders.Add(new PlaceholderInfo("otpExpiration", "Passcode lifetime (minutes)"));
                    break;
                // Both activation codes get six extra names, 18 entries in all.
                case NotificationTemplateEnum.DeviceActivation:
                case NotificationTemplateEnum.DeviceActivationSms:
                    placeholders.Add(new PlaceholderInfo("token.serialNumber", "Token serial number"));
                    placeholders.Add(new PlaceholderInfo("tokenKey", "Token activation code"));
                    placeholders.Add(new PlaceholderInfo("activateTokenLink", "Token activation link"));
                    placeholders.Add(new PlaceholderInfo("activateMobileTokenLink", "Mobile token activation link"));
                    placeholders.Add(new PlaceholderInfo("qrCode", "QR code"));
                    placeholders.Add(new PlaceholderInfo("instructions", "Instructions"));
                    break;
                // These five codes share three names, 15 entries in all.
                case NotificationTemplateEnum.UserEnrollment:
                case NotificationTemplateEnum.LoginInformation:
                case NotificationTemplateEnum.TenantWelcomeLetter:
                case NotificationTemplateEnum.TempPwd:
                case NotificationTemplateEnum.AdminUserResetPasswordNotice:
                    placeholders.Add(new PlaceholderInfo("password", "Password"));
                    placeholders.Add(new PlaceholderInfo("loginUrl", "Sign-in address"));
                    placeholders.Add(new PlaceholderInfo("activateDeviceUrl", "Device activation link"));
                    break;
                // Password reset adds a single link, 13 entries in all.
                case NotificationTemplateEnum.PasswordReset:
                    placeholders.Add(new PlaceholderInfo("resetUrl", "Password reset link"));
                    break;
                // The lock, unlock and password-changed notices share four names, 16 entries in
                // all.
                case NotificationTemplateEnum.AccountLocked:
                case NotificationTemplateEnum.AccountUnlocked:
                case NotificationTemplateEnum.PasswordChanged:
                    placeholders.Add(new PlaceholderInfo("lockDate", "Date of the change"));
                    placeholders.Add(new PlaceholderInfo("failedAttempts", "Failed attempts"));
                    placeholders.Add(new PlaceholderInfo("maxAttempts", "Allowed attempts"));
                    placeholders.Add(new PlaceholderInfo("ipAddress", "Client IP address"));
                    break;
                // The built-in IVR answer texts in NotificationTemplateService use user.firstName
                // and supportPhone, which come from the common entries and not from this group.
                case NotificationTemplateEnum.YesNoPush:
                case NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED:
                case NotificationTemplateEnum.NOTIFICATION_IVR_REJECT:
                    placeholders.Add(new PlaceholderInfo("appName", "Application name"));
                    placeholders.Add(new PlaceholderInfo("reason", "Reason"));
                    placeholders.Add(new PlaceholderInfo("transaction", "Transaction"));
                    placeholders.Add(new PlaceholderInfo("approvalCode", "Approval code"));
                    break;
            }
            // Common entries come first, then the code's group in the order added, and no name
            // appears twice for any code.
            return placeholders;
        }
    }
}
