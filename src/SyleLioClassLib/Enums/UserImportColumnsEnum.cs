namespace SyleLioClassLib.Enums
{
    /// <summary>The user field an imported column is mapped to (the user import's column map; -1 = not imported).</summary>
    public enum UserImportColumnsEnum
    {
        LoginUserName = 0,
        FirstName = 1,
        LastName = 2,
        Email = 3,
        CellPhone = 4,
        Password = 5,
        Pin = 6,
        SerialNumber = 7,
        SsoName = 8,
        TokenAlias = 9
    }
}
