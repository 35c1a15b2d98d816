using System.Linq;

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
    }
}
