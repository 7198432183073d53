/*
 * Converts between lowercase string tags and LexFeature values in both directions. Parse
 * normalizes one tag and returns one value, and it reports a kind bucket for five of the kind
 * tags. ToTags walks a flag set and yields tags in a fixed order. KindTag and KindBucket convert
 * between bucket names and those five kind bits. Some aliases parse to the same value, but ToTags
 * writes only one spelling per bit, so a parse-then-write round trip can change the spelling:
 * "measure:mass" comes back as "measure:weight".
 */
using System.Collections;

namespace Brabevex.Engine.Lexicon;

/// <summary>
/// String tag for one <see cref="LexFeature"/> bit - round-trips with the `.system`
/// file's <c>@feature</c> directive; parse returns <c>None</c> for an unknown tag.
/// The <c>kind:*</c> tags also report their kind bucket.
/// </summary>
public static class LexFeatureTag
{
    public static LexFeature Parse(string tag, out string? kindBucket)
    {
        // The out parameter is cleared before anything else, so every return path, including the
        // blank-input and default cases, leaves it null unless a bucketed kind tag matched.
        kindBucket = null;
        // Null, empty or whitespace-only tags return None without reaching the switch.
        if (string.IsNullOrWhiteSpace(tag)) return LexFeature.None;
        // Trimming and invariant lowercasing make matching case- and padding-insensitive, so "
        // Kind:Person " parses as KindPerson with bucket "person".
        switch (tag.Trim().ToLowerInvariant())
        {
            case "kind:person":
                kindBucket = "person";
                return LexFeature.KindPerson;

            case "kind:place":
                kindBucket = "place";
                return LexFeature.KindPlace;

            case "kind:thing":
                kindBucket = "thing";
                return LexFeature.KindThing;

            case "kind:idea":
                kindBucket = "idea";
                return LexFeature.KindIdea;

            case "kind:event":
                kindBucket = "event";
                return LexFeature.KindEvent;

            // kind:device sets no bucket and is absent from KindBucket and KindTag, so it never
            // counts as a kind bucket.
            case "kind:device":
                return LexFeature.KindDevice;

            case "discourse:filler":
                return LexFeature.DiscourseFiller;

            case "role:agent":
                return LexFeature.AgentRole;

            case "temporal:noun":
                return LexFeature.TemporalNoun;

            case "temporal:head":
                return LexFeature.TemporalHead;

            case "partitive":
                return LexFeature.PartitiveNoun;

            case "meronym":
                return LexFeature.MeronymHead;

            case "meta:taxonomic":
                return LexFeature.MetaTaxonomic;

            case "junk:kind":
                return LexFeature.JunkKindApposition;

            case "verb:causal":
                return LexFeature.CausalVerb;

            case "prep:static_loc":
                return LexFeature.StaticLocationPrep;

            case "verb:perception_control":
                return LexFeature.PerceptionControlVerb;

            case "measure:money":
                return LexFeature.MeasureMoney;

            // Both spellings yield MeasureWeight, and ToTags writes it back as "measure:weight".
            case "measure:weight":
            case "measure:mass":
                return LexFeature.MeasureWeight;

            // Both spellings yield MeasureVolume, and ToTags writes it back as "measure:volume".
            case "measure:capacity":
            case "measure:volume":
                return LexFeature.MeasureVolume;

            case "measure:length":
                return LexFeature.MeasureLength;

            case "measure:rate":
                return LexFeature.MeasureRate;

            // "scale:factor" is an alias, and ToTags writes MeasureScale back as "measure:scale".
            case "measure:scale":
            case "scale:factor":
                return LexFeature.MeasureScale;

            case "quantifier:aggregate":
                return LexFeature.AggregatorQuantifier;

            case "polarity:subtractive":
                return LexFeature.SubtractiveMarker;

            case "polarity:additive":
                return LexFeature.AdditiveMarker;

            // Despite the kind: prefix, kind:work and kind:phase leave kindBucket null and are not
            // bucket kinds.
            case "kind:work":
                return LexFeature.WorkKind;

            case "kind:phase":
                return LexFeature.SituationalPhase;

            case "noun:collection":
                return LexFeature.CollectionNoun;

            // An unknown tag returns None, the same result as blank input, so callers cannot tell
            // the two apart.
            default:
                return LexFeature.None;
        }
    }

    /// <summary>Canonical <c>kind:*</c> tag for a known kind bucket; null if not a known bucket.</summary>
    public static string? KindTag(string bucket)
        => bucket.ToLowerInvariant() switch
        {
            "person" => "kind:person",
            "place" => "kind:place",
            "thing" => "kind:thing",
            "idea" => "kind:idea",
            "event" => "kind:event",
            _ => null,
        };

    /// <summary>The kind bucket of the first set kind bit, or null if none is set.</summary>
    public static string? KindBucket(LexFeature f)
    {
        // The checks run in a fixed priority order, so with several kind bits set the earliest
        // wins: KindPerson plus KindEvent gives "person".
        if ((f & LexFeature.KindPerson) != 0) return "person";
        if ((f & LexFeature.KindPlace) != 0) return "place";
        if ((f & LexFeature.KindThing) != 0) return "thing";
        if ((f & LexFeature.KindIdea) != 0) return "idea";
        if ((f & LexFeature.KindEvent) != 0) return "event";
        return null;
    }

    /// <summary>
    /// Enumerate <c>f</c>'s set bits as canonical tags (used by the `.system` writer).
    /// <paramref name="kindBucket"/> is the entry's explicit asserted kind (or null): when it
    /// resolves to a known bucket, that bucket's tag is emitted once in place of the
    /// individual kind bits.
    /// </summary>
    public static IEnumerable<string> ToTags(LexFeature f, string? kindBucket)
    {
        // A non-empty bucket that KindTag recognizes replaces the individual kind bits entirely,
        // even if those bits disagree or are absent. With bucket "Place" and only KindPerson set,
        // the output is "kind:place" alone. An unknown bucket such as "animal" falls through to
        // the per-bit branch.
        if (kindBucket is { Length: > 0 } && KindTag(kindBucket) is { } named)
            yield return named;
        else
        {
            // Without a usable bucket, every set kind bit is emitted, so more than one kind tag
            // can appear.
            if ((f & LexFeature.KindPerson) != 0) yield return "kind:person";
            if ((f & LexFeature.KindPlace) != 0) yield return "kind:place";
            if ((f & LexFeature.KindThing) != 0) yield return "kind:thing";
            if ((f & LexFeature.KindIdea) != 0) yield return "kind:idea";
            if ((f & LexFeature.KindEvent) != 0) yield return "kind:event";
        }
        // From here on, tags are emitted whatever the bucket, in the order of these lines, which
        // differs from the case order in Parse. For example, length and rate come before weight.
        if ((f & LexFeature.KindDevice) != 0) yield return "kind:device";
        if ((f & LexFeature.DiscourseFiller) != 0) yield return "discourse:filler";
        if ((f & LexFeature.AgentRole) != 0) yield return "role:agent";
        if ((f & LexFeature.TemporalNoun) != 0) yield return "temporal:noun";
        if ((f & LexFeature.TemporalHead) != 0) yield return "temporal:head";
        if ((f & LexFeature.PartitiveNoun) != 0) yield return "partitive";
        if ((f & LexFeature.MeronymHead) != 0) yield return "meronym";
        if ((f & LexFeature.MetaTaxonomic) != 0) yield return "meta:taxonomic";
        if ((f & LexFeature.JunkKindApposition) != 0) yield return "junk:kind";
        if ((f & LexFeature.CausalVerb) != 0) yield return "verb:causal";
        if ((f & LexFeature.StaticLocationPrep) != 0) yield return "prep:static_loc";
        if ((f & LexFeature.PerceptionControlVerb) != 0) yield return "verb:perception_control";
        if ((f & LexFeature.MeasureMoney) != 0) yield return "measure:money";
        if ((f & LexFeature.MeasureLength) != 0) yield return "measure:length";
        if ((f & LexFeature.MeasureRate) != 0) yield return "measure:rate";
        if ((f & LexFeature.MeasureWeight) != 0) yield return "measure:weight";
        if ((f & LexFeature.MeasureVolume) != 0) yield return "measure:volume";
        if ((f & LexFeature.MeasureScale) != 0) yield return "measure:scale";
        if ((f & LexFeature.AggregatorQuantifier) != 0) yield return "quantifier:aggregate";
        if ((f & LexFeature.SubtractiveMarker) != 0) yield return "polarity:subtractive";
        if ((f & LexFeature.AdditiveMarker) != 0) yield return "polarity:additive";
        // kind:phase is emitted before kind:work, the reverse of their order in Parse.
        if ((f & LexFeature.SituationalPhase) != 0) yield return "kind:phase";
        if ((f & LexFeature.WorkKind) != 0) yield return "kind:work";
        if ((f & LexFeature.CollectionNoun) != 0) yield return "noun:collection";
    }
}
