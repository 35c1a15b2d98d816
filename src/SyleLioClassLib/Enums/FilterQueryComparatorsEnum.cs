namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// How a list filter compares a column with the text typed beside it (the comparator drop-downs
    /// of the portal's lists; the value travels as its number). None turns the filter off.
    /// </summary>
    public enum FilterQueryComparatorsEnum
    {
        None = 0,
        Equal = 1,
        IsEqualTo = Equal,
        Contains = 2,
        StartsWith = 3
    }
}
