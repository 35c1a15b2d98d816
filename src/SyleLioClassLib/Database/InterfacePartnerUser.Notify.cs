using System.Collections.Generic;
using SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: messages to a user about the account and its tokens (NotificationService).
    public partial class InterfacePartnerUser
    {
        /// <summary>
        /// E-mails the user (the primary and the alternate address) the message of template (the
        /// tenant's template named templateName when given). With a token (device.Id > 0) the
        /// message carries the token's activation link and code; the token gets a code when it
        /// has none. errMsg tells why it failed.
        /// </summary>
        public bool SendActivationEmail(Connection conn, TablePartnerUser partnerUser, TablePartnerSettings partnerSettings, TableDevice device,
            NotificationTemplateEnum template, bool withQrCode, IpAddressData ipAddressData, ref string qrCodeUrl, ref string errMsg, string templateName)
        {
            // the user's addresses
            List<string> recipients = new List<string>();
            if (!string.IsNullOrEmpty(partnerUser.Email))
            {
                recipients.Add(partnerUser.Email);
            }
            InterfacePartnerUserEmail alternateEmail = new InterfacePartnerUserEmail();
            alternateEmail.Load(partnerUser.Id);
            if (alternateEmail.Id > 0)
            {
                recipients.Add(alternateEmail.EmailAddress);
            }

            // the message with the token's activation values
            NotificationRequest request = new NotificationRequest();
            request.PartnerId = partnerUser.PartnerId;
            request.PartnerUserId = partnerUser.Id;
            request.TemplateCode = template;
            request.NotificationType = NotificationTransportEnum.Email;
            request.Recipients = recipients;
            request.Placeholders = TokenPlaceholders(conn, device);
            request.IpAddressData = ipAddressData;
            request.TemplateName = templateName;
            NotificationResult result = new NotificationService().SendNotification(conn, request);
            if (!result.Success)
            {
                errMsg = result.ErrorMessage;
                LastError = result.ErrorMessage;
            }
            return result.Success;
        }

        /// <summary>Sends the user the token's activation link by SMS; errMsg tells why it failed.</summary>
        public bool SendActivationSms(Connection conn, TablePartnerUser partnerUser, TablePartner partner, TablePartnerSettings partnerSettings, TableDevice device,
            out string errMsg)
        {
            return SendActivationSms(conn, partnerUser, partner, partnerSettings, device, out errMsg, null);
        }

        /// <summary>Sends the user the token's activation link by SMS, in the tenant's template named templateName when given; errMsg tells why it failed.</summary>
        public bool SendActivationSms(Connection conn, TablePartnerUser partnerUser, TablePartner partner, TablePartnerSettings partnerSettings, TableDevice device,
            out string errMsg, string templateName)
        {
            errMsg = string.Empty;

            // the SMS of the tenant's activation template, to the user's cell phone
            NotificationRequest request = new NotificationRequest();
            request.PartnerId = partnerUser.PartnerId;
            request.PartnerUserId = partnerUser.Id;
            request.TemplateCode = NotificationTemplateEnum.DeviceActivationSms;
            request.NotificationType = NotificationTransportEnum.Sms;
            request.Recipients = new List<string> { partnerUser.CellPhone };
            request.Placeholders = TokenPlaceholders(conn, device);
            request.TemplateName = templateName;
            NotificationResult result = new NotificationService().SendNotification(conn, request);
            if (!result.Success)
            {
                errMsg = result.ErrorMessage;
                LastError = result.ErrorMessage;
            }
            return result.Success;
        }

        /// <summary>E-mails the user that the account is unlocked (enabled again).</summary>
        public bool SendAccountUnlockedNotification(Connection conn, TablePartnerUser partnerUser, IpAddressData ipAddressData)
        {
            // nothing to send without an address
            if (string.IsNullOrEmpty(partnerUser.Email))
            {
                return false;
            }
            NotificationRequest request = new NotificationRequest();
            request.PartnerId = partnerUser.PartnerId;
            request.PartnerUserId = partnerUser.Id;
            request.TemplateCode = NotificationTemplateEnum.AccountUnlocked;
            request.NotificationType = NotificationTransportEnum.Email;
            request.Recipients = new List<string> { partnerUser.Email };
            request.IpAddressData = ipAddressData;
            NotificationResult result = new NotificationService().SendNotification(conn, request);
            if (!result.Success)
            {
                LastError = result.ErrorMessage;
            }
            return result.Success;
        }

        /// <summary>The placeholders of a token's activation (none without a token); a token without an activation code gets one.</summary>
        private static Dictionary<string, string> TokenPlaceholders(Connection conn, TableDevice device)
        {
            Dictionary<string, string> placeholders = new Dictionary<string, string>();
            if (device == null || device.Id <= 0)
            {
                return placeholders;
            }

            // the activation code is the token's PIN
            if (string.IsNullOrEmpty(device.PIN))
            {
                device.PIN = Util.GenerateStrongNumericPassword(8);
                conn.Execute("UPDATE [Device] SET [PIN]=@p0 WHERE [Id]=@p1", device.PIN, device.Id);
            }
            string link = (SyleLioConfiguration.AuthorizationServerUrl ?? string.Empty).TrimEnd('/') + "/ProvisionDevice.aspx?DID=" +
                          System.Uri.EscapeDataString(device.UniqueIdentifier ?? string.Empty);
            placeholders["token.serialNumber"] = device.PrintedSerialNumber;
            placeholders["activateTokenLink"] = link;
            placeholders["activateMobileTokenLink"] = link;
            placeholders["tokenKey"] = device.PIN;
            return placeholders;
        }
    }
}
