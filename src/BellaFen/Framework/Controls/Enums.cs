namespace BellaFen.Framework.Controls
{
    /// <summary>Activation state of a device as the server reports it (activationStatus).</summary>
    public enum ActivationStatus
    {
        NEW = 0,
        PROVISIONED = 1,
        ACTIVATED = 2
    }

    /// <summary>Enabled state of a device as the server reports it (deviceStatus).</summary>
    public enum DeviceEnabledStatus
    {
        ENABLED = 0,
        DISABLED = 1
    }
}
