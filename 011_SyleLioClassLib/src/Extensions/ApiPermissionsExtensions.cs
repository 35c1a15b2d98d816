using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Extensions
{
    public static class ApiPermissionsExtensions
    {
        /// <summary>Any of these lets a key validate one-time codes.</summary>
        public const ApiPermissionsEnum ImpliedPermissionsForValidateOtp =
            ApiPermissionsEnum.Authenticate | ApiPermissionsEnum.ValidateAuthenticationRequest | ApiPermissionsEnum.GetUserStatus | ApiPermissionsEnum.OTP_PIN;

        /// <summary>Any of these lets a key (or the mobile app) answer push requests.</summary>
        public const ApiPermissionsEnum ImpliedPermissionsForPush =
            ApiPermissionsEnum.SendOneTimePasswordPush | ApiPermissionsEnum.SendFCMPushMessage | ApiPermissionsEnum.SendPushAppTransactionPermission | ApiPermissionsEnum.Authenticate;

        public static bool HasAny(this ApiPermissionsEnum granted, ApiPermissionsEnum required) =>
            required == ApiPermissionsEnum.None || (granted & required) != 0;
    }
}
