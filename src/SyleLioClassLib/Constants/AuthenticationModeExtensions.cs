namespace SyleLioClassLib.Constants
{
    public static class AuthenticationModeExtensions
    {
        /// <summary>The number the drop-down and the configuration file carry.</summary>
        public static int Id(this AuthenticationMode authenticationMode)
        {
            return (int)authenticationMode;
        }
    }
}
