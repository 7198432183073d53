/*
 * Produces at most one hedged causal sentence for a subject that has no stated causes, by
 * borrowing a cause from a class the subject belongs to. It gathers the subject's IsA parents from
 * the triple store, walks each parent's ancestor classes, and collects the direct causes of those
 * classes, keeping the strongest one. The line it adds carries that cause's representative
 * article. Every early exit returns a paragraph that holds only the subject.
 */
using Brabevex.Engine.Compare;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Substrate;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Paragraph;

public static class AbductionComposer
{
    public static SubjectParagraph Compose(CausalReasoner.Context ctx, string subject, int limit)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        SubjectParagraph result = new() { Subj = subject };
        if (limit <= 0) return result;
        // A subject that already has stated causes needs no inference, so the paragraph is left
        // empty.
        if (CausalReasoner.DirectCauses(ctx, subject).Count > 0) return result;
        List<string> cands = ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        List<string> parents = new();
        // Parents are deduplicated case-insensitively on their pretty form, so two candidate keys
        // that name the same class add it only once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string k in cands)
            foreach (GrammarTriples.Record r in ctx.Store.Query(k, null))
                if (r.Relation == TripleRelation.IsA && r.Obj is not null)
                {
                    string p = ReasonerKeys.PrettyKey(r.Obj.Key(), ctx.Vocab, ctx.Compounds, ctx.Entities);
                    if (p.Length > 0 && seen.Add(p)) parents.Add(p);
                }
        if (parents.Count == 0) return result;
        CausalReasoner.Edge? best = null;
        string? bestParent = null;
        foreach (string parent in parents)
            foreach ((string parentClass, int _) in GrammarReasoner.Ancestors(ctx.Store, ctx.Vocab, parent))
                foreach (CausalReasoner.Edge cause in CausalReasoner.DirectCauses(ctx, parentClass))
                {
                    // Skips a cause that is the subject itself, which would give a circular
                    // sentence.
                    if (string.Equals(cause.CauseDisplay, subject.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The strict comparison keeps the first edge on ties: supports 5, 7, 7 select
                    // the first 7. The parent named in the sentence is the direct parent whose
                    // ancestor supplied the edge, not the ancestor.
                    if (best is null || cause.Support > best.Support)
                    {
                        best = cause;
                        bestParent = parent;
                    }
                }
        if (best is null) return result;
        string sentence =
            $"{Capitalize(subject.Trim())} may be caused by {best.CauseDisplay} — " +
            $"a known cause of {bestParent}. " +
            $"This is an inference, not a stated fact.";
        result.Sentences.Add(sentence);
        result.Lines.Add(new ComposedLine
        {
            Sentence = sentence,
            ArticleId = best.RepArticleId,
            Shape = "abduction"
        });
        return result;
    }
    static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
