namespace Brabevex.Engine.Primers;

/// <summary>
/// A single step in a <see cref="Primer"/>. The tagged union covers the
/// deterministic actions (<see cref="Fetch"/>, <see cref="Ask"/>) as well as
/// <see cref="Distill"/> and <see cref="Propose"/>.
/// <para>
/// Every step knows its own <see cref="StepHash"/> — the FNV-ish fold of its
/// normalized fields — so the next executor can skip already-recorded steps
/// without re-reading their bodies.
/// </para>
/// </summary>
public sealed record PrimerStep
{
    public required PrimerStepAction Action { get; init; }

    /// <summary>
    /// Fetch target; ignored for other actions. May begin with
    /// <c>https://</c> or <c>copilot:/</c> — <see cref="PrimerExecutor"/>
    /// decides the fetcher from the scheme.
    /// </summary>
    public string? Url { get; init; }

    /// <summary>
    /// Ask prompt; ignored for other actions.
    /// </summary>
    public string? Prompt { get; init; }

    /// <summary>
    /// Optional substring the response must contain to score as <see cref="PrimerStepStatus.Matched"/>.
    /// Absent → the response lands as <see cref="PrimerStepStatus.Answered"/>.
    /// </summary>
    public string? ExpectContains { get; init; }

    /// <summary>
    /// Local-claim routing threshold. When set and the agent's per-turn step count is
    /// <c>Answered</c>-only (no declared <see cref="ExpectContains"/> matches), the turn is declared
    /// unresolved and staged for a federation follow-up — irrespective of whether the underlying
    /// answer was "correct". Step-level analogue of <c>DispatchSpec.minSupportByLocalClaim</c>.
    /// Ignored for non-Ask actions.
    /// </summary>
    public int? MinSupport { get; init; }

    /// <summary>
    /// Stable 64-bit identity for this exact step — combination of action kind,
    /// URL, prompt, expectation and support threshold. Lets recorded steps be
    /// skipped without having to diff the whole response body.
    /// </summary>
    public ulong StepHash => ComputeHash(Action, Url, Prompt, ExpectContains, MinSupport);

    private static ulong ComputeHash(PrimerStepAction action, string? url, string? prompt, string? expect, int? minSupport)
    {
        var h = 14695981039346656037UL; // FNV-1a 64-bit offset basis
        // The action is hashed by its byte value as decimal text, so renumbering the enum changes
        // every stored hash even when names stay the same.
        h = HashString(h, ((byte)action).ToString());
        // Fields are folded back to back with no separator, so Url "ab" with Prompt "c" hashes the
        // same as Url "a" with Prompt "bc".
        h = HashString(h, url ?? string.Empty);
        h = HashString(h, prompt ?? string.Empty);
        h = HashString(h, expect ?? string.Empty);
        // Null and zero both fold as "0", so an absent threshold and MinSupport = 0 produce the
        // same hash; likewise a null and an empty Url, Prompt or expectation.
        h = HashString(h, (minSupport ?? 0).ToString());
        return h;
    }

    internal static ulong HashString(ulong hash, string s)
    {
        foreach (var c in s)
        {
            // XORs the whole 16-bit UTF-16 char rather than one byte, then multiplies by the FNV
            // 64-bit prime; overflow wraps by design in unchecked arithmetic.
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return hash;
    }
}
