namespace SyleLioClassLib.Enums
{
    /// <summary>What a column of a token import file holds (the column mapping of the import's second step).</summary>
    public enum DeviceImportColumnsEnum
    {
        SerialNumber = 0,
        SecretKey = 1,
        SecretKeyBase32 = 2,
        MatrixGridValues = 3,
        MatrixGridRows = 4,
        MatrixGridColumns = 5,
        MatrixGridRowHeader = 6
    }
}
