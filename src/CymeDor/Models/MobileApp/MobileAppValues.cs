using CymeDor.Constants;

namespace CymeDor.Models.MobileApp
{
    /// <summary>PartnerUserAudit.Type of mobile app events.</summary>
    public enum PartnerUserAuditType : short
    {
        ApplicationEvent = 4
    }

    /// <summary>PartnerUserAudit.Action of mobile app events.</summary>
    public enum PartnerUserAuditEventType : short
    {
        TokenProvisioned = 11,
        AuthenticatedSSO = 12
    }

    /// <summary>PartnerUserAudit.Severity of mobile app events.</summary>
    public enum PartnerUserAuditSeverityType : short
    {
        Notice = Severity.Info,
        Warning = Severity.Warning,
        Error = Severity.Error
    }

    /// <summary>PartnerUserAudit.ResultCode of mobile app events, as the API reports them.</summary>
    public enum ApiResponseCode
    {
        ServiceError = ResponseStatusCode.GeneralError,
        InvalidLogin = ResponseStatusCode.PartnerUserLoginFailed,
        InvalidOath = ResponseStatusCode.DeviceInvalid,
        ServiceTokenNotAssigned = ResponseStatusCode.DeviceNotAssigned,
        ServiceTokenExpired = ResponseStatusCode.DeviceExpired,
        ServiceDeviceAlreadyProvisioned = ResponseStatusCode.DeviceAlreadyProvisioned,
        ServicePushTokenAlreadyExistsForUser = ResponseStatusCode.PushTokenAlreadyExistsForDevice
    }

    /// <summary>MobilePushNotification.PushType: the push service a device is reached through.</summary>
    public enum MobilePushType
    {
        Apns = SolvoVex.Constant.PushType.APNS,
        Fcm = SolvoVex.Constant.PushType.FCM
    }
}
