/*
 * Carries the outcome of a load: Success wraps a non-null loaded candidate with status "ok", and
 * Failure carries no candidate but a status and a reason.
 */
namespace Brabevex.Engine.Reason.Sandbox;

public sealed record CoreLogicLoadedCandidate(
    string Id,
    CoreLogicCandidateKind Kind,
    string Version,
    string SeamId,
    string PayloadToken,
    string? BaselineId);

public sealed record CoreLogicLoadResult(
    bool Ok,
    CoreLogicLoadedCandidate? Candidate,
    string Status,
    string? Reason)
{
    public static CoreLogicLoadResult Success(CoreLogicLoadedCandidate candidate)
        => new(true, candidate ?? throw new ArgumentNullException(nameof(candidate)), "ok", null);

    /// <summary>
    /// A blank status or reason falls back to "failed" or "load failed", so a failure always has
    /// text.
    /// </summary>
    public static CoreLogicLoadResult Failure(string status, string reason)
        => new(false, null, string.IsNullOrWhiteSpace(status) ? "failed" : status,
               string.IsNullOrWhiteSpace(reason) ? "load failed" : reason);
}
