using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib
{
    // The portal's user pages: a test message to a user's phone.
    public partial class AuthServerApi
    {
        /// <summary>
        /// Sends message to phoneNumber through the tenant's gateway account: a voice call
        /// (Voice/Call) or an SMS; audited for the user. ErrorMsg tells why it failed.
        /// </summary>
        public bool TestSendSms(Connection conn, TablePartner partner, TablePartnerUser partnerUser, string message, string phoneNumber,
            SendOtpDeliveryMethod deliveryMethod)
        {
            ClearError();

            // a call reads the message out, else it goes as text
            bool sent = deliveryMethod == SendOtpDeliveryMethod.Voice
                ? SendVoice(conn, partner, partnerUser, phoneNumber, message, false)
                : SendSms(partner, phoneNumber, message);
            return Audit(conn, AuditAction.SendOTP, sent, partner, partnerUser,
                (deliveryMethod == SendOtpDeliveryMethod.Voice ? "Test call to " : "Test SMS to ") + phoneNumber);
        }
    }
}
