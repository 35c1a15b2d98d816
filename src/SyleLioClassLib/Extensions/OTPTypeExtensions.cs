using System.Linq;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;

namespace SyleLioClassLib.Extensions
{
    /// <summary>Questions about a token's one-time code algorithm ([Device].[OTP Type]).</summary>
    public static class OTPTypeExtensions
    {
        /// <summary>The time based algorithms (003's OtpType: Time, TimeAndPasssword, the DynamicCvc time ones, Time256/512).</summary>
        private static readonly int[] TimeBasedOtpTypes = { 1, 2, 11, 12, 15, 17, 19, 21 };

        /// <summary>True when the token's codes follow the clock (TOTP) rather than a counter.</summary>
        public static bool IsTokenTimeBased(int otpType)
        {
            // look the type up among the time based ones
            return TimeBasedOtpTypes.Contains(otpType);
        }
    
        /// <summary>The name of a one-time code algorithm ([Device].[OTP Type]); the number itself when it has none.</summary>
        public static string GetOtpTypeDisplayText(int otpType)
        {
            // the stored algorithms the portal makes or shows
            switch (otpType)
            {
                case (int)OTPTypesEnum.OATH_C_SHA1:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeEvent");
                case (int)OTPTypesEnum.OATH_T_SHA1:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeTime");
                case OTPType.TOTPPin:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeTimePin");
                case OTPType.OCRA:
                case OTPType.OCRAPin:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeOcra");
                // 003's Matrix
                case 7:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeMatrix");
                // 003's FIDOU2F
                case 8:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeU2F");
                case (int)OTPTypesEnum.OATH_C_SHA256:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeEventSha256");
                case (int)OTPTypesEnum.OATH_T_SHA256:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelOtpTypeTimeSha256");
                default:
                    return otpType.ToString();
            }
        }

        /// <summary>True for the FIDO kinds of token (003's FIDOU2F, FIDOUAF, FIDO_20 and the FIDO2 types); false for none.</summary>
        public static bool IsTokenFIDO(this int? otpType)
        {
            return otpType.HasValue && (otpType.Value == 8 || otpType.Value == 9 || otpType.Value == 13 || (otpType.Value >= 23 && otpType.Value <= 25));
        }
    }
}
