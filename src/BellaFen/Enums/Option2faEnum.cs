/*
 * Defines two-factor option codes: -1 marks an invalid setting, and 0–2 are the real choices.
 */
namespace BellaFen.Enums
{
    public enum Option2faEnum
    {
        Invalid = -1,
        Mandatory = 0,
        Never = 1,
        MandatoryIfUserHasToken = 2
    }
}
