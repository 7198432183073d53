using Brabevex.Engine.Language;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose;

/// <summary>Measures the quality of an asserted unary category (the object of an identity
/// <c>IsA</c>): its place on the learned IsA chain, independent corroboration, structural junk
/// signals (proper noun, self-reference, non-kind noun) and agreement between the category's kind
/// and the subject's own kind, as resolved through the pack's <see cref="ILanguage.KindAnchorNouns"/>.</summary>
public static class CategoryQuality
{
    /// <summary>The score at or above which a category is treated as a kind.</summary>
    public const double KindThreshold = 0.5;

    /// <summary>The person-agent kind bucket — the kind an agent-role noun (e.g. "doctor") resolves
    /// to when the pack names no anchor for it directly.</summary>
    public const string PersonKind = "person";

    /// <summary>The learned-relatedness floor a candidate CATEGORY must clear, RELATIVE to the
    /// closest asserted category of the subject (<see cref="DistributionalKind"/>).</summary>
    private const double RelativeFloor = 0.5;

    /// <summary>True when <paramref name="category"/> is DISTRIBUTIONALLY a kind of
    /// <paramref name="subject"/> — its learned similarity to the subject's head is at least
    /// <see cref="RelativeFloor"/> of the similarity of the subject's closest asserted category.
    /// <c>null</c> when there is no learned distribution to measure (no Windowed, either term
    /// unknown or untrained, the category equal to the subject's head) or the subject has no
    /// asserted category to measure against.</summary>
    public static bool? DistributionalKind(Context ctx, string subject, string category)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(subject); ArgumentNullException.ThrowIfNull(category);
        if (ctx.Windowed is not { } w) return null;
        var subjHead = ctx.Language.HeadWordOf(subject).Trim().ToLowerInvariant();
        var catId = category.Trim().ToLowerInvariant();
        // A category equal to the subject's head is left undecided here rather than trivially
        // similar to itself.
        if (!ctx.Vocab.TryGetId(subjHead, out var subjId) || !ctx.Vocab.TryGetId(catId, out var catKnown)
            || subjId == catKnown || !w.Has(subjId) || !w.Has(catKnown)) return null;
        var floorRef = BestCategorySimilarity(ctx, w, subjId, subjHead);
        // No asserted category with positive similarity leaves nothing to scale against, so the
        // answer is unknown rather than false.
        if (floorRef <= 0) return null;
        // The threshold is relative, not absolute: if the subject's closest asserted category has
        // similarity 0.8, a candidate needs at least 0.4.
        return w.Similarity(subjId, catKnown) >= RelativeFloor * floorRef;
    }

    /// <summary>The closest any asserted category of the subject is to the subject itself —
    /// the distributional reference every category is ranked against.</summary>
    private static double BestCategorySimilarity(Context ctx, IWindowedCooccurrence w, uint subjId, string subjHead)
    {
        var best = 0.0;
        // Both the keyed and the surface lookups are scanned; a record found by both is simply
        // compared twice, which cannot change a maximum.
        foreach (var rec in ctx.Store.Query(subjHead).Concat(ctx.Store.QueryBySurface(subjHead)))
        {
            if (rec.Relation != TripleRelation.IsA || rec.Obj is null) continue;
            var oh = ctx.Language.HeadWordOf(rec.Obj.Surface).Trim().ToLowerInvariant();
            // The subject's own head is skipped so a self-IsA cannot become the reference and
            // inflate the floor.
            if (!ctx.Vocab.TryGetId(oh, out var catId) || catId == subjId || !w.Has(catId)) continue;
            var s = w.Similarity(subjId, catId);
            if (s > best) best = s;
        }
        return best;
    }

    /// <summary>Score an asserted unary category (the object of an identity <c>IsA</c>). The
    /// category head is the head word of the record's object surface.</summary>
    public static CategorySignals Score(Context ctx, Record record)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(record);
        var objSurface = record.Obj?.Surface ?? string.Empty;
        var head = objSurface.Length > 0 ? ctx.Language.HeadWordOf(objSurface) : string.Empty;
        // The record's subject reaches the self-referential and subject-kind tests; the full object
        // surface is the category surface the self-reference test compares against it.
        return Score(ctx, head, record.ObjectIndefinite, record.Provenance is not null, record.Subj.Surface, objSurface);
    }

    /// <summary>Score a bare category head term (no asserted record). The result's category head
    /// is the trimmed, lower-cased <c>head</c>; an empty head degrades to an empty-evidence score.</summary>
    public static CategorySignals Score(Context ctx, string head, bool objectIndefinite = false, bool hasProvenance = false, string? subject = null, string? categorySurface = null)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(head);
        var lower = head.Trim().ToLowerInvariant();
        var isCommonNoun = IsCommonNoun(ctx, lower);
        var nonKindNoun = lower.Length > 0
            && (VocabFeatureMath.Has(ctx.Vocab, lower, LexFeature.TemporalNoun)
                || VocabFeatureMath.Has(ctx.Vocab, lower, LexFeature.PartitiveNoun)
                || ctx.Language.IsLikelyPluralNoun(lower, w => ctx.Vocab.TryGetId(w, out _)));
        // With no explicit category surface, the lower-cased head stands in as the surface
        // compared against the subject.
        var selfRef = subject is not null && IsSelfReference(ctx, categorySurface ?? lower, subject);
        int ancestors = lower.Length == 0 ? 0
            : GrammarReasoner.Ancestors(ctx.Store, ctx.Vocab, lower).Count - 1;
        var onChain = ancestors > 0;
        var corroboration = CorroborationCount(ctx, lower);
        var kindAnchored = ctx.Language.IsAgentRoleNoun(lower);
        var ekind = CategoryKind(ctx, lower);
        var skind = subject is null ? null : SubjectKind(ctx, subject);
        // A mismatch is flagged only when both kinds resolve; an unresolved side never counts as a
        // contradiction.
        var subjKindMismatch = skind is not null && ekind is not null && !string.Equals(skind, ekind, StringComparison.Ordinal);
        var s = Composite(onChain, ancestors, corroboration, kindAnchored, objectIndefinite, hasProvenance,
            isCommonNoun, selfRef, nonKindNoun, subjKindMismatch);
        return new CategorySignals(lower, onChain, ancestors, corroboration, kindAnchored, objectIndefinite, hasProvenance,
            isCommonNoun, selfRef, nonKindNoun, subjKindMismatch, s);
    }

    /// <summary>True when a scored category is structurally junk — not a common noun, a
    /// self-referential label, a non-kind noun, or a category whose kind contradicts the
    /// subject's own kind.</summary>
    public static bool IsStructuralJunk(CategorySignals s)
    {
        ArgumentNullException.ThrowIfNull(s);
        return !s.IsCommonNoun || s.SelfReferential || s.NonKindNoun || s.SubjectKindMismatch;
    }

    /// <summary>The distinct recorded (asserted) subjects that cite this head — independent
    /// corroboration. A head taught against many independent subjects is a real kind; one taught
    /// against a single subject is a one-off.</summary>
    private static int CorroborationCount(Context ctx, string head)
    {
        if (head.Length == 0) return 0;
        var distinct = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rec in ctx.Store.QueryReverse(head))
        {
            if (rec.Relation != TripleRelation.IsA) continue;
            if (IsRelationalUse(ctx, rec)) continue; // 'is a master of disguise' is a relation, not a kind
            // A subject identical to the head is not counted, so "X is an X" lends no
            // corroboration; the set collapses repeat assertions by the same subject.
            var s = rec.Subj.Key(); if (!string.Equals(s, head, StringComparison.Ordinal)) distinct.Add(s);
        }
        return distinct.Count;
    }

    /// <summary>True when the category surface merely restates the subject: the same surface, a
    /// single-word category with the subject's head word, or a multi-word category that ends with
    /// the whole subject as its last word(s).</summary>
    private static bool IsSelfReference(Context ctx, string categorySurface, string subject)
    {
        if (categorySurface.Length == 0 || subject.Length == 0) return false;
        var cat = categorySurface.Trim().ToLowerInvariant();
        var subj = subject.Trim().ToLowerInvariant();
        if (cat.Length == 0 || subj.Length == 0) return false;
        // Exact-surface trace: "<X> is an <X>".
        if (string.Equals(cat, subj, StringComparison.Ordinal)) return true;

        var catHead = ctx.Language.HeadWordOf(categorySurface).Trim().ToLowerInvariant();
        var subjHead = ctx.Language.HeadWordOf(subject).Trim().ToLowerInvariant();
        if (catHead.Length == 0 || subjHead.Length == 0) return false;
        var catWords = cat.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Single-word category whose head equals the subject's head: the bare word names the
        // subject, not a category.
        if (catWords.Length == 1 && string.Equals(catHead, subjHead, StringComparison.Ordinal)) return true;
        // Multi-word category ending in the whole subject as separate word(s): the phrase restates
        // the subject under a modifier.
        if (catWords.Length > 1 && cat.Length > subj.Length && cat.EndsWith(subj, StringComparison.Ordinal)
            && cat[cat.Length - subj.Length - 1] == ' ') return true;
        return false;
    }

    /// <summary>True when the asserted record's modifiers carry a relational complement
    /// ("is a master of disguise" → complement "of") — the record asserts a relationship, so it
    /// contributes no category-corroboration vote.</summary>
    private static bool IsRelationalUse(Context ctx, Record rec)
    {
        if (rec.ModifiersJoined.Length == 0) return false;
        foreach (var m in rec.ModifiersJoined.Split('|', StringSplitOptions.RemoveEmptyEntries))
            if (ctx.Language.IsRelationalComplement(m)) return true;
        return false;
    }

    /// <summary>The kind of a head — "the kind of X?". Resolves through the learned kind bucket
    /// (<see cref="VocabFeatureMath.KindBucket"/>), then the pack's kind anchors. Null when X has
    /// no path to any kind.</summary>
    public static string? KindOf(Context ctx, string head)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(head);
        var lower = head.Trim().ToLowerInvariant();
        return CategoryKind(ctx, lower);
    }

    /// <summary>The head's kind bucket: its learned kind bucket if it has one; else the pack's kind
    /// anchor for the head itself; else <see cref="PersonKind"/> for an agent-role noun; else the
    /// first ancestor on its IsA chain that is a kind anchor. Null when none resolves.</summary>
    private static string? CategoryKind(Context ctx, string head)
    {
        if (head.Length == 0) return null;
        // The learned kind bucket, stamped in the vocab, wins over the pack's anchors.
        var learned = VocabFeatureMath.KindBucket(ctx.Vocab, head);
        if (learned is not null) return learned;

        // Otherwise resolve against the pack's kind anchors: the head itself, the agent-role
        // proxy, then its IsA ancestors in order.
        var anchors = ctx.Language.KindAnchorNouns;
        // Without pack anchors even the agent-role fallback is not reached, so PersonKind is
        // returned only when the pack defines some anchors.
        if (anchors.Count == 0) return null;
        if (anchors.TryGetValue(head, out var k)) return k;
        if (ctx.Language.IsAgentRoleNoun(head)) return PersonKind;
        // The first ancestor in the order Ancestors yields that is an anchor wins, so nearer
        // ancestors should take precedence if that order is nearest first.
        foreach (var (anc, _) in GrammarReasoner.Ancestors(ctx.Store, ctx.Vocab, head))
            if (anchors.TryGetValue(anc, out var kk)) return kk;
        return null;
    }

    /// <summary>The subject's OWN kind — what the thing structurally IS, resolved from its words and
    /// its recorded IsA facts against the pack's kind anchors. Used to reject a category whose kind
    /// contradicts the subject's. Null when no kind is decisive.</summary>
    public static string? SubjectKindOf(Context ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(subject);
        return SubjectKind(ctx, subject);
    }

    /// <summary>The subject's kind: a subject word that is itself a kind anchor decides directly.
    /// Otherwise every recorded <c>IsA</c> about the subject or its name-like words votes — an object
    /// that is a kind anchor scores 3, an object whose kind resolves via <see cref="CategoryKind"/>
    /// scores 1. The top kind wins only with at least 3 votes and a margin of at least 3 over the
    /// runner-up; otherwise null.</summary>
    private static string? SubjectKind(Context ctx, string subject)
    {
        var anchors = ctx.Language.KindAnchorNouns;
        if (anchors.Count == 0) return null;
        var lower = subject.Trim().ToLowerInvariant();
        // Any single word of the subject that is a kind anchor decides at once, ahead of and
        // without counting any recorded IsA votes.
        foreach (var tok in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (anchors.TryGetValue(tok, out var self)) return self;
        var t = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var toke in SubjectKeys(ctx, lower))
            foreach (var rec in ctx.Store.Query(toke))
            {
                if (rec.Relation != TripleRelation.IsA || rec.Obj is null) continue;
                var oh = ctx.Language.HeadWordOf(rec.Obj.Surface).Trim().ToLowerInvariant();
                // An object that is itself a kind anchor counts three times a kind reached only
                // through CategoryKind, so one direct statement outweighs two indirect ones.
                if (anchors.TryGetValue(oh, out var k)) t[k] = t.GetValueOrDefault(k) + 3;      // the object is itself a kind
                else { var ek = CategoryKind(ctx, oh); if (ek is not null) t[ek] = t.GetValueOrDefault(ek) + 1; }
            }
        string? best = null; var bv = 0; var second = 0;
        // Single pass keeps the top two vote totals; a tie at the top leaves second equal to best,
        // so the margin test rejects ties. Example: person 6, place 3 gives a margin of 3 and
        // "person" wins; person 4, place 2 gives a margin of 2 and null.
        foreach (var (k, v) in t) { if (v > bv) { second = bv; best = k; bv = v; } else if (v > second) second = v; }
        // Both the floor and the margin are 3, so a single anchor object (3 votes) decides alone,
        // while three resolved-only objects (1 each) are needed without any contrary vote.
        return bv >= 3 && bv - second >= 3 ? best : null;
    }

    /// <summary>The whole subject, then each of its words other than the whole subject that is
    /// unknown to the vocab or a proper noun (e.g. "arthur" in "knight arthur").</summary>
    private static IEnumerable<string> SubjectKeys(Context ctx, string lower)
    {
        yield return lower;
        foreach (var tok in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (tok != lower && (!ctx.Vocab.TryGetId(tok, out var id) || ctx.Vocab.Class(id) == OpClass.ProperNoun))
                yield return tok;
    }

    /// <summary>True when the surface is a common noun (lower-cased; under 3 chars excluded
    /// as noise). A head with a learned kind bucket or unknown to the vocab passes; otherwise the
    /// vocab's <c>OpClass</c> must be <c>CommonNoun</c>.</summary>
    private static bool IsCommonNoun(Context ctx, string lower)
    {
        // Heads shorter than three characters are treated as noise and fail, which also makes them
        // structural junk.
        if (lower.Length < 3) return false;
        if (VocabFeatureMath.KindBucket(ctx.Vocab, lower) != null) return true;
        // An unknown word is given the benefit of the doubt and passes as a common noun.
        if (!ctx.Vocab.TryGetId(lower, out var id)) return true;
        return ctx.Vocab.Class(id) == OpClass.CommonNoun;
    }

    private static double Composite(bool onIsaChain, int ancestorCount, int corroboration,
        bool roleMorphology, bool objectIndefinite, bool hasProvenance, bool isCommonNoun,
        bool selfReferential, bool nonKindNoun, bool subjectKindMismatch)
    {
        // A proper noun, self-label, or non-kind noun scores zero regardless of other evidence.
        if (!isCommonNoun || selfReferential || nonKindNoun) return 0;
        double istatus;
        // A kind mismatch zeroes only the ancestry term, so corroboration, article and provenance
        // can still lift the score, up to 0.3, which stays below KindThreshold.
        if (subjectKindMismatch) istatus = 0;   // contradicts the subject's kind
        else if (onIsaChain) istatus = 0.5 * Math.Min(ancestorCount, 3) / 3 + 0.2;
        else istatus = roleMorphology ? 0.45 : 0;
        // Corroboration also saturates at three distinct subjects, adding at most 0.20; e.g. two
        // subjects add ≈0.133.
        double c = 0.20 * Math.Min(corroboration, 3) / 3;
        // An indefinite article ("a", +0.05) ranks above a definite one ("the", +0.0).
        double u = objectIndefinite ? 0.05 : 0;
        double p = hasProvenance ? 0.05 : 0;
        // The clamp is reachable: 0.7 + 0.2 + 0.05 + 0.05 = 1.0 exactly, so the cap only guards
        // the upper bound of the documented [0,1] range.
        return Math.Min(1, istatus + c + u + p);
    }

    /// <summary>What scoring reads: the grammar-triple store, the vocab, the language projection,
    /// and the optional windowed co-occurrence substrate.</summary>
    public sealed record Context(Substrate.GrammarTriples.Store Store, Vocab.Vocab Vocab, ILanguage Language,
        IWindowedCooccurrence? Windowed = null);

    /// <summary>One category's measured signals + the derived score.</summary>
    public sealed record CategorySignals(
        string Head,                 // the trimmed, lower-cased category head
        bool OnIsaChain,             // has ≥1 IsA ancestor
        int AncestorCount,           // number of IsA ancestors
        int Corroboration,           // distinct asserted subjects that cite this head
        bool RoleMorphology,         // agent-role noun ('doctor')
        bool ObjectIndefinite,       // the asserted object was indefinite ('a' vs 'the')
        bool HasProvenance,          // the asserted record carries provenance
        bool IsCommonNoun,           // ordinary dictionary word, NOT a proper name
        bool SelfReferential,        // the category merely restates the subject
        bool NonKindNoun,            // a temporal/partitive/plural noun — never a valid category
        bool SubjectKindMismatch,    // the category's kind contradicts the subject's own kind
        double Score);               // s ∈ [0,1]
}
