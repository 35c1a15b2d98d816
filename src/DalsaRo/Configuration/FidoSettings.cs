using System.Collections.Generic;

namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:FIDO" section: settings shared by U2F/UAF (Common) and WebAuthn (V2).
/// </summary>
public class FidoSettings
{
    public FidoCommonSettings Common { get; set; } = new();
    public Fido2Settings V2 { get; set; } = new();

    /// <summary>An app id and the relying party id, name and origin must be set.</summary>
    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(Common.AppId) && !string.IsNullOrWhiteSpace(V2.RpId) &&
               !string.IsNullOrWhiteSpace(V2.RpName) && !string.IsNullOrWhiteSpace(V2.Origin);
    }
}

public class FidoCommonSettings
{
    /// <summary>The U2F / UAF application id (facet URL).</summary>
    public string AppId { get; set; }

    /// <summary>Optional environment name shown after the user name on a new key.</summary>
    public string Environment { get; set; }

    /// <summary>The FIDO server page that answers the U2F pre_sign of a FIDO push (the 008 site's Fido/server.aspx).</summary>
    public string FidoServerUrl { get; set; }

    /// <summary>Base address of the FCM HTTP v1 API that FIDO pushes are sent to.</summary>
    public string FcmEndPoint { get; set; }
}

public class Fido2Settings
{
    public string RpId { get; set; }
    public string RpName { get; set; }
    public string Origin { get; set; }

    /// <summary>How long the origin's .well-known/webauthn related origins stay cached.</summary>
    public int RorCacheTtlSeconds { get; set; } = 3600;

    public bool AllowOfflineFido2 { get; set; }
    public AttestationOptions AttestationOptionsPasswordless { get; set; } = new();
    public AttestationOptions AttestationOptionsSecondFactor { get; set; } = new();
    public AssertionOptions AssertionOptionsPasswordless { get; set; } = new();
    public AssertionOptions AssertionOptionsSecondFactor { get; set; } = new();
}

/// <summary>Registration options of one FIDO2 token type.</summary>
public class AttestationOptions
{
    public ulong TimeoutMs { get; set; } = 60000;
    public string Attestation { get; set; } = "none";
    public AuthenticatorSelectionSettings AuthenticatorSelection { get; set; }
    public Dictionary<string, string> Extensions { get; set; }
}

public class AuthenticatorSelectionSettings
{
    public string AuthenticatorAttachment { get; set; }
    public string ResidentKey { get; set; }
    public bool RequireResidentKey { get; set; }
    public string UserVerification { get; set; }
}

/// <summary>Sign-in options of one FIDO2 token type.</summary>
public class AssertionOptions
{
    public ulong TimeoutMs { get; set; } = 60000;
    public string UserVerification { get; set; } = "preferred";
    public Dictionary<string, string> Extensions { get; set; }
}
