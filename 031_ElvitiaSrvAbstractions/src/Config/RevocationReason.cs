namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// Why a certificate was revoked.
/// </summary>
public enum RevocationReason
{
    /// <summary>No specific reason given.</summary>
    Unspecified,

    /// <summary>The subject's key is compromised.</summary>
    KeyCompromise,

    /// <summary>Replaced by a newer certificate.</summary>
    Superseded,

    /// <summary>The subject no longer operates, without the key being compromised.</summary>
    CessationOfOperation,

    /// <summary>The subject's authorization was withdrawn.</summary>
    PrivilegeWithdrawn,
}
