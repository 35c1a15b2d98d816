namespace DalsaRo.Enum;

/// <summary>Audit record type of system events.</summary>
public enum AuditType
{
    sysevt = 3
}

public enum AuditAction
{
    Authentication = 1
}

public enum AuditSeverity
{
    Low = 1,
    Medium = 2,
    High = 3
}

public enum AuditResultCode
{
    Success = 0,
    Failure = 1
}

/// <summary>What a PartnerUserSSOActivation session token is.</summary>
public enum SessionTokenType
{
    FullSessionToken = 1,
    TEN_DIGIT_API_KEY = 2
}
