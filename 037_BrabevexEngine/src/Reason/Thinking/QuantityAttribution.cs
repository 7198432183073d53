/*
 * Maps a quantity's unit-or-role string, or an entity name, to LexFeature flags and a kind bucket
 * looked up through VocabFeatureMath. Those flags then decide which quantities may be added
 * together. Attribute handles fixed keys first, then the head word's features, merging in the
 * denominator's features for "per", "a" or "an" phrases. HomogeneousAddends uses CompatibleAddends
 * to grow groups and keeps the largest one.
 */
using System;
using System.Collections.Generic;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Attributes <see cref="SituationQuantity.Features"/> from parallel units and
/// entity nouns (world-model.md §4.7.10): literal heads, measure lexical units,
/// role carriers and rate extension.
/// </summary>
/// <seealso cref="PremiseGate"/>
public static class QuantityAttribution
{
    public static (LexFeature Features, string? KindBucket) Attribute(string? unitOrRole, string? surface = null, Vocab.Vocab? vocab = null)
    {
        // Without a unit only the surface word can contribute, and then only the MeasureScale bit;
        // no kind bucket is looked up.
        if (string.IsNullOrWhiteSpace(unitOrRole))
        {
            if (!string.IsNullOrWhiteSpace(surface) && (VocabFeatureMath.FeaturesOf(vocab, surface.Trim().ToLowerInvariant()) & LexFeature.MeasureScale) != 0)
                return (LexFeature.MeasureScale, null);
            return (LexFeature.None, null);
        }
        string key = unitOrRole.Trim().ToLowerInvariant();
        // Fixed keys return before any vocab lookup, so their kind bucket is always null.
        if (key == "fraction" || key == "ratio-part")
            return (LexFeature.PartitiveNoun, null);
        if (key == "clock")
            return (LexFeature.TemporalNoun | LexFeature.TemporalHead, null);
        if (key == "times" || key == "as")
            return (LexFeature.MeasureScale, null);
        if (key.StartsWith("times ", StringComparison.Ordinal))
            return (LexFeature.MeasureScale, null);
        // The key is non-blank here, so tokens has at least one entry; only trailing '.', ',' and
        // ';' are removed from the head, and the bucket comes from the head alone.
        string[] tokens = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string head = tokens[0];
        head = head.TrimEnd('.', ',', ';');
        LexFeature features = VocabFeatureMath.FeaturesOf(vocab, head);
        string? kindBucket = VocabFeatureMath.KindBucket(vocab, head);
        bool rate = false;
        for (int i = 1; i < tokens.Length; i++)
        {
            string tok = tokens[i];
            // Only the first connector followed by a word is examined. In "minutes per hour" both
            // words are temporal, so the features merge without MeasureRate; "miles per hour" sets
            // rate. A trailing connector with nothing after it ends the scan and sets nothing.
            if (tok == "per" || tok == "a" || tok == "an")
            {
                if (i + 1 >= tokens.Length) break;
                LexFeature denom = VocabFeatureMath.FeaturesOf(vocab, tokens[i + 1]);
                bool headTemporal = (features & (LexFeature.TemporalNoun | LexFeature.TemporalHead)) != 0;
                bool denomTemporal = (denom & (LexFeature.TemporalNoun | LexFeature.TemporalHead)) != 0;
                if (headTemporal && denomTemporal)
                {
                    features |= denom;
                    break;
                }
                rate = true;
                features |= denom;
                break;
            }
        }
        if (rate) features |= LexFeature.MeasureRate;
        // The money bit is added on top of the head's vocab features, not in place of them.
        if (head == "$" || head == "usd") features |= LexFeature.MeasureMoney;
        return (features, kindBucket);
    }

    /// <summary>Named entity for a planner subject/object or referent.</summary>
    public static (LexFeature Features, string? KindBucket) AttributeEntity(string? name, Vocab.Vocab? vocab = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return (LexFeature.None, null);
        string key = name.Trim().ToLowerInvariant();
        LexFeature features = VocabFeatureMath.FeaturesOf(vocab, key);
        string? bucket = VocabFeatureMath.KindBucket(vocab, key);
        return (features, bucket);
    }

    /// <summary>
    /// Shell quantities are never compatible. Matching temporal, money, length, rate, weight or
    /// volume pairs pass in that order. A count-thing pair returns from its own branch, needing a
    /// shared bound entity, the same unit, head overlap or the same non-null bucket. Otherwise only
    /// two feature-less quantities pass.
    /// </summary>
    public static bool CompatibleAddends(SituationQuantity a, SituationQuantity b)
    {
        if (a.IsShell || b.IsShell) return false;
        if (a.IsTemporal && b.IsTemporal) return true;
        if (a.IsMoney && b.IsMoney) return true;
        if (a.IsLength && b.IsLength) return true;
        if (a.IsRate && b.IsRate) return true;
        if (a.IsWeight && b.IsWeight) return true;
        if (a.IsVolume && b.IsVolume) return true;
        if (a.IsCountThing && b.IsCountThing)
        {
            if (!string.IsNullOrEmpty(a.BoundEntity) && string.Equals(a.BoundEntity, b.BoundEntity, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(a.UnitOrRole) && string.Equals(a.UnitOrRole, b.UnitOrRole, StringComparison.OrdinalIgnoreCase))
                return true;
            // Only the first word of each unit is compared, and no vocab is passed to the overlap
            // check.
            if (VocabFeatureMath.FeatureOverlap(null, Head(a.UnitOrRole), Head(b.UnitOrRole)) > 0)
                return true;
            return a.KindBucket is not null && string.Equals(a.KindBucket, b.KindBucket, StringComparison.Ordinal);
        }
        if (a.Features == LexFeature.None && b.Features == LexFeature.None) return true;
        return false;
    }

    /// <summary>Largest mutually compatible addend set; drops ill-typed stragglers.</summary>
    public static IReadOnlyList<SituationQuantity> HomogeneousAddends(IReadOnlyList<SituationQuantity> qs)
    {
        // Each non-shell quantity seeds a group, and others join in index order if compatible with
        // every member already present; this is greedy, so the result depends on order. Only a
        // strictly larger group replaces best, so ties keep the earlier seed. Money a, money b and
        // length c give {a, b}. Fewer than two yields empty.
        if (qs.Count == 0) return Array.Empty<SituationQuantity>();
        List<SituationQuantity> best = new();
        for (int i = 0; i < qs.Count; i++)
        {
            if (qs[i].IsShell) continue;
            List<SituationQuantity> group = new() { qs[i] };
            for (int j = 0; j < qs.Count; j++)
            {
                if (j == i || qs[j].IsShell) continue;
                if (group.TrueForAll(g => CompatibleAddends(g, qs[j])))
                    group.Add(qs[j]);
            }
            if (group.Count > best.Count) best = group;
        }
        return best.Count >= 2 ? best : Array.Empty<SituationQuantity>();
    }

    private static string Head(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return string.Empty;
        return unit.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
    }
}
