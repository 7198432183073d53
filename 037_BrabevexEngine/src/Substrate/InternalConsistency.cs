using Brabevex.Engine.Language;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// One internal-consistency finding: two edges of the same batch that cannot both hold,
/// and the sentences they came from.
/// </summary>
public sealed record ConsistencyFinding(ConsistencyFindingKind Kind, string EdgeA, string EdgeB, int SentenceA, int SentenceB);

/// <summary>
/// Checks a batch of triples against itself: a contrary edge that the batch also asserts,
/// and a functional predicate given two different objects for the same subject and sense.
/// </summary>
public static class InternalConsistency
{
    public static IReadOnlyList<ConsistencyFinding> Check(IReadOnlyList<Triple> triples, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(triples);
        ArgumentNullException.ThrowIfNull(language);
        var findings = new List<ConsistencyFinding>();
        // A single triple cannot conflict with itself, so fewer than two give no findings.
        if (triples.Count < 2) return findings;

        var keys = new string[triples.Count];
        var firstSentence = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < triples.Count; i++)
        {
            var t = triples[i];
            keys[i] = GrammarTriples.FactEdgeKey.Of(language, t.Subject.Surface, t.Relation, t.Object?.Surface);
            // TryAdd keeps the earliest sentence for a repeated key, so findings cite where the
            // edge first appeared.
            firstSentence.TryAdd(keys[i], t.SentenceIndex);
        }

        // Contrary edges: a fact whose structural falsifier is itself asserted in the batch.
        var present = new HashSet<string>(keys, StringComparer.Ordinal);
        var reported = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < triples.Count; i++)
        {
            var t = triples[i];
            // Only IsA edges with an object are checked for contraries.
            if (t.Relation != TripleRelation.IsA || t.Object is null) continue;
            var falsifier = FactFalsifier.StructuralOf(
                language, t.Subject.Surface, t.Relation, t.Object.Surface, FunctionalContradiction.PredicateCue(t));
            if (falsifier.Kind == FalsifierKind.ContraryEdge
                && present.Contains(falsifier.Pattern)
                && reported.Add(keys[i]))
            {
                reported.Add(falsifier.Pattern);
                findings.Add(new ConsistencyFinding(
                    ConsistencyFindingKind.ContraryPair, keys[i], falsifier.Pattern,
                    triples[i].SentenceIndex, firstSentence[falsifier.Pattern]));
            }
        }

        // Functional predicates: the same subject, relation and sense with a different object.
        var firstBySlot = new Dictionary<string, (string Key, int Sentence)>(StringComparer.Ordinal);
        var seenPairs = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < triples.Count; i++)
        {
            var t = triples[i];
            if (t.Object is null) continue;
            var cue = FunctionalContradiction.PredicateCue(t);
            if (!language.IsFunctionalPredicate(t.Relation, cue)) continue;
            // The slot is lowercased so that case alone does not split one subject and sense into
            // two slots.
            var slot = t.Subject.Surface.ToLowerInvariant() + "|" + t.Relation.ToString() + "|" + cue.ToLowerInvariant();
            if (!firstBySlot.TryGetValue(slot, out var first))
                firstBySlot[slot] = (keys[i], t.SentenceIndex);
            else if (!string.Equals(first.Key, keys[i], StringComparison.Ordinal)
                     && seenPairs.Add(slot + "→" + keys[i]))
                findings.Add(new ConsistencyFinding(
                    ConsistencyFindingKind.FunctionalSlotConflict, first.Key, keys[i], first.Sentence, t.SentenceIndex));
        }
        return findings;
    }

    /// <summary>Every edge key named by any of <paramref name="findings"/>.</summary>
    public static IReadOnlySet<string> ImplicatedEdges(IReadOnlyList<ConsistencyFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);
        var edges = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in findings)
        {
            edges.Add(f.EdgeA);
            edges.Add(f.EdgeB);
        }
        return edges;
    }
}
