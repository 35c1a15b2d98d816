namespace SyleLioClassLib.SessionVariable
{
    /// <summary>Command names the portal's grid actions raise (raisesGridEvent('Edit', id) ...).</summary>
    public static class CommonConstants
    {
        public const string Edit = "Edit";

        public const string New = "New";

        public const string Delete = "Delete";
    }
}
