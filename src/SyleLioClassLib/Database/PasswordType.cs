/*
 * Holds one password format value, typed as PartnerUserPasswordFormatEnum.
 */
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
    public class PasswordType
    {
        public PartnerUserPasswordFormatEnum PasswordFormat { get; set; }
    }
}
