using System;

namespace ElsaRix.JsonObject.Push.PelreZa
{
    /// <summary>How a push authentication reaches the user. The number is stored in PartnerUser.PushTokenType.</summary>
    public enum PushDeliveryMethod
    {
        PushAppQuestion = 0,
        PushAppFidoU2F = 1,
        PushOtp = 2,
        PushSmsQuestion = 3,
        PushVoice = 4
    }

    public static class SendPushMessageDeliveryMethodExtension
    {
        public static string ConvertToString(PushDeliveryMethod deliveryMethod)
        {
            return deliveryMethod.ToString();
        }
    }

    public static class SendPushMessageDeliveryMethodUtil
    {
        /// <summary>The delivery method of its name (any case), or null.</summary>
        public static PushDeliveryMethod? ConvertToEnum(string deliveryMethod)
        {
            return Enum.TryParse(deliveryMethod, true, out PushDeliveryMethod method) && Enum.IsDefined(typeof(PushDeliveryMethod), method)
                ? method
                : (PushDeliveryMethod?)null;
        }

        /// <summary>The name of a stored delivery method number ("0" = PushAppQuestion), or the text itself.</summary>
        public static string ConvertToString(string pushTokenType)
        {
            return int.TryParse(pushTokenType, out int value) && Enum.IsDefined(typeof(PushDeliveryMethod), value)
                ? ((PushDeliveryMethod)value).ToString()
                : pushTokenType;
        }
    }
}
