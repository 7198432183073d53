using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a peer set: when other KG entities share one of the subject's usable
/// IS-A categories, names up to two such peers. Peer discovery reverses the IS-A
/// edge; variants of the subject itself are excluded.
/// </summary>
public sealed class CategorySiblingsMove : IInsightMove
{
    public string Name => "insight-peers";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        var subjectWords = InsightHelpers.Words(ctx.Subject);
        var facts = InsightHelpers.SubjectRecords(ctx);
        foreach (var fact in facts)
        {
            if (fact.Relation != TripleRelation.IsA || fact.Obj is not { } category)
            {
                continue;
            }

            // The category is reduced to its head word for the usability check and the sentence,
            // but the peer lookup below uses the full category atom key.
            var headWord = InsightHelpers.HeadWord(category.Surface, ctx.Compose.Language);
            if (!InsightHelpers.IsUsableCategory(headWord, ctx))
            {
                continue;
            }

            var peers = new List<string>();
            var seenPeers = new HashSet<string>(StringComparer.Ordinal);
            // Reverse query: the incoming edges of the category atom, scanned
            // for IS-A predications until two distinct peers are collected.
            foreach (var reverse in ctx.Compose.Store.QueryReverse(category.Key(), null))
            {
                if (reverse.Relation != TripleRelation.IsA)
                {
                    continue;
                }

                var peer = reverse.Subj.Surface;
                var peerLower = peer.ToLowerInvariant();
                // A peer that equals the whole subject, or any single word of it, is treated as a
                // variant of the subject and dropped; comparisons are lowercase.
                if (subjectWords.Contains(peerLower) || peerLower == ctx.Subject.ToLowerInvariant()
                    || !seenPeers.Add(peerLower))
                {
                    continue;
                }

                peers.Add(InsightHelpers.Title(peer));
                // Scanning stops at two peers because JoinAnd only renders one or two items.
                if (peers.Count == 2)
                {
                    break;
                }
            }

            // A category with no other members falls through to the subject's next IS-A fact
            // instead of ending the move.
            if (peers.Count == 0)
            {
                continue;
            }

            var article = ctx.Compose.Language.IndefiniteArticle(
                headWord,
                word => ctx.Compose.Vocab.TryGetId(word, out _));
            var categoryPhrase = article.Length == 0 ? headWord : $"{article} {headWord}";
            var peerList = JoinAnd(peers);
            var operands = new List<InsightOperand>(1 + peers.Count) { new("category", headWord) };
            operands.AddRange(peers.Select(peer => new InsightOperand("peer", peer)));
            state.AddInsight(Name,
                $"Like {peerList}, {InsightHelpers.Title(ctx.Subject)} {InsightHelpers.Copula(ctx)} {categoryPhrase}.",
                operands.ToArray());
            return;
        }
    }

    /// <summary>
    /// Only valid for one or two items; a third would be silently dropped and an empty list would
    /// throw.
    /// </summary>
    private static string JoinAnd(IReadOnlyList<string> items) =>
        items.Count == 1 ? items[0] : $"{items[0]} and {items[1]}";
}
