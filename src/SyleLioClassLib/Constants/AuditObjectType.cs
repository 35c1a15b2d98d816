namespace SyleLioClassLib.Constants
{
    /// <summary>What kind of object a modified-object audit row is about.</summary>
    public enum AuditObjectType
    {
        Unknown = 0,
        User = 1,
        PartnerUser = User,
        Device = 2,
        Token = Device,
        Tenant = 3,
        Partner = Tenant,
        Settings = 4,
        ApiKey = 5,
        Group = 6,
        Batch = 7,
        AuditLog = 8,
        Sso = 9,
        SsoAppTemplate = 10,
        SsoPolicy = 11,
        SsoRole = 12,
        SsoOidcApp = 13,
        NotificationTemplate = 14,
        // the names the portal's tenant pages use
        PartnerApi = ApiKey,
        PartnerSettings = Settings
    }
}
