using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using static Brabevex.Engine.Compare.ComparatorHelpers;
using SubjectGathering = Brabevex.Engine.Compare.SubjectGather;
using VocabularyDatabase = Brabevex.Engine.Vocab.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

/// <summary>
/// Pure comparison algebra over two subjects' slot-shaped grammar-triple facts. Buckets the
/// shared triple algebra by ⟨relation, verb⟩ + object: shared (same verb, same object) →
/// common ground; paired (same verb, different object) → real differences; unique-A /
/// unique-B → only one side.
/// </summary>
public static class Comparator
{
    /// <summary>
    /// Minimum PMI <see cref="VerbProfiles.Similarity"/> between two verbs with differing
    /// objects for a paired-diff: the same activity phrased differently. Below it, two
    /// different objects are different activities, not a near-miss.
    /// </summary>
    public const double MinPairedSim = 0.04;

    /// <summary>Similarity threshold for <see cref="ComparisonIntent.Compare"/> pairing, and the
    /// upper bound for <see cref="ComparisonIntent.Contrast"/> pairing of non-sparse pairs.</summary>
    public const double ContrastSimCeiling = 0.2;

    /// <summary>
    /// Configured-object comparison: shared vs paired-diff vs unique by verb relation. Object
    /// heads must pass <see cref="ClaimQuality"/> quality ≥ 0.
    /// </summary>
    public static ComparisonResult? CompareSubjects(SubjectGathering.Context ctx, ILanguage lang, IReadOnlyList<string> subjects, IReadOnlyList<string> qualifierTokens, ComparisonIntent intent)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(qualifierTokens);

        // Subjects beyond the first two are ignored. Fewer than two always yields null.
        if (subjects.Count < 2) return null;

        // Thematic filters subtract triples that matched the qualifier. A query like
        // "axiomatic vs physical" that filters all triples on one side yields zero. When
        // that happens, a two-sided honest answer without qualifiers beats empty Shared.
        ComparisonResult? qualified = CompareSubjectsInner(ctx, lang, subjects, qualifierTokens, intent);
        // Without qualifiers there is nothing to relax, so the first result stands even when it is
        // empty or one-sided.
        if (qualifierTokens.Count == 0) return qualified;
        if (IsTwoSidedRenderable(qualified)) return qualified;
        // This is a single retry with the qualifiers dropped. Its result is returned whatever it
        // contains, and it records an empty qualifier list.
        return CompareSubjectsInner(ctx, lang, subjects, Array.Empty<string>(), intent);
    }

    /// <summary>True when the compare has a real two-sided answer — either shared/paired
    /// disagreement or uniques on both sides. One-sided or empty results are not.</summary>
    private static bool IsTwoSidedRenderable(ComparisonResult? r)
    {
        if (r is null) return false;
        if (r.PairedDiffs.Count > 0) return true;
        // Shared IS-A or AT_LOC ground counts as two-sided. Shared Attr or Did facts alone do not.
        if (r.Shared.Any(c => c.Relation is TripleRelation.IsA or TripleRelation.AtLoc)) return true;
        // Both sides need at least one unique; uniques on only one side are not enough.
        return r.UniqueA.Count > 0 && r.UniqueB.Count > 0;
    }

    private static ComparisonResult? CompareSubjectsInner(SubjectGathering.Context ctx, ILanguage lang, IReadOnlyList<string> subjects, IReadOnlyList<string> qualifierTokens, ComparisonIntent intent)
    {
        VocabularyDatabase vocab = ctx.Vocab;

        // The gather and the diff are pair-keyed: this takes the first two subjects.
        if (subjects.Count < 2) return null;

        SubjectFacts factsA = SubjectGathering.Gather(ctx, subjects[0], qualifierTokens);
        SubjectFacts factsB = SubjectGathering.Gather(ctx, subjects[1], qualifierTokens);
        HashSet<string> genericHasHeads = CorpusAnalytics.GenericHasHeads(ctx.Store);
        HashSet<string> nominalHeads = CorpusAnalytics.NominalHeadTokens(ctx.Store);
        HashSet<string> relationalHeads = CorpusAnalytics.RelationalHeadTokens(ctx.Store);
        HashSet<string> modifierPns = CorpusAnalytics.ModifierProperNouns(ctx.Store, vocab);

        // A record must have object quality of at least 0 and a nominal head, and must not be an
        // unfinished relational carrier. The same three filters apply to both sides.
        List<GrammarTriples.Record> aTriples = factsA.Records
            .Where(r => ClaimQuality.RecordObjQuality(r, vocab, lang, genericHasHeads) >= 0 && ObjHeadIsNominal(r, nominalHeads, vocab) && !IsUnfinishedRelational(r, relationalHeads))
            .ToList();
        List<GrammarTriples.Record> bTriples = factsB.Records
            .Where(r => ClaimQuality.RecordObjQuality(r, vocab, lang, genericHasHeads) >= 0 && ObjHeadIsNominal(r, nominalHeads, vocab) && !IsUnfinishedRelational(r, relationalHeads))
            .ToList();

        // Bucket facts by their verb relation: each side's ⟨relation, verb⟩ → objects. The
        // relation tag keeps a triple's stance on the record — `a (is) b` is not the same
        // relation as `a (has) b`, even when objects and verb strings coincide.
        Dictionary<(TripleRelation Rel, string Verb), List<GrammarTriples.Record>> aBySignature = new();
        foreach (GrammarTriples.Record r in aTriples)
        {
            (TripleRelation, string) key = (r.Relation, r.Verb.ToLowerInvariant());
            if (!aBySignature.TryGetValue(key, out List<GrammarTriples.Record>? list))
            {
                list = new();
                aBySignature[key] = list;
            }

            list.Add(r);
        }

        Dictionary<(TripleRelation Rel, string Verb), List<GrammarTriples.Record>> bBySignature = new();
        foreach (GrammarTriples.Record r in bTriples)
        {
            (TripleRelation, string) key = (r.Relation, r.Verb.ToLowerInvariant());
            if (!bBySignature.TryGetValue(key, out List<GrammarTriples.Record>? list))
            {
                list = new();
                bBySignature[key] = list;
            }

            list.Add(r);
        }

        var shared = new List<SharedClaim>();
        var paired = new List<PairedDiffClaim>();
        var uniqueA = new List<UniqueClaim>();
        var uniqueB = new List<UniqueClaim>();

        {
            // Profile threshold floor: Contrast surfaces near-miss verb pairs so an answer can
            // name the thing each subject does instead of echoing the shared superclass.
            double simThreshold = intent switch
            {
                ComparisonIntent.Compare => ContrastSimCeiling,
                ComparisonIntent.Contrast => 0.05,
                _ => 0.1,
            };
            IReadOnlyDictionary<string, HashSet<string>> verbProfiles = VerbProfiles.Build(ctx.Store);

            foreach (KeyValuePair<(TripleRelation, string), List<GrammarTriples.Record>> gop in aBySignature)
            {
                (TripleRelation, string) sig = gop.Key;
                List<GrammarTriples.Record> aGroup = gop.Value;

                if (!bBySignature.TryGetValue(sig, out List<GrammarTriples.Record>? bGroup))
                {
                    // Duplicate object heads within one signature yield a single unique claim, the
                    // first in record order.
                    var seenA = new HashSet<string>();
                    foreach (GrammarTriples.Record r in aGroup)
                    {
                        string headKey = ObjHeadKey(r);
                        if (seenA.Add(headKey))
                            uniqueA.Add(new UniqueClaim(r.Relation, r.Verb, r.Obj?.Surface, r));
                    }

                    continue;
                }

                var bByObjHead = new Dictionary<string, GrammarTriples.Record>();
                foreach (GrammarTriples.Record r in bGroup)
                    bByObjHead.TryAdd(ObjHeadKey(r), r);

                var aByObjHead = new Dictionary<string, GrammarTriples.Record>();
                foreach (GrammarTriples.Record r in aGroup)
                    aByObjHead.TryAdd(ObjHeadKey(r), r);

                var aToBPairs = new List<(string, string)>();

                // Quality-ranked iteration — weak-field overlaps cannot claim the SHARED
                // bucket for objects the sharper side contrasts as DIFFERENCES.
                List<KeyValuePair<string, GrammarTriples.Record>> aOrdered = aByObjHead
                    .OrderBy(kv => -ScoreOverlapObj(kv.Value))
                    .ToList();
                foreach ((string objHeadKey, GrammarTriples.Record aRec) in aOrdered)
                {
                    if (bByObjHead.TryGetValue(objHeadKey, out GrammarTriples.Record? matchedBRec))
                    {
                        // Same object head but different object surfaces: for Attr|Did that is a
                        // paired difference, not common ground. IS-A and AT_LOC overlaps stay shared.
                        string objA = aRec.Obj?.Surface.Trim() ?? string.Empty;
                        string objB = matchedBRec.Obj?.Surface.Trim() ?? string.Empty;
                        bool objDiffers = objA.Length > 0 && objB.Length > 0 &&
                            !objA.Equals(objB, StringComparison.OrdinalIgnoreCase);
                        // IS-A and AT_LOC matches on the same head are always shared even when the
                        // surfaces differ. An empty surface on either side never counts as a
                        // difference.
                        if (objDiffers && aRec.Relation is TripleRelation.Attr or TripleRelation.Did)
                        {
                            // The B record is looked up by the same head key, so this pair
                            // contrasts the two differing surfaces of one object head.
                            aToBPairs.Add((objHeadKey, objHeadKey));
                        }
                        else
                        {
                            shared.Add(new SharedClaim(aRec.Relation, aRec.Verb, aRec.Obj?.Surface, aRec, matchedBRec));
                        }
                    }
                    else
                    {
                        string? closestObjKey = null;
                        double closestSim = -1.0;

                        foreach (string bObjKey in bByObjHead.Keys)
                        {
                            // Only B heads that A lacks are candidates, so one object head is
                            // never both a shared fact and a paired difference.
                            if (bObjKey == objHeadKey) continue;
                            if (aByObjHead.ContainsKey(bObjKey)) continue;

                            double sim = VerbProfiles.Similarity(objHeadKey, bObjKey, verbProfiles);
                            bool identityRel = sig.Item1 is TripleRelation.IsA or TripleRelation.Did;
                            bool sparse = VerbProfiles.IsSparsePair(objHeadKey, bObjKey, verbProfiles);

                            // IS-A and DID pairs skip the similarity gate entirely. For Contrast,
                            // a candidate must reach the threshold and also stay below
                            // ContrastSimCeiling unless the pair is sparse. For example, with
                            // Contrast at 0.05, a sim of 0.12 passes, while a sim of 0.25 passes
                            // only when the pair is sparse.
                            bool passes = identityRel || (intent == ComparisonIntent.Contrast
                                ? sim >= simThreshold && (sparse || sim < ContrastSimCeiling)
                                : sim >= simThreshold);
                            if (!passes)
                                continue;

                            // An identity relation with zero similarity still passes the gate, so
                            // it is scored as 0.5 rather than 0. Otherwise it would always be the
                            // Contrast pick (lowest wins) and never the Compare pick (highest
                            // wins).
                            double qualitySim = identityRel && sim == 0.0 ? 0.5 : sim;
                            // Contrast keeps the least similar candidate that passed the gate, and
                            // other intents keep the most similar. The first candidate that passes
                            // is always taken, so a passing candidate is never lost to the -1.0
                            // seed.
                            if (intent == ComparisonIntent.Contrast
                                ? closestObjKey is null || qualitySim < closestSim
                                : closestObjKey is null || qualitySim > closestSim)
                            {
                                closestObjKey = bObjKey;
                                closestSim = qualitySim;
                            }
                        }

                        if (closestObjKey != null)
                        {
                            aToBPairs.Add((objHeadKey, closestObjKey));
                        }
                    }
                }

                // This caps paired differences at two per ⟨relation, verb⟩ signature. Because
                // aOrdered was quality-sorted, these two are the best-scoring A objects.
                foreach ((string aKey, string bKey) in aToBPairs.Take(2))
                {
                    GrammarTriples.Record aRec = aByObjHead[aKey];
                    GrammarTriples.Record bRec = bByObjHead[bKey];
                    paired.Add(new PairedDiffClaim(aRec.Relation, aRec.Verb, aRec.Obj?.Surface ?? string.Empty, bRec.Obj?.Surface ?? string.Empty, aRec, bRec));
                }
            }

            foreach (KeyValuePair<(TripleRelation, string), List<GrammarTriples.Record>> gop in bBySignature)
            {
                (TripleRelation, string) sig = gop.Key;
                List<GrammarTriples.Record> bGroup = gop.Value;

                // A-side signatures were already handled by the first sweep. Here only B
                // signatures that A lacks become uniques.
                if (!aBySignature.ContainsKey(sig))
                {
                    var seenB = new HashSet<string>();
                    foreach (GrammarTriples.Record r in bGroup)
                    {
                        string headKey = ObjHeadKey(r);
                        if (seenB.Add(headKey))
                            uniqueB.Add(new UniqueClaim(r.Relation, r.Verb, r.Obj?.Surface, r));
                    }
                }
            }

            // Same-relation rescue on a shared verb: runs after the sweep, at most one promotion
            // per relation, ranked by triple quality not list order.
            PromoteUniquePairByRelation(ctx, lang, genericHasHeads, TripleRelation.IsA, intent, verbProfiles, simThreshold, uniqueA, uniqueB, paired);
            PromoteUniquePairByRelation(ctx, lang, genericHasHeads, TripleRelation.Did, intent, verbProfiles, simThreshold, uniqueA, uniqueB, paired);
            PromoteUniquePairByRelation(ctx, lang, genericHasHeads, TripleRelation.Attr, intent, verbProfiles, simThreshold, uniqueA, uniqueB, paired);

            // A unique claim must be corroborated by its own subject's verb/head support —
            // filter before the per-bucket quality ranking.
            Dictionary<(string, string), HashSet<(uint, uint)>> supportA = ClaimQuality.BuildVerbHeadSupport(factsA.Records);
            Dictionary<(string, string), HashSet<(uint, uint)>> supportB = ClaimQuality.BuildVerbHeadSupport(factsB.Records);
            uniqueA = uniqueA.Where(c => ClaimQuality.UniqueIsCorroborated(c, supportA)).ToList();
            uniqueB = uniqueB.Where(c => ClaimQuality.UniqueIsCorroborated(c, supportB)).ToList();

            // Filtering and ranking happen before the intent fan-out. This means that when Compare
            // keeps one unique per side, it keeps the best one.
            RankAndFilterBuckets(ctx, lang, genericHasHeads, modifierPns, shared, paired, uniqueA, uniqueB);
        }
        // Intent fan-out: Compare leads with paired differences and drops the uniques when
        // there are any; otherwise it keeps the best unique per side. Contrast suppresses
        // shared ground. Other intents keep every bucket.
        switch (intent)
        {
            case ComparisonIntent.Compare:
                // Any paired difference empties both unique buckets, even when every pair came
                // from a promotion.
                if (paired.Count > 0)
                {
                    uniqueA.Clear();
                    uniqueB.Clear();
                }
                else
                {
                    if (uniqueA.Count > 1)
                        uniqueA.RemoveRange(1, uniqueA.Count - 1);
                    if (uniqueB.Count > 1)
                        uniqueB.RemoveRange(1, uniqueB.Count - 1);
                }
                break;
            case ComparisonIntent.Contrast:
                // Contrast clears shared claims after ranking. IsTwoSidedRenderable still sees
                // PairedDiffs and uniques.
                shared.Clear();
                break;
        }
        return new ComparisonResult(
            factsA,
            factsB,
            qualifierTokens.ToList(),
            intent,
            shared,
            paired,
            uniqueA,
            uniqueB);

        int ScoreOverlapObj(GrammarTriples.Record r)
        {
            int quality = ClaimQuality.RecordObjQuality(r, vocab, lang, genericHasHeads);
            // A capitalised AT_LOC object scores 100 above its base quality, which outranks
            // ordinary quality differences.
            int properPlaceBoost = r.Relation == TripleRelation.AtLoc && r.Obj is not null && r.Obj.Surface.Length > 0 && char.IsUpper(r.Obj.Surface[0]) ? 100 : 0;
            return quality + properPlaceBoost;
        }
    }

    /// <summary>
    /// Promotes the best <paramref name="targetRel"/> unique from each subject into a paired diff
    /// when verbs agree and profiles clear the intent bar. Runs after the ⟨Rel, verb⟩ bucket
    /// sweep so the pick is by triple quality, not list order; at most one promotion fires
    /// per relation.
    /// </summary>
    private static void PromoteUniquePairByRelation(
        SubjectGathering.Context ctx,
        ILanguage lang,
        HashSet<string> genericHasHeads,
        TripleRelation targetRel,
        ComparisonIntent intent,
        IReadOnlyDictionary<string, HashSet<string>> verbProfiles,
        double simThreshold,
        List<UniqueClaim> uniqueA,
        List<UniqueClaim> uniqueB,
        List<PairedDiffClaim> paired)
    {
        int? ia = BestQualityIndexByRelation(ctx, lang, genericHasHeads, targetRel, uniqueA);
        int? ib = BestQualityIndexByRelation(ctx, lang, genericHasHeads, targetRel, uniqueB);
        // Both sides need a unique of the target relation, or nothing is promoted.
        if (ia is not { } i || ib is not { } j)
            return;

        // The verbs must match ignoring case. A mismatch aborts the promotion rather than trying
        // the next-best unique.
        if (!string.Equals(uniqueA[i].Verb, uniqueB[j].Verb, StringComparison.OrdinalIgnoreCase))
            return;

        string objA = ObjHeadKey(uniqueA[i].Record);
        string objB = ObjHeadKey(uniqueB[j].Record);
        double sim = VerbProfiles.Similarity(objA, objB, verbProfiles);
        bool identityRel = targetRel is TripleRelation.IsA or TripleRelation.Did;
        bool sparse = VerbProfiles.IsSparsePair(objA, objB, verbProfiles);

        // This is the same gate as the bucket sweep. IS-A and DID always pass it.
        if (!identityRel &&
            !(intent == ComparisonIntent.Contrast
                ? sim >= simThreshold && (sparse || sim < ContrastSimCeiling)
                : sim >= simThreshold))
            return;

        UniqueClaim ca = uniqueA[i];
        UniqueClaim cb = uniqueB[j];
        // A unique with no object cannot form a paired difference. Such a pair is left in place as
        // uniques.
        if (ca.ObjectSurface is null || cb.ObjectSurface is null)
            return;

        if (i > j)
        {
            uniqueA.RemoveAt(i);
            uniqueB.RemoveAt(j);
        }
        else
        {
            uniqueA.RemoveAt(i);
            uniqueB.RemoveAt(j);
        }

        // The new pair is added after RankAndFilterBuckets has not yet run, so it is
        // quality-filtered and ranked with the rest.
        paired.Add(new PairedDiffClaim(
            targetRel,
            ca.Verb,
            ca.ObjectSurface,
            cb.ObjectSurface,
            ca.Record,
            cb.Record));
    }

    private static int? BestQualityIndexByRelation(
        SubjectGathering.Context ctx,
        ILanguage lang,
        HashSet<string> genericHasHeads,
        TripleRelation targetRel,
        IReadOnlyList<UniqueClaim> bucket)
    {
        int? best = null;
        int bestQ = int.MinValue;
        for (int k = 0; k < bucket.Count; k++)
        {
            if (bucket[k].Relation != targetRel) continue;

            int q = ClaimQuality.UniqueQuality(bucket[k], ctx.Vocab, lang, genericHasHeads);
            // The strict greater-than means ties go to the earliest index. An empty bucket or one
            // without the relation returns null.
            if (best is null || q > bestQ)
            {
                best = k;
                bestQ = q;
            }
        }

        return best;
    }

    /// <summary>
    /// Drops negative-quality (and, for uniques, incomplete) claims and sorts each bucket by
    /// quality, best first.
    /// </summary>
    private static void RankAndFilterBuckets(
        SubjectGathering.Context ctx,
        ILanguage lang,
        HashSet<string> genericHasHeads,
        HashSet<string> modifierPns,
        List<SharedClaim> shared,
        List<PairedDiffClaim> paired,
        List<UniqueClaim> uniqueA,
        List<UniqueClaim> uniqueB)
    {
        // Claims are removed below quality 0. A quality of exactly 0 is kept.
        shared.RemoveAll(c => ClaimQuality.SharedQuality(c, ctx.Vocab, lang, genericHasHeads) < 0);
        paired.RemoveAll(c => ClaimQuality.PairedQuality(c, ctx.Vocab, lang, genericHasHeads) < 0);
        // Uniques must also be complete. Shared and paired claims are not checked for
        // completeness.
        uniqueA.RemoveAll(c => ClaimQuality.UniqueQuality(c, ctx.Vocab, lang, genericHasHeads) < 0 || !ClaimQuality.UniqueIsComplete(c, ctx.Vocab, modifierPns));
        uniqueB.RemoveAll(c => ClaimQuality.UniqueQuality(c, ctx.Vocab, lang, genericHasHeads) < 0 || !ClaimQuality.UniqueIsComplete(c, ctx.Vocab, modifierPns));

        // The comparer is reversed (y against x), so each bucket sorts best first.
        shared.Sort((x, y) => ClaimQuality.SharedQuality(y, ctx.Vocab, lang, genericHasHeads).CompareTo(ClaimQuality.SharedQuality(x, ctx.Vocab, lang, genericHasHeads)));
        paired.Sort((x, y) => ClaimQuality.PairedQuality(y, ctx.Vocab, lang, genericHasHeads).CompareTo(ClaimQuality.PairedQuality(x, ctx.Vocab, lang, genericHasHeads)));
        uniqueA.Sort((x, y) => ClaimQuality.UniqueQuality(y, ctx.Vocab, lang, genericHasHeads).CompareTo(ClaimQuality.UniqueQuality(x, ctx.Vocab, lang, genericHasHeads)));
        uniqueB.Sort((x, y) => ClaimQuality.UniqueQuality(y, ctx.Vocab, lang, genericHasHeads).CompareTo(ClaimQuality.UniqueQuality(x, ctx.Vocab, lang, genericHasHeads)));
    }

    /// <summary>
    /// Whether a triple's OBJECT corresponds to a noun concept. A triple with no object, an
    /// IS-A / DID / AT_LOC relation, or an empty head passes. Otherwise the head (last) token
    /// must be taught nominally in the corpus, or be a vocabulary token of class Noun or Adj;
    /// any other head, unknown ones included, is a truncated definition and fails.
    /// </summary>
    /// <param name="nominalHeads">Nouns taught nominally in the corpus.</param>
    /// <param name="vocab">Vocabulary used for the class fallback.</param>
    private static bool ObjHeadIsNominal(GrammarTriples.Record r, HashSet<string> nominalHeads, VocabularyDatabase vocab)
    {
        if (r.Obj is null) return true;
        // Identity, action and locative relations are structurally sound whatever their head.
        if (r.Relation is TripleRelation.IsA or TripleRelation.Did or TripleRelation.AtLoc) return true;
        string head = ObjHeadKey(r);
        // An object made only of punctuation has no head and is allowed through.
        if (head.Length == 0) return true;
        if (nominalHeads.Contains(head)) return true;
        // A head is accepted by corpus nominal use first. Vocabulary class is the fallback, and an
        // unknown token fails.
        if (vocab.TryGetId(head, out uint id))
        {
            OpClass c = vocab.Class(id);
            if (c is OpClass.CommonNoun or OpClass.Adjective) return true;
        }

        return false;
    }

    /// <summary>
    /// Detects a triple's OBJECT as an unfinished relational carrier: its head is a noun the
    /// corpus uses relationally, but neither the object surface nor any modifier carries an
    /// `of` complement. Such a triple cannot be safely spoken on the comparison path —
    /// "cat has the same amount." names no identity head.
    /// </summary>
    private static bool IsUnfinishedRelational(GrammarTriples.Record r, HashSet<string> relationalHeads)
    {
        if (r.Obj is null) return false;
        string headKey = ObjHeadKey(r);
        if (headKey.Length == 0) return false;
        // Only heads the corpus uses relationally are candidates. Every other object is finished.
        if (!relationalHeads.Contains(headKey)) return false;

        string objSurface = r.Obj.Surface.ToLowerInvariant();
        // The spaces around " of " mean a surface that starts or ends with "of" does not count as
        // a complement.
        if (objSurface.Contains(" of ")) return false;

        // Modifiers are '|'-separated. A modifier counts as an `of` complement only when it starts
        // with "of " after trimming and lowercasing.
        string[] parts = r.ModifiersJoined.Split('|', StringSplitOptions.None);
        foreach (string mod in parts)
        {
            if (mod.Trim().ToLowerInvariant().StartsWith("of ", StringComparison.Ordinal))
                return false;
        }

        return true;
    }
}

internal static class ComparatorHelpers
{
    private const int QualifierMinShared = 5;

    /// <summary>The object's content head — the last alphanumeric run of its surface,
    /// lowercased: `"the character"` → `"character"`, `"∙ mid"` → `"mid"`.</summary>
    public static string ObjHeadKey(GrammarTriples.Record r)
    {
        if (r.Obj is null) return string.Empty;
        string surface = r.Obj.Surface;
        string? last = null;
        int start = -1;
        // The loop runs one past the end so a run that reaches the end of the surface is closed.
        // "big cat!" → "cat", and "cat" → "cat".
        for (int i = 0; i <= surface.Length; i++)
        {
            if (i < surface.Length && char.IsLetterOrDigit(surface[i]))
            {
                if (start < 0) start = i;
            }
            else if (start >= 0)
            {
                last = surface[start..i];
                start = -1;
            }
        }
        return last is null ? string.Empty : last.ToLowerInvariant();
    }

    /// <summary>True when a record carries a real predicate. A verbless record counts only
    /// as an IS-A, DID or AT_LOC fact; AT_LOC always counts; otherwise the verb counts when
    /// it is unknown to the vocabulary or classed Unknown, Verb or Aux. Open-class verbs
    /// (nouns, adjectives) are orphaned fragments and do not count.</summary>
    public static bool RecordHasRealVerb(GrammarTriples.Record r, VocabularyDatabase vocab)
    {
        // A verbless record is real only for IS-A, DID or AT_LOC. This check precedes the
        // vocabulary lookup because an empty verb has no id.
        if (string.IsNullOrEmpty(r.Verb)) return r.Relation is TripleRelation.IsA or TripleRelation.Did or TripleRelation.AtLoc;
        if (r.Relation == TripleRelation.AtLoc) return true;
        // A verb missing from the vocabulary is given the benefit of the doubt.
        if (!vocab.TryGetId(r.Verb.ToLowerInvariant(), out uint id)) return true;
        OpClass c = vocab.Class(id);
        return c is OpClass.Unknown or OpClass.Verb or OpClass.Aux;
    }

    /// <summary>True when the triple's VERB, OBJECT or MODIFIERS contain tokens from the query.</summary>
    public static bool TripleMatchesQualifier(GrammarTriples.Record r, IReadOnlyList<string> qualifierTokens)
    {
        // With no qualifier tokens, every triple matches.
        if (qualifierTokens.Count == 0) return true;

        string verbLower = r.Verb.ToLowerInvariant();
        if (WordMatchesAny(verbLower, qualifierTokens)) return true;

        if (r.Obj is not null)
        {
            foreach (string objWord in SplitAlnum(r.Obj.Surface.ToLowerInvariant()))
            {
                if (WordMatchesAny(objWord, qualifierTokens)) return true;
            }
        }

        foreach (string modWord in SplitAlnum(r.ModifiersJoined.ToLowerInvariant()))
        {
            if (WordMatchesAny(modWord, qualifierTokens)) return true;
        }

        return false;
    }

    public static bool WordMatchesAny(string word, IReadOnlyList<string> qualifierTokens)
    {
        // Words and query tokens must both have at least 5 characters and share a 5-character
        // prefix. "physical" matches "physics" (prefix "physic"), while "cat" never matches.
        if (word.Length < QualifierMinShared) return false;
        foreach (string qt in qualifierTokens)
        {
            if (qt.Length < QualifierMinShared) continue;
            int i = 0;
            // The loop stops at the first mismatch or at the shorter length. i is the common
            // prefix length, so "axiom" and "axiomatic" give 5.
            for (int n = Math.Min(word.Length, qt.Length); i < n && word[i] == qt[i]; i++) { }
            if (i >= QualifierMinShared) return true;
        }

        return false;
    }

    public static IEnumerable<string> SplitAlnum(string text)
    {
        int start = -1;
        // The bound is inclusive, as in ObjHeadKey, so the final run is yielded. Empty text yields
        // nothing.
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && char.IsLetterOrDigit(text[i]))
            {
                if (start < 0) start = i;
            }
            else if (start >= 0)
            {
                yield return text[start..i];
                start = -1;
            }
        }
    }
}
