namespace CymeDor.Attributes;

/// <summary>
/// The tenant of a request comes from its X-Api-Key header, "AccessLogin:AccessKey" of a PartnerApi
/// key. Required (the default) refuses a request without a valid key with 401; otherwise a missing
/// key leaves the tenant unset. A controller's own attribute replaces its base class's.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
public class MfaServerApiKeyAttribute : Attribute
{
    public const string HeaderName = "X-Api-Key";

    public bool Required { get; set; } = true;
}
