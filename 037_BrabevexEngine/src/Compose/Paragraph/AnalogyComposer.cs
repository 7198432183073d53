/*
 * Completes an analogy a : b :: c : ? from the triple store. It collects the (relation, verb)
 * pairs under which a's records have an object whose head word matches b's. It then counts the
 * object head words among c's records that use one of those pairs, and names the most frequent
 * one. The result is an empty string when a and b share no predicate or when no candidate
 * survives.
 */
using Brabevex.Engine.Compare;
using Brabevex.Engine.Substrate;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Paragraph;

public static class AnalogyComposer
{
    public static string Complete(
        CausalReasoner.Context ctx, string a, string b, string c)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(c);
        HashSet<(TripleRelation R, string Verb)> predicates = new();
        foreach (GrammarTriples.Record r in RecordsFor(ctx, a))
            if (ObjectIs(r, b))
                predicates.Add((r.Relation, r.Verb));
        if (predicates.Count == 0) return string.Empty;
        string aHead = Head(a), bHead = Head(b), cHead = Head(c);
        Dictionary<string, (string Display, int Support)> cands = new(StringComparer.Ordinal);
        foreach (GrammarTriples.Record r in RecordsFor(ctx, c))
        {
            if (r.Obj is null) continue;
            if (!predicates.Contains((r.Relation, r.Verb))) continue;
            string head = Head(r.Obj.Surface);
            if (head.Length == 0) continue;
            string key = head.ToLowerInvariant();
            // Heads equal to a, b or c are dropped, so the answer never repeats a term of the
            // analogy.
            if (key == bHead || key == cHead || key == aHead) continue;
            cands.TryGetValue(key, out var prior);
            // A missing key gives a default tuple with null display and zero support. The first
            // sighting therefore stores (capitalized head, 1), and later sightings only raise the
            // count.
            cands[key] = (prior.Display ?? Capitalize(head), prior.Support + 1);
        }
        if (cands.Count == 0) return string.Empty;
        // OrderByDescending is stable, so candidates with equal support keep the dictionary's
        // enumeration order.
        var best = cands.Values.OrderByDescending(x => x.Support).First();
        return $"{Capitalize(c)} is to {best.Display}, " +
               $"just as {Capitalize(a)} is to {Capitalize(b)}.";
    }
    static string Head(string surface)
    {
        // The head is the last space-separated word, lowercased: "red apple" gives "apple". A
        // blank surface comes back lowercased as it is.
        string[] w = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return (w.Length == 0 ? surface : w[^1]).ToLowerInvariant();
    }
    static IEnumerable<GrammarTriples.Record> RecordsFor(
        CausalReasoner.Context ctx, string subject)
    {
        List<string> keys = ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        // Several candidate keys can return the same record, so records are deduplicated by
        // article, sentence, verb and object key before they are yielded lazily.
        HashSet<(uint A, uint S, string V, string O)> seen = new();
        foreach (string k in keys)
            foreach (GrammarTriples.Record r in ctx.Store.Query(k, null))
                if (seen.Add((r.ArticleId, r.SentenceIdx, r.Verb, r.Obj?.Key() ?? string.Empty)))
                    yield return r;
    }
    static bool ObjectIs(GrammarTriples.Record r, string target)
        => r.Obj is not null && Head(r.Obj.Surface) == Head(target);
    static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
