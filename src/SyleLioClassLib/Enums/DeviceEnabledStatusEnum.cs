namespace SyleLioClassLib.Enums
{
    /// <summary>Status of a token ([Device].[Status]); Inventory: in stock, not yet given out.</summary>
    public enum DeviceEnabledStatusEnum : short
    {
        Inventory = -1,
        Enabled = 0,
        Disabled = 1
    }
}
