namespace Brabevex.Engine.Substrate;

/// Spec §V1'.2c + §0g. The COMMITTED deletion path. FactStrengthStore.Sweep only refreshes the
/// strength SCALAR: the fact's TRIPLE in GrammarTripleStore is never removed, so a decayed fact
/// would stay in memory under a foundation adequacy gate whose magnitude was imagined before the
/// decay math existed (spec §V1'.2d's own purpose). This is the deletion layer: for each fact the
/// sweep drops (strength < MinStrength), retract its triple by edge key — the same mechanism
/// FunctionalContradiction uses, a RETRACT tombstone + in-memory slice removal — so the sweep
/// COMMITS deletion, not just re-weights. Deleting the fact leaves no residue a consumer could
/// mistake for an answer.
public static class FactMaintenance
{
    /// Commit a sweep. Returns the number of facts dropped and retracts each one's triple. A
    /// dropped fact leaves NO answer source behind — parent spec "Deleting the fact must leave no
    /// residue an inference mechanism could mistake for an answer."
    public static int Sweep(FactStrengthStore strengths, Brabevex.Engine.Substrate.GrammarTriples.Store grammar, ulong nowUnix, double minStrength)
    {
        System.ArgumentNullException.ThrowIfNull(strengths);
        System.ArgumentNullException.ThrowIfNull(grammar);

        // Strengths are swept first so that only facts actually dropped below minStrength have
        // their triples retracted; the returned count is the number of edge keys dropped.
        var dropped = strengths.Sweep(nowUnix, minStrength);
        foreach (var edgeKey in dropped)
        {
            // One edge key can cover several triples, since it identifies a whole
            // subject+relation+verb slot, so each retraction may remove more than one record.
            FunctionalContradiction.RetractTriplesForEdge(grammar, edgeKey);
        }
        return dropped.Count;
    }
}
