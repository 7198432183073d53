/*
 * Holds candidate metadata built from a loaded candidate; From copies each field, renames Id to
 * CandidateId, and throws on a null candidate.
 */
namespace Brabevex.Engine.Reason.Sandbox;

public sealed record CoreLogicPromoteCandidateMeta(
    string CandidateId,
    CoreLogicCandidateKind Kind,
    string Version,
    string SeamId,
    string? PayloadToken = null,
    string? BaselineId = null)
{
    public static CoreLogicPromoteCandidateMeta From(CoreLogicLoadedCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return new CoreLogicPromoteCandidateMeta(
            candidate.Id,
            candidate.Kind,
            candidate.Version,
            candidate.SeamId,
            candidate.PayloadToken,
            candidate.BaselineId);
    }

    /// <summary>
    /// Throws ArgumentException for a blank CandidateId, Version or SeamId; PayloadToken and
    /// BaselineId may stay null.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(CandidateId);
        ArgumentException.ThrowIfNullOrWhiteSpace(Version);
        ArgumentException.ThrowIfNullOrWhiteSpace(SeamId);
    }
}
