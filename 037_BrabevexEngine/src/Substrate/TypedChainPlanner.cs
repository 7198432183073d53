namespace Brabevex.Engine.Substrate;

/// <summary>
/// S-3208 (P3.10) — edge 239 (goal 237) "allow inference over domain elements": a GOAL-directed
/// planner over the INDUCED predicate-signature graph. <b>Nodes</b> are coarse types (S-3205), <b>edges</b>
/// are relation signatures (<c>relationsig/&lt;key&gt;</c>, S-3206) threading a typed chain
/// <c>start → X → Y → …</c> from a known entity to the GOAL type. This makes the knowledge the wiki
/// induced computable as a type-level program — the foundation for P3.11/P3.12 (multi-hop /
/// superlative inference) and P3.15 (domain onboarding).
///
/// <b>Corpus-derived, zero mined literals.</b> The edge set is read from the induced signatures; the
/// relation name, domain and range are never hard-coded. Every returned chain is therefore a
/// program of corpus-induced predicates only.
///
/// <b>Fail-safe.</b> The planner PROPOSES typed chains; <see cref="Solve"/> additionally bounds the
/// search by the hop limit, executes each ranked chain against the ground-truth store and abstains
/// (<see cref="Solution.Abstain"/>) unless a complete chain grounds. The chain is an ORDERED program.
/// </summary>
public static class TypedChainPlanner
{
    public sealed record Context(EntityTyper.Context Typing, IReadOnlyList<RelationSignatureInducer.Signature> Signatures);

    public sealed record Solution(string Answer, IReadOnlyList<string> Chain, bool Verified)
    {
        public static readonly Solution Abstain = new(string.Empty, Array.Empty<string>(), false);
    }

    /// <summary>
    /// Enumerate ORDERED typed chains from <paramref name="start"/> TO <paramref name="goal"/>, at most
    /// <paramref name="maxLen"/> hops. An edge is usable only if its signature is usable and its domain
    /// resolved; its target is the domain for a reflexive signature, otherwise the range, and must resolve
    /// too. A walk threads an edge only when the current type EQUALS the edge's domain, and never takes the
    /// same relation on two consecutive hops. Shortest chains first.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Plan(Context ctx, CoarseType start, CoarseType goal, int maxLen)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var edges = new List<(string Relation, CoarseType Domain, CoarseType Range)>();
        foreach (var link in ctx.Signatures)
        {
            if (!link.Usable || link.Domain is CoarseType.Unknown)
            {
                continue;
            }

            // A reflexive signature stays within its domain type, so its edge loops from Domain
            // back to Domain.
            var next = link.Reflexive ? link.Domain : link.Range;
            if (next is CoarseType.Unknown)
            {
                continue;
            }

            edges.Add((link.Relation, link.Domain, next));
        }

        var found = new List<IReadOnlyList<string>>();
        var path = new List<string>();
        void Rec(CoarseType cur)
        {
            // A goal reached counts only after at least one hop, so start equal to goal never
            // yields an empty chain; the walk continues past the goal, so longer chains through it
            // are found too.
            if (path.Count > 0 && cur == goal)
            {
                found.Add(path.ToArray());
            }

            // The hop limit alone stops the recursion, since types may repeat; maxLen of zero or
            // less yields no chains.
            if (path.Count >= maxLen)
            {
                return;
            }

            foreach (var (relation, domain, range) in edges)
            {
                if (domain != cur)
                {
                    continue;
                }

                // Two consecutive hops on the same relation are refused, compared
                // case-insensitively; a relation may still come back after a different one in
                // between.
                if (path.Count > 0 && string.Equals(path[^1], relation, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Add, recurse, then remove: the shared path is restored after each branch, and
                // found keeps its own copies made with ToArray.
                path.Add(relation);
                Rec(range);
                path.RemoveAt(path.Count - 1);
            }
        }

        Rec(start);
        // List.Sort is not stable, so chains of equal length may come back in any order; only
        // shorter-before-longer is kept.
        found.Sort((a, b) => a.Count.CompareTo(b.Count));
        return found;
    }

    /// <summary>
    /// Grounded multi-hop solve. A chain's per-hop domain/range gate is NECESSARY but NOT SUFFICIENT
    /// (review-X M-6): two distinct relations can share a (domain,range) signature, so the planner can
    /// propose a chain the corpus induced but never ASSERTED. Each planned chain (shortest first) is
    /// therefore ADMITTED only if it resolves as a concrete path of asserted triples
    /// <c>(start, rel_1, e1) → (e1, rel_2, e2) → … → (e_n, rel_n, answer)</c>, walked hop by hop from the
    /// start entity. The first chain that resolves yields the answer; when the start entity has no known
    /// type or no chain resolves, the solve abstains.
    /// </summary>
    public static Solution Solve(Context ctx, string startEntity, CoarseType goal, int maxLen)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(startEntity);

        var startType = EntityTyper.TypeOf(ctx.Typing, startEntity);
        if (startType is CoarseType.Unknown)
        {
            return Solution.Abstain;
        }

        // Plan runs on types only, so each chain is walked on asserted records; the first to
        // ground wins, shorter chains first.
        foreach (var chain in Plan(ctx, startType, goal, maxLen))
        {
            var cur = startEntity;
            var grounded = true;
            foreach (var relation in chain)
            {
                var hop = ResolveHop(ctx, cur, relation);
                if (hop is null)
                {
                    grounded = false;
                    break;
                }

                // The next hop is looked up from the object's surface text, which ResolveHop trims
                // and lowercases into a key.
                cur = hop;
            }

            if (grounded)
            {
                // A grounded chain returns the last object reached; Verified is true only here.
                return new Solution(cur, chain, true);
            }
        }

        return Solution.Abstain;
    }

    /// <summary>
    /// The object reached from <paramref name="cur"/> under <paramref name="relation"/>: the first record
    /// (queried by the entity key, then by its surface text) that has an object and whose induced relation
    /// key equals <paramref name="relation"/> — or <c>null</c> when no record does, so the chain does not
    /// resolve.
    /// </summary>
    private static string ResolveHop(Context ctx, string cur, string relation)
    {
        var key = cur.Trim().ToLowerInvariant();
        var seen = new HashSet<GrammarTriples.Record>();

        // Records matched by key are tried before those matched by surface text, so a key match
        // wins when both fit.
        foreach (var g in ctx.Typing.Grammar.Query(key)
                     .Concat(ctx.Typing.Grammar.QueryBySurface(key)))
        {
            // The set skips a record that both queries return, and records without an object
            // cannot continue a chain.
            if (g.Obj is null || !seen.Add(g))
            {
                continue;
            }

            if (string.Equals(RelationSignatureInducer.RelationKey(ctx.Typing, g), relation, StringComparison.OrdinalIgnoreCase))
            {
                return g.Obj.Surface;
            }
        }

        return null;
    }
}
