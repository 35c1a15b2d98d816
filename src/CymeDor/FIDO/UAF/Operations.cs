/*
 * Holds the three UAF operation names as short string constants.
 */
namespace CymeDor.FIDO.UAF;

public static class Operations
{
    public const string Registration = "Reg";
    public const string Authentication = "Auth";
    public const string Deregistration = "Dereg";
}
