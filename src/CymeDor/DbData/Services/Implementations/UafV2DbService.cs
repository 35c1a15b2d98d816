namespace CymeDor.DbData.Services.Implementations
{
    /// <summary>Values the UAF registration service stores in DeviceFIDOApp and PartnerUserAudit rows.</summary>
    public static class UafV2DbService
    {
        /// <summary>DeviceFIDOApp.State of a UAF registration.</summary>
        public enum DeviceState
        {
            Initialized = 0,
            Registered = 1
        }

        /// <summary>PartnerUserAudit.Action of UAF device changes.</summary>
        public enum PartnerUserAuditAction
        {
            DeviceAdded = 40,
            DeviceDeleted = 41
        }
    }
}
