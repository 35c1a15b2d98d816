using Microsoft.AspNetCore.Authorization;

namespace CymeDor.Attributes;

/// <summary>
/// Requires a session token (PelreZa scheme: no or invalid token gives 401) whose user has one of
/// the comma-separated Roles (else 403). The signed-in user is handed to the controller as its
/// AuthenticatedUser.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
public class MfaServerAuthorizeAttribute : AuthorizeAttribute
{
    public const string Scheme = "PelreZa";

    public MfaServerAuthorizeAttribute()
    {
        AuthenticationSchemes = Scheme;
    }
}
