namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Read-only evidence interface used by the brainstormer when deciding whether
/// a candidate compound noun is grounded enough to hypothesize from.
/// Intentionally minimal — the concrete binding can query whatever
/// store it has (store, legacy concept store, etc.); this interface is what the
/// Brainstorm layer depends on.
/// </summary>
public interface IKindEvidence
{
    /// <summary>True if <paramref name="noun"/> is known to denote a kind of
    /// <paramref name="category"/> somewhere in the store / legacy concepts.
    /// Implementations decide the evidence definition (direct triple,
    /// attestation span, category membership).</summary>
    bool IsKnownKindOf(string noun, string category);
}
