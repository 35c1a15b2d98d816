using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Extensions
{
    /// <summary>What an API key's permissions allow.</summary>
    public static class ApiPermissionsExtensions
    {
        /// <summary>Any of these lets a key validate one-time codes.</summary>
        public const ApiPermissionsEnum ImpliedPermissionsForValidateOtp =
            ApiPermissionsEnum.Authenticate | ApiPermissionsEnum.ValidateAuthenticationRequest | ApiPermissionsEnum.GetUserStatus | ApiPermissionsEnum.OTP_PIN;

        /// <summary>Any of these lets a key (or the mobile app) answer push requests.</summary>
        public const ApiPermissionsEnum ImpliedPermissionsForPush =
            ApiPermissionsEnum.SendOneTimePasswordPush | ApiPermissionsEnum.SendFCMPushMessage | ApiPermissionsEnum.SendPushAppTransactionPermission | ApiPermissionsEnum.Authenticate;

        /// <summary>One of the required flags is granted (None requires nothing).</summary>
        public static bool HasAny(this ApiPermissionsEnum granted, ApiPermissionsEnum required)
        {
            return required == ApiPermissionsEnum.None || (granted & required) != 0;
        }

        /// <summary>The flags a key's [Access Rights] grants (numbers separated by ';' or ',').</summary>
        public static ApiPermissionsEnum FromAccessRights(string accessRights)
        {
            ApiPermissionsEnum granted = ApiPermissionsEnum.None;
            foreach (string item in (accessRights ?? string.Empty).Split(';', ','))
            {
                int right;
                if (int.TryParse(item.Trim(), out right))
                {
                    granted |= (ApiPermissionsEnum)right;
                }
            }
            return granted;
        }

        /// <summary>The flags a permission template ticks for a new key.</summary>
        public static ApiPermissionsEnum Permissions(this ApiPermissionTemplatesEnum template)
        {
            if (template == ApiPermissionTemplatesEnum.MfaApiAdmin)
            {
                return ApiPermissionsEnum.Everything;
            }

            // Sign-in, passcodes by every channel, push and the user look-up an authentication integration makes.
            return ApiPermissionsEnum.Authenticate | ApiPermissionsEnum.GetUserStatus | ApiPermissionsEnum.SendOneTimePassword
                   | ApiPermissionsEnum.SendOneTimePasswordSms | ApiPermissionsEnum.EmailOnly | ApiPermissionsEnum.CallOnly
                   | ApiPermissionsEnum.SendOneTimePasswordPush | ApiPermissionsEnum.TransactionProcessing | ApiPermissionsEnum.AuthorizeResponse
                   | ApiPermissionsEnum.SESSION_TOKEN;
        }
    }
}
