using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Substrate;

/// <summary>The gate's verdict on one triple, naming the held fact it contradicts, if any.</summary>
public readonly record struct PlausibilityVerdict(Plausibility Kind, string HeldEdge = "", double HeldStrength = 0d);

/// <summary>
/// Cheap write-side gate (WAV 6): filters the obvious.
///
/// It asks "does this contradict a FIRM held fact?" and returns a verdict per triple. Policy is the caller's:
/// the verdict is a default the caller may override.
///
/// "Firm" = reinforced to strength ≥ 2.0, or supported by ≥ 2 sources, measured on the RECENCY-DECAYED
/// strength (a fact nobody re-encounters goes soft rather than haunting forever).
/// </summary>
public static class PlausibilityGate
{
    /// <summary>A held fact is firm once its decayed strength reaches this.</summary>
    public const double FirmStrength = 2.0;

    /// <summary>A held fact is firm once this many independent sources support it.</summary>
    public const int FirmSources = 2;

    /// <summary>Scrutiny weight in the per-source blend (WAV 6).</summary>
    public const double ScrutinyWeight = 0.25;

    /// <summary>
    /// Cheap write-side plausibility check.
    /// Returns <see cref="Plausibility.Plausible"/> if nothing objects, otherwise
    /// <see cref="Plausibility.ContradictsHeldFact"/> with the held edge key and its decayed strength.
    /// </summary>
    public static PlausibilityVerdict Check(FactStrengthStore strengths, Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        Brabevex.Engine.Language.ILanguage language, Triple triple, ulong nowUnix)
    {
        ArgumentNullException.ThrowIfNull(strengths);
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(triple);

        // The candidate key is built the same way as held keys so the ordinal comparisons below
        // match.
        var cand = FactEdgeKey.Of(language, triple.Subject.Surface, triple.Relation, triple.Object?.Surface);

        // (0) Already well-supported? Short-circuit (clearly true, no objection).
        if (strengths.Sources(cand) >= FirmSources) return new PlausibilityVerdict(Plausibility.Plausible);

        string? pred = FunctionalContradiction.PredicateCue(triple);
        var falsifier = FactFalsifier.StructuralOf(language, triple.Subject.Surface, triple.Relation, triple.Object?.Surface, pred);

        switch (falsifier.Kind)
        {
            case FalsifierKind.ContraryEdge:
                {
                    // Strength is read decayed to nowUnix, so a contrary fact not seen lately can
                    // fall below firm.
                    double s = strengths.Strength(falsifier.Pattern, nowUnix);
                    if (IsFirm(strengths, falsifier.Pattern, s))
                        return new PlausibilityVerdict(Plausibility.ContradictsHeldFact, falsifier.Pattern, s);
                    break;
                }

            case FalsifierKind.CompetingSlotValue:
                {
                    var rivals = FunctionalContradiction.SameCueCompetitors(strengths, grammar, falsifier.Pattern, pred, language, nowUnix);
                    foreach (var (key, s) in rivals)
                        if (!string.Equals(key, cand, StringComparison.Ordinal) && IsFirm(strengths, key, s))
                            return new PlausibilityVerdict(Plausibility.ContradictsHeldFact, key, s);
                    break;
                }
        }

        // Falsifier kinds not handled above, and non-firm rivals, fall through to plausible.
        return new PlausibilityVerdict(Plausibility.Plausible);
    }

    // A fact is "held firm" when its decayed strength is at least FirmStrength, OR it is supported by
    // at least FirmSources sources; either qualifies.
    private static bool IsFirm(FactStrengthStore strengths, string edgeKey, double decayedStrength) =>
        decayedStrength >= FirmStrength || strengths.Sources(edgeKey) >= FirmSources;
}
