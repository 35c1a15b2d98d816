/*
 * Empty base type that lets one credential property hold either reply kind.
 */
namespace CymeDor.FIDO.FIDO2
{
    public class ServerAuthenticatorResponse
    {
        public ServerAuthenticatorResponse() { }
    }
}
