namespace SyleLioClassLib.Enums
{
    /// <summary>Which device types a device-type drop-down offers.</summary>
    public enum DeviceTypeOptionsEnum
    {
        ShowAll = 0,
        Restricted = 1
    }
}
