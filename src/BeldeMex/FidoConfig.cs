/*
 * Reads two FIDO switches from the appSettings section of the application configuration; FIDO
 * counts as enabled when either the passwordless setting or the second-factor setting is on.
 */
using System;
using System.Configuration;

namespace BeldeMex
{
    public class FidoConfig
    {
        public static bool IsEnabled()
        {
            return PasswordlessEnabled() || SecondFactorEnabled();
        }

        public static bool PasswordlessEnabled()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["FIDO.PasswordlessEnabled"]);
        }

        public static bool SecondFactorEnabled()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["FIDO.SecondFactorEnabled"]);
        }

        /// <summary>
        /// A value is on only if it is TRUE or YES in any letter case, or exactly 1; a missing,
        /// blank or any other value such as "on" is off.
        /// </summary>
        private static bool IsValueTrue(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   (value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("YES", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("1"));
        }
    }
}
