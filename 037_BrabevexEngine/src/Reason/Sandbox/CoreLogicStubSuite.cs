namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// Per-score evaluate knobs.
/// </summary>
public sealed record CoreLogicEvaluateOptions(
    long? MaxElapsedMs = null,
    string? BaselineScoreId = null);

/// <summary>
/// Explicit hook for production auto-swap attempts. Sandbox never adopts.
/// </summary>
public static class CoreLogicProductionSwap
{
    /// <summary>Machine status for refused production adoption attempts.</summary>
    public const string RefusedStatus = "production_swap_refused";

    /// <summary>
    /// Refuse production adoption — operators adopt receipts through existing version surfaces only.
    /// </summary>
    public static CoreLogicProductionSwapResult Refuse(string candidateId, string? reason = null)
    {
        // A blank candidate id throws rather than producing a refusal that names no candidate.
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateId);
        // A null, empty or whitespace reason falls back to the default text, so Reason is never
        // blank.
        var text = string.IsNullOrWhiteSpace(reason)
            ? "core-logic production swap is not available; sandbox scores never auto-adopt"
            : reason;
        // Swapped is always false here, and callers can match Status against RefusedStatus.
        return new CoreLogicProductionSwapResult(
            Swapped: false,
            Status: RefusedStatus,
            CandidateId: candidateId,
            Reason: text);
    }
}

/// <summary>
/// Outcome record for an explicit production swap attempt.
/// </summary>
public sealed record CoreLogicProductionSwapResult(
    bool Swapped,
    string Status,
    string CandidateId,
    string Reason);
