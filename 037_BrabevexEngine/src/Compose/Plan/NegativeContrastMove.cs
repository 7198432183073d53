/*
 * Takes the first NotIsA record of the subject whose category head is usable, is a content word
 * and is not also one of the subject's own IS-A heads. For that category it scans the incoming
 * IS-A records for up to two distinct peers and records an "Unlike peers, subject is not a
 * category" sentence. A NotIsA fact that yields no qualifying peer is passed over for the next
 * one, and the method returns after the first insight.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// Adds a negative-contrast insight when the surface says X is not a thing.
/// Requires independent support: up to two other entities that ARE in that category.
/// </summary>
public sealed class NegativeContrastMove : IInsightMove
{
    public string Name => "insight-unlike";

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        var subjectLower = ctx.Subject.ToLowerInvariant();
        var subjectWords = InsightHelpers.Words(ctx.Subject);
        // Direct IS-A heads are gathered up front so that a category the subject is reported both
        // to be and not to be is skipped rather than stated as a contrast.
        var subjectPositiveCategories = new HashSet<string>(InsightGraph.DirectHeads(ctx, TripleRelation.IsA), StringComparer.Ordinal);
        var facts = InsightHelpers.SubjectRecords(ctx);

        foreach (var fact in facts)
        {
            if (fact.Relation != TripleRelation.NotIsA || fact.Obj is not { } category)
            {
                continue;
            }

            var word = InsightHelpers.HeadWord(category.Surface, ctx.Compose.Language);
            if (!InsightHelpers.IsUsableCategory(word, ctx) || !InsightHelpers.IsContentWord(ctx, word) || subjectPositiveCategories.Contains(word))
            {
                continue;
            }

            // Reverse-index lookup instead of scanning the whole store per matched NotIsA fact.
            var peers = new List<string>();
            var seenPeers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in ctx.Compose.Store.QueryReverse(category.Key(), null))
            {
                if (record.Relation != TripleRelation.IsA)
                {
                    continue;
                }

                var peer = record.Subj.Surface;
                var peerLower = peer.ToLowerInvariant();
                // Peers are compared case-insensitively against the whole subject and against each
                // of its words.
                if (peerLower == subjectLower || subjectWords.Contains(peerLower))
                {
                    continue;
                }

                var peerWord = InsightHelpers.HeadWord(peerLower, ctx.Compose.Language);
                // A peer whose head word equals the category, or shares a name stem with it, is
                // dropped so that an entity named after the category cannot serve as support for
                // it.
                if (peerWord == word || InsightHelpers.SharesNameStem(peerWord, word))
                {
                    continue;
                }

                // Deduplication comes after the other filters, so only accepted peers enter the
                // set; it compares lower-cased names, while the list keeps the title-cased surface
                // for output.
                if (!seenPeers.Add(peerLower))
                {
                    continue;
                }

                peers.Add(InsightHelpers.Title(record.Subj.Surface));
                if (peers.Count == 2)
                {
                    break;
                }
            }

            if (peers.Count == 0)
            {
                continue;
            }

            var article = ctx.Compose.Language.IndefiniteArticle(word, w => ctx.Compose.Vocab.TryGetId(w, out _));
            var categoryPhrase = article.Length == 0 ? word : $"{article} {word}";
            // One peer yields its name alone, and two peers yield "A and B".
            var list = peers.Count == 1 ? peers[0] : $"{peers[0]} and {peers[1]}";
            // The notCategory operand comes first, followed by one peer operand for each listed
            // peer.
            var operands = new List<InsightOperand>(1 + peers.Count) { new("notCategory", word) };
            operands.AddRange(peers.Select(peer => new InsightOperand("peer", peer)));
            state.AddInsight(Name,
                $"Unlike {list}, {InsightHelpers.Title(ctx.Subject)} {InsightHelpers.Copula(ctx)} not {categoryPhrase}.",
                operands.ToArray());
            return;
        }
    }
}
