namespace Elvitia.Srv.Control.Auth;

/// <summary>Asks ORC about a client.</summary>
public interface IOrcIdentityLookup
{
    /// <summary>
    /// Returns a status beside the identity so a caller can deny on Rejected yet treat Unavailable
    /// on its own terms.
    /// </summary>
    Task<(OrcLookupStatus Status, OrcIdentity? Identity)> LookupAsync(string clientKey, CancellationToken cancellationToken);
}

/// <summary>
/// What ORC answered when asked about a client. Lets the policy tell "no live identity
/// for this client" apart from "could not answer at all".
/// </summary>
public enum OrcLookupStatus
{
    /// <summary>ORC answered 2xx.</summary>
    Valid,
    /// <summary>ORC answered 401/403/404 — no live identity.</summary>
    Rejected,
    /// <summary>Timeout, connection failure, 5xx, or 429 — ORC could not answer.</summary>
    Unavailable,
}
