using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a qualitative difference drawn from the surface: an Attr or Has property the
/// report attributes to the subject that a peer entity, sharing one of the subject's IS-A
/// categories, does not carry. Peers come from the reverse index of each category, and the
/// peer's own Attr/Has properties are read from its forward records.
/// </summary>
public sealed class DifferentiatorMove : IInsightMove
{
    public string Name => "insight-differs";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        // Attributes from the subject's records, deduplicated by head word; with none there is
        // nothing to contrast, so the peer search is skipped.
        var subjectAttrs = Attributes(ctx, InsightHelpers.SubjectRecords(ctx));
        if (subjectAttrs.Count == 0)
        {
            return;
        }

        var subjectLower = ctx.Subject.ToLowerInvariant();
        var subjectWords = InsightHelpers.Words(ctx.Subject);

        // Reverse-index query per IS-A category instead of a store scan per candidate peer.
        foreach (var fact in InsightHelpers.SubjectRecords(ctx))
        {
            if (fact.Relation != TripleRelation.IsA || fact.Obj is not { } obj)
            {
                continue;
            }

            // One subject category can list the same peer through several records; each record is
            // checked, but the first hit returns.
            foreach (var reverse in ctx.Compose.Store.QueryReverse(obj.Key(), null))
            {
                if (reverse.Relation != TripleRelation.IsA)
                {
                    continue;
                }

                var siblingLower = reverse.Subj.Surface.ToLowerInvariant();
                // The subject itself and peers matching one of its words are excluded so the
                // subject is never contrasted with itself.
                if (siblingLower == subjectLower || subjectWords.Contains(siblingLower))
                {
                    continue;
                }

                var siblingAttrs = new HashSet<string>(StringComparer.Ordinal);
                // Peer attributes are compared by word only, ignoring relation, so a peer that Has
                // X also counts as carrying Attr X.
                foreach (var (_, word) in Attributes(ctx, ctx.Compose.Store.Query(reverse.Subj.Key(), null)))
                {
                    siblingAttrs.Add(word);
                }

                foreach (var (relation, word) in subjectAttrs)
                {
                    if (siblingAttrs.Contains(word))
                    {
                        continue;
                    }

                    // Has properties take the possessive verb and Attr properties the copula, so
                    // the sentence matches the relation.
                    var verb = relation == TripleRelation.Has ? InsightHelpers.Possess(ctx) : InsightHelpers.Copula(ctx);
                    state.AddInsight(Name,
                        $"Unlike {InsightHelpers.Title(reverse.Subj.Surface)}, {InsightHelpers.Title(ctx.Subject)} {verb} {word}.",
                        new InsightOperand("peer", reverse.Subj.Surface), new InsightOperand("attr", word));
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Deduplication is by word alone: when a word appears as both Attr and Has, the relation of
    /// its first record is kept.
    /// </summary>
    private static List<(TripleRelation Relation, string Word)> Attributes(MoveContext ctx, IEnumerable<Record> records)
    {
        var found = new List<(TripleRelation, string)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in records)
        {
            if (fact.Relation is not (TripleRelation.Attr or TripleRelation.Has))
            {
                continue;
            }

            if (fact.Obj is not { } obj)
            {
                continue;
            }

            var word = InsightHelpers.HeadWord(obj.Surface, ctx.Compose.Language);
            if (!InsightHelpers.IsUsableCategory(word, ctx) || !InsightHelpers.IsContentWord(ctx, word))
            {
                continue;
            }

            if (seen.Add(word))
            {
                found.Add((fact.Relation, word));
            }
        }

        return found;
    }
}
