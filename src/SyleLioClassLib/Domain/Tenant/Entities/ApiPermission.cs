using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Domain.Tenant.Entities
{
    /// <summary>
    /// A permission an integration (ADFS adapter, PAM module) needs its API key to have, with the
    /// flag of ApiPermissionsEnum that grants it in [PartnerApi].[Access Rights].
    /// </summary>
    public sealed class ApiPermission
    {
        public static readonly ApiPermission ValidateOtp = new ApiPermission("Validate OTP", ApiPermissionsEnum.ValidateOTP);

        public static readonly ApiPermission SendOtpSms = new ApiPermission("Send OTP by SMS", ApiPermissionsEnum.SendOtpSms);

        public static readonly ApiPermission SendOtpEmail = new ApiPermission("Send OTP by e-mail", ApiPermissionsEnum.SendOtpEmail);

        public static readonly ApiPermission SendOtpVoice = new ApiPermission("Send OTP by voice call", ApiPermissionsEnum.CallOnly);

        public static readonly ApiPermission SendPushApp = new ApiPermission("Send push to the app", ApiPermissionsEnum.SendPush);

        public static readonly ApiPermission SendPushSms = new ApiPermission("Send push by SMS", ApiPermissionsEnum.SendPush);

        public static readonly ApiPermission SendPushVoice = new ApiPermission("Send push by voice call", ApiPermissionsEnum.SendPush);

        private ApiPermission(string name, ApiPermissionsEnum permission)
        {
            Name = name;
            Permission = permission;
        }

        public string Name { get; }

        /// <summary>The flag a key's access rights must hold.</summary>
        public ApiPermissionsEnum Permission { get; }
    }
}
