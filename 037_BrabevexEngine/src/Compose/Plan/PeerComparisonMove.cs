using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// An analogical comparison with a GRAPH peer that SHARES the subject's category, while
/// distinguishing them by what each HAS that the other does not. Entirely trainset-derived and
/// domain-neutral:
/// <list type="bullet">
/// <item><description>A PEER is an entity that shares the subject's <b>isa categories</b> —
/// found by REVERSE isa through <see cref="GrammarTriples.Store.QueryReverse"/>. Several shared
/// categories still ⇒ ONE peer — the one sharing the most.</description></item>
/// <item><description>A DIFFERENCE is an <b>attribute</b> the subject has and the peer does not, or
/// vice versa. Never invented: both attributes are the graph's own heads.</description></item>
/// </list>
/// The peer must be GENUINELY comparable: richly recorded (at least a tenth of the subject's own
/// records — a sparsely known peer makes a thin, lopsided comparison) and not the subject itself.
/// </summary>
public sealed class PeerComparisonMove : IInsightMove, ICompositionMove
{
    public string Name => "insight-peer-compare";

    /// <summary>
    /// A comparable peer must be recorded about at least one in this many of the subject's OWN
    /// record count.
    /// </summary>
    private const int PeerRichnessRatio = 10; // peer ≥ 1/10 of the subject's own records

    public void Apply(MoveContext ctx, PlanState state)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(state);
        string subjLower = ctx.Subject.ToLowerInvariant();
        HashSet<string> subjWords = InsightHelpers.Words(ctx.Subject);
        string subjHead = InsightHelpers.HeadWord(ctx.Subject, ctx.Compose.Language);

        // The subject's own isa categories (its "peers" are entities sharing these).
        (string Category, EntityRef Object)[] subjectCategories =
        [
            .. InsightHelpers.SubjectRecords(ctx)
                .Where(r => r.Relation == TripleRelation.IsA && r.Obj is not null)
                .Select(r =>
                {
                    string head = InsightHelpers.HeadWord(r.Obj!.Surface, ctx.Compose.Language);
                    return (head, r.Obj);
                })
                .Where(c => InsightHelpers.IsUsableCategory(c.head, ctx))
                .DistinctBy(c => c.head, StringComparer.Ordinal)
        ];
        if (subjectCategories.Length == 0)
        {
            return;
        }

        // Every other entity's isa set, by reverse isa — built once, one shared-category
        // query per subject category instead of one per peer.
        Dictionary<string, HashSet<string>> peerCategories = new(StringComparer.Ordinal);
        Dictionary<string, EntityRef> peerEntity = new(StringComparer.Ordinal);
        foreach ((string cat, EntityRef catObj) in subjectCategories)
        {
            foreach (Record rec in ctx.Compose.Store.QueryReverse(catObj.Key(), verbFilter: null))
            {
                if (rec.Relation != TripleRelation.IsA)
                {
                    continue;
                }

                // Peers are keyed by lower-cased surface, so two casings of one name fold into one
                // peer and keep the first EntityRef seen.
                string peerLower = rec.Subj.Surface.ToLowerInvariant();
                // A peer that is the subject, or one of its own words, would compare the subject
                // with itself.
                if (peerLower == subjLower || subjWords.Contains(peerLower))
                {
                    continue;
                }
                if (!peerCategories.TryGetValue(peerLower, out HashSet<string>? cats))
                {
                    cats = new HashSet<string>(StringComparer.Ordinal);
                    peerCategories[peerLower] = cats;
                    peerEntity[peerLower] = rec.Subj;
                }

                // The category key is the subject's head, not the record's surface, so one
                // category reached twice still counts once per peer.
                cats.Add(cat);
            }
        }

        // Counted after the peer scan because the richness gate compares every peer against the
        // subject's own record total across all its keys.
        int recordCount = InsightHelpers.SubjectRecords(ctx).Count();

        // The peer sharing the most categories (at least two); ties go to the most richly recorded,
        // then a proper name, then plain alphabetical order — deterministic across runs.
        string? bestPeer = null;
        (int Shared, int Richness, bool Proper, string Text) bestScore = (1, 0, false, "");
        foreach ((string peerLower, HashSet<string> cats) in peerCategories)
        {
            // One shared category is too weak a likeness to call a peer.
            if (cats.Count < 2)
            {
                continue;
            }

            int peerRecords = ctx.Compose.Store.BySubj.TryGetValue(peerLower, out List<uint>? peerIds)
                ? peerIds.Count
                : 0;
            // Example: a subject with 50 records rejects a peer with 4 (4 × 10 = 40 < 50) but
            // keeps one with 5 (5 × 10 = 50).
            if (peerRecords * PeerRichnessRatio < recordCount)
            {
                continue;
            }

            (int, int, bool, string) score = (cats.Count, peerRecords, IsProper(ctx, peerLower), peerLower);
            // The final ordinal comparison makes the pick independent of dictionary order, so the
            // same graph always yields the same peer.
            if (bestPeer is null || score.Item1 > bestScore.Shared ||
                (score.Item1 == bestScore.Shared && score.Item2 > bestScore.Richness) ||
                (score.Item1 == bestScore.Shared && score.Item2 == bestScore.Richness && score.Item3 &&
                 !bestScore.Proper) ||
                (score.Item1 == bestScore.Shared && score.Item2 == bestScore.Richness &&
                 score.Item3 == bestScore.Proper && string.CompareOrdinal(peerLower, bestScore.Text) < 0))
            {
                bestPeer = peerLower;
                bestScore = score;
            }
        }

        if (bestPeer is null)
        {
            return;
        }

        // Prefer the category BOTH actually share over the subject's single sharpest
        // one — "shares the category ranker and divider, not network in general".
        string category = subjectCategories[0].Category;
        HashSet<string> shared = peerCategories[bestPeer];
        foreach ((string cat, EntityRef _) in subjectCategories)
        {
            if (shared.Contains(cat))
            {
                category = cat;
                break;
            }
        }
        EntityRef peer = peerEntity[bestPeer];
        string peerHead = InsightHelpers.HeadWord(peer.Surface, ctx.Compose.Language);

        // The attributes each side records — the recorded, contrastive substance. Scanned directly
        // rather than via the bounded co-occurrence index, which volume plantings (and real corpora)
        // would crowd out: a record's attribute need not repeat its co-occurring words.
        List<string> subjectAttrs = AttrHeads(ctx, InsightHelpers.SubjectRecords(ctx));
        List<string> peerAttrs = AttrHeads(ctx, ctx.Compose.Store.Query(peer.Key()));

        HashSet<string> subjSet = new(subjectAttrs, StringComparer.Ordinal);
        HashSet<string> peerSet = new(peerAttrs, StringComparer.Ordinal);
        // Only genuine PROPERTIES may contrast — a recorded ACTIVITY or location ("went" as the
        // subject's own attribute, a city as the peer's) is a non sequitur. A shared
        // word family is the same property worded twice, not a difference.
        string[] avoid = [subjHead, peerHead];
        // The first attribute in record order wins, so the sentence follows the store's record
        // order.
        string? subjectDistinct = subjectAttrs.FirstOrDefault(a =>
            !peerSet.Contains(a) && InsightHelpers.IsQualityAttr(ctx, a, avoid));
        string? peerDistinct = peerAttrs.FirstOrDefault(p =>
            !subjSet.Contains(p) && InsightHelpers.IsQualityAttr(ctx, p, avoid));

        string copula = InsightHelpers.Copula(ctx);
        // A common kind is INDEFINITE — "a peer", never "the peer": two different
        // corpora can both say sedan, and neither makes it definite.
        string article = ctx.Compose.Language
            .IndefiniteArticle(category, s => ctx.Compose.Vocab.TryGetId(s, out _));
        // An empty article means the language uses none here, so the bare category stands alone.
        string kind = article.Length == 0 ? category : $"{article} {category}";
        string subj = InsightHelpers.Title(ctx.Subject);
        string peerTitle = InsightHelpers.Title(peer.Surface);
        string sentence = $"Like {peerTitle}, {subj} {copula} {kind}";
        // A peer-only difference is dropped: "but" without the subject's own side would not
        // contrast anything.
        if (subjectDistinct is not null && peerDistinct is not null)
        {
            sentence += $", but {subj} {copula} {subjectDistinct} " +
                        $"and {peerTitle} {peerDistinct}";
        }
        else if (subjectDistinct is not null)
        {
            sentence += $", though {subj} {copula} {subjectDistinct}";
        }

        List<InsightOperand> renders = [new("peer", peer.Surface), new("category", category)];
        if (subjectDistinct is not null)
        {
            renders.Add(new("attr", subjectDistinct));
        }

        // Record the peer's attribute too: the attribute-coverage check forbids INVENTED
        // facts, and a claim that names "slow" while declaring only "peer" is exactly that.
        if (peerDistinct is not null)
        {
            renders.Add(new("peerAttr", peerDistinct));
        }

        // The period is added here so operands match the bare category and attribute words, not
        // the punctuated sentence.
        state.AddInsight(Name, sentence + ".", [.. renders]);
    }

    /// <summary>A sentence-initial capital does not make a word a proper noun.</summary>
    private static bool IsProper(MoveContext ctx, string lower) =>
        !ctx.Compose.Vocab.TryGetId(lower, out uint id) ||
        ctx.Compose.Vocab.Class(id) == Tokens.OpClass.ProperNoun;

    /// <summary>Content-word attribute heads recorded on <paramref name="records"/>.</summary>
    private static List<string> AttrHeads(MoveContext ctx, IEnumerable<Record> records)
    {
        List<string> heads = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (Record r in records)
        {
            if (r.Relation != TripleRelation.Attr || r.Obj is null)
            {
                continue;
            }

            string head = InsightHelpers.HeadWord(r.Obj.Surface, ctx.Compose.Language);
            // seen keeps the first occurrence only, so the list is ordered and duplicate-free for
            // the FirstOrDefault picks above.
            if (head.Length >= 3 && InsightHelpers.IsContentWord(ctx, head) && seen.Add(head))
            {
                heads.Add(head);
            }
        }

        return heads;
    }
}
