namespace SyleLioClassLib.Enums
{
    public enum DeviceEnabledStatusEnum : short
    {
        Enabled = 0,
        Disabled = 1
    }
}
