namespace Elvitia.Srv.Control.Certificates;

/// <summary>What a revocation did, for the caller to report back.</summary>
public enum RevocationOutcome
{
    /// <summary>Newly revoked.</summary>
    Revoked,
    /// <summary>No such certificate is on record.</summary>
    NotFound,
    /// <summary>This cluster never issued the certificate. Revocation is local to the issuer.</summary>
    NotOurs,
    /// <summary>Already revoked.</summary>
    AlreadyRevoked,
}
