namespace SyleLioClassLib.Enums
{
    /// <summary>Kinds of token import file (the import's first step).</summary>
    public enum DeviceImportFileFormatEnum
    {
        Csv = 0,
        CSV = Csv,
        Xml = 1,
        XML = Xml,
        // matrix cards: serial number, grid values, rows, columns, row headers
        Matrix = 2
    }
}
