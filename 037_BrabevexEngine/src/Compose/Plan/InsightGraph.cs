using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>Graph-shape primitives the insight moves share — all reading the live store.</summary>
internal static class InsightGraph
{
    /// <summary>
    /// DIRECT category evidence — the recorded facts themselves. A subject with no recorded
    /// category yields NONE: this layer NEVER falls back to inference. Callers that need a
    /// weaker signal must DECLARE that it is weaker.
    /// </summary>
    internal static IEnumerable<string> Heads(Store store, string key, TripleRelation relation, ILanguage lang)
    {
        // Queries every relation and filters here, so one store call serves any relation.
        foreach (Record r in store.Query(key, verbFilter: null))
        {
            if (r.Relation == relation && r.Obj is not null)
            {
                string b = InsightHelpers.HeadWord(r.Obj.Surface, lang);
                // An all-punctuation object trims to empty and would otherwise be yielded as a
                // blank head.
                if (b.Length > 0)
                {
                    yield return b;
                }
            }
        }
    }

    /// <summary>Direct heads under <paramref name="relation"/>, folded across every subject key.</summary>
    internal static IEnumerable<string> DirectHeads(MoveContext ctx, TripleRelation relation)
    {
        // Shared across all keys, so a head recorded under both the full name and a name token is
        // yielded once.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string k in InsightHelpers.SubjectKeys(ctx))
        {
            foreach (string head in Heads(ctx.Compose.Store, k, relation, ctx.Compose.Language))
            {
                if (seen.Add(head))
                {
                    yield return head;
                }
            }
        }
    }

    /// <summary>
    /// Transitive heads at depth 2 to <paramref name="maxDepth"/> — each hop evidenced directly, so a
    /// head is never claimed without its chain. Returns the heads the one-hop lists do NOT already carry.
    /// </summary>
    internal static List<string> TransitiveBeyondDirect(MoveContext ctx, TripleRelation relation, int maxDepth = 4)
    {
        string subjLower = ctx.Subject.ToLowerInvariant();
        // Seeding with the subject stops a cycle back to the subject from being reported as its
        // own category.
        HashSet<string> visited = new(StringComparer.Ordinal) { subjLower };
        List<string> beyond = [];
        Queue<(string Key, int Depth)> frontier = new();
        foreach (string k in InsightHelpers.SubjectKeys(ctx))
        {
            frontier.Enqueue((k, 0));
        }

        while (frontier.Count > 0)
        {
            (string key, int depth) = frontier.Dequeue();
            // Nodes at maxDepth are not expanded, so with the default 4 the deepest heads reported
            // are four hops out.
            if (depth >= maxDepth)
            {
                continue;
            }

            foreach (string head in Heads(ctx.Compose.Store, key, relation, ctx.Compose.Language))
            {
                // Breadth-first with a global visited set: a head reached at depth 1 is never
                // re-reported at a deeper hop.
                if (!visited.Add(head))
                {
                    continue;
                }

                int newDepth = depth + 1;
                // Depth-1 heads are the direct ones DirectHeads already gives, so only depth 2 and
                // beyond are returned.
                if (newDepth >= 2)
                {
                    beyond.Add(head);
                }

                frontier.Enqueue((head, newDepth));
            }
        }

        return beyond;
    }

    /// <summary>Object heads of every non-isa, content-bearing record — the policy tier.</summary>
    internal static IEnumerable<string> NonIsaObjectHeads(
        MoveContext ctx,
        IEnumerable<Record> records,
        IReadOnlySet<string> subjectWords)
    {
        foreach (Record r in records)
        {
            if (r.Relation == TripleRelation.IsA || r.Obj is null)
            {
                continue;
            }

            string head = InsightHelpers.HeadWord(r.Obj.Surface, ctx.Compose.Language);
            // Excludes the subject's own words so a record pointing back at the subject is not
            // read as policy.
            if (!InsightHelpers.IsUsableCategory(head, ctx) ||
                subjectWords.Contains(head) ||
                !InsightHelpers.IsContentWord(ctx, head))
            {
                continue;
            }

            yield return head;
        }
    }
}
