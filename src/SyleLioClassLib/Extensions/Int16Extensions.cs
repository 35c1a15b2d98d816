namespace SyleLioClassLib.Extensions
{
    /// <summary>The yes/no flags stored as numbers ([PartnerUser].[VIP], [Bypass MFA]).</summary>
    public static class Int16Extensions
    {
        /// <summary>Any value but 0 is true.</summary>
        public static bool ToBoolean(this short value)
        {
            return value != 0;
        }
    }
}
