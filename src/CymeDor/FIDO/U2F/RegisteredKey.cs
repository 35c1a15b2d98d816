/*
 * Declares RegisteredKey, a U2F type that holds no members or behaviour.
 */
namespace CymeDor.FIDO.U2F
{
    public class RegisteredKey
    {
    }
}
