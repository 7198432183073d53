using System.Collections.Immutable;

namespace Brabevex.Engine.Persist;

using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Vocab;

/// <summary>**CR-27cd** — brains are <b>portable, independently-trained, composable
/// artifacts</b>. A brain trained on one machine can be absorbed INTO another brain
/// with NO retrain.
/// <list type="bullet">
///   <item><b>Deterministic merge.</b> <see cref="MergeInto"/> re-interns the
///   brain's surfaces into the TARGET's own vocab (ids may differ — the LEXICAL SURFACE
///   is the stable identity), copies the per-token attributes, remaps ids, unions
///   oracle counts additively, and unions novel compounds and seen sources.</item>
/// </list></summary>
public static class BrainPortability
{
    /// <summary>Merge a standalone brain <paramref name="brain"/> INTO the target's Tier2
    /// state returning a report.</summary>
    public static BrainMergeReport MergeInto(ITier2Store target, Snapshot brain)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(brain);

        // 1. Vocab — re-intern by surface into the target.
        var bv = brain.Vocab;
        var idMap = new Dictionary<uint, uint>(bv.Count);
        var newSurfaces = 0;
        for (uint bid = 0; bid < bv.Count; bid++)
        {
            var surface = bv.Surface(bid);
            var before = target.Vocab.Count;
            var mapped = target.Vocab.InternWithDisplay(surface, bv.Display(bid));
            // A surface counts as new only when interning grew the target vocab; an existing
            // surface maps to the target's id and counts nothing.
            if (target.Vocab.Count > before) newSurfaces++;
            // These setters overwrite the target's existing values for a surface that was already
            // present, so the brain's class, gender, lemma and case counts win.
            target.Vocab.SetClass(mapped, bv.Class(bid));
            target.Vocab.SetGender(mapped, bv.GenderOf(bid));
            target.Vocab.SetVerbForm(mapped, bv.IsVerbForm(bid));
            target.Vocab.SetLemma(mapped, bv.Lemma(bid));
            target.Vocab.SetRawCaseCounts(mapped, bv.TitleCount(bid), bv.LowerCount(bid));
            // Features are OR-ed rather than set, so flags the target already holds survive; an
            // all-default value is skipped.
            if (bv.Features(bid) != default) target.Vocab.OrFeatures(mapped, bv.Features(bid));
            var brainKindBucket = bv.KindBucket(bid);
            if (brainKindBucket is { Length: > 0 } && string.IsNullOrEmpty(target.Vocab.KindBucket(mapped)))
                // CR-30: carry the token's KindBucket across the portable-brain boundary
                // (fills only when the target hasn't pinned this token's bucket).
                target.Vocab.SetKindBucket(mapped, brainKindBucket);
            // Every brain id gets an entry here, which the oracle merge relies on to remap its
            // counts.
            idMap[bid] = mapped;
        }

        // 2. Compounds — additive union by Invariant(Lower) display; rebind the ids.
        foreach (var ce in brain.Compounds.All)
        {
            // The lowercased display is the dedup key, so compounds differing only in case merge
            // into one and the target's existing entry is kept unchanged.
            var key = ce.Display.ToLowerInvariant();
            if (target.Compounds.TryLookup(key) is not null) continue;
            // The compound gets an id in the target vocab even when no token surface matched it,
            // since it is not covered by the id map.
            var remappedId = target.Vocab.InternWithDisplay(key, ce.Display);
            target.Compounds.Add(new CompoundEntry(ce.Display, ce.Source, remappedId));
        }

        // 3. Oracle — counts are additive and commutative; remap ids.
        target.Ngrams.MergeFrom(brain.Ngrams, idMap);

        // 4. Seen sources — union unknown URLs.
        var seenNew = 0;
        // A source already recorded in the target is left as is and not counted.
        foreach (var (url, erb) in brain.Seen.All)
            if (target.SeenSources.RecordIfNew(url, erb)) seenNew++;

        // VocabSurfaces and OracleUnigrams report the brain's totals, not what was added; only
        // VocabNew and SeenNew count changes in the target.
        return new BrainMergeReport(bv.Count, newSurfaces, brain.Ngrams.Unigrams.Count, seenNew);
    }
}

/// <summary>**CR-27cd** — the outcome of a brain merge (returned by
/// <see cref="BrainPortability.MergeInto"/>).</summary>
public sealed record BrainMergeReport(int VocabSurfaces, int VocabNew, int OracleUnigrams, int SeenNew);
