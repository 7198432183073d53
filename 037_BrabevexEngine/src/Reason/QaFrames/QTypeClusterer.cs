using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>The classifier's output: the coarse q-type id, the parsed plan (if any) with its
/// description, the confidence and the bootstrap family the shared
/// <see cref="QTypeClassifier.Classify(QTypeFeatures)"/> reported.</summary>
public sealed record QTypeClassification(string QType, QueryPlan? Plan, string? PlanDescribe,
                                         double Confidence = 1.0, string? BootstrapFamily = null);

/// <summary>Derives the coarse <c>q/*</c> q-type ids from a clause's structural profile.
/// <see cref="ClusterId(Language.ILanguage, Func{string, bool}, string)"/> runs the shared
/// <see cref="QTypeClassifier.ExtractFeatures(Language.ILanguage, Func{string, bool}, string)"/>,
/// so the id is the parser's output and this file holds no topic vocabulary.
/// <see cref="Coarsen"/> collapses the profile: a name/describe/how-project primary with a
/// compare, how or plan cue becomes that cue's named family; a clause with no primary operator
/// becomes a define or why family (or nothing); every other primary maps onto its own family.
/// The projection is a total function of the features: same surface → same parse → same id.
/// </summary>
public static class QTypeClusterer
{
    /// <summary>The induced-id namespace.</summary>
    public const string IdPrefix = "q/";

    /// <summary>The id for a clause whose shape could not be classified; its
    /// <see cref="QTypeClassification"/> carries no plan.</summary>
    public const string UnknownId = "q/unknown";

    /// <summary>True iff <paramref name="id"/> is an INDUCED id (the <c>q/</c> namespace).</summary>
    public static bool IsInducedId(string? id)
        => !string.IsNullOrEmpty(id) && id.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>Derives the COARSE <c>q/*</c> id for a <see cref="QTypeFeatures"/> profile:
    /// coarsen, then render the signature. UNKNOWN shapes return <see cref="UnknownId"/>.</summary>
    public static string ClusterId(QTypeFeatures features)
    {
        var coarse = Coarsen(features);
        // A why-only coarse projection also counts as unknown, so the id never reads q/ followed
        // by the bare why signature.
        return IsUnknownShape(coarse) ? UnknownId : IdPrefix + coarse.Signature;
    }

    /// <summary>Extracts the features from the prompt with the shared
    /// <see cref="QTypeClassifier.ExtractFeatures(Language.ILanguage, Func{string, bool}, string)"/>
    /// and derives their coarse id.</summary>
    public static string ClusterId(Language.ILanguage language, Func<string, bool> isKnownWord, string userPrompt)
        => ClusterId(QTypeClassifier.ExtractFeatures(language, isKnownWord, userPrompt));

    /// <summary>The production entry: extracts the features together with the parsed
    /// <see cref="QueryPlan"/>, classifies them once and derives the coarse id. An unknown
    /// classification or id yields <see cref="UnknownId"/> with a <see langword="null"/> plan,
    /// so no cached answer is used for it.</summary>
    public static QTypeClassification ClassifyProduction(
        Language.ILanguage language, Func<string, bool> isKnownWord, string userPrompt)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(isKnownWord);
        ArgumentNullException.ThrowIfNull(userPrompt);
        // The plan comes from the same parse as the features, so the plan returned always belongs
        // to the shape the id was derived from.
        var (features, parsedPlan) = QTypeClassifier.ExtractFeaturesWithPlan(language, isKnownWord, userPrompt);
        // Both checks are kept: the classifier can report unknown for a shape that still coarsens
        // to a real id, and the reverse can also happen; either one suppresses the plan.
        var result = QTypeClassifier.Classify(features);
        // The id is derived from the raw features, not from the classifier's result, so two
        // phrasings that share a coarse shape get the same id even when their reported families
        // differ.
        var id = ClusterId(features);
        return result.IsUnknown || string.Equals(id, UnknownId, StringComparison.Ordinal)
            // No plan and no id beyond the unknown one for an unclassified clause.
            ? new QTypeClassification(UnknownId, Plan: null, PlanDescribe: null, result.Confidence, "unknown")
            : new QTypeClassification(id, Plan: parsedPlan, PlanDescribe: parsedPlan?.Describe(),
                result.Confidence, result.QTypeId);
    }

    /// <summary>UNKNOWN shape: no operator, no need-kind, and either no discourse flag or the
    /// why flag alone (a why-only coarse projection means the surface carried no recognizable
    /// dimension).</summary>
    private static bool IsUnknownShape(QTypeFeatures coarse)
        => coarse.OperatorMultiset.Count == 0
           && coarse.NeedKinds.Count == 0
           && (coarse.Discourse == DiscourseFlags.None
               || coarse.Discourse == new DiscourseFlags(Why: true));

    // ══ the COARSENING projection ═══════════
    /// <summary>Collapses a profile onto its family. A primary that is absent, <c>name</c>,
    /// <c>describe</c> or a how-marked <c>project</c> takes, in this order, the compare, how or
    /// plan family when the flags or need-kinds carry that cue. With no primary operator the
    /// clause becomes the define family, the why-only shape, or the empty shape; every other
    /// primary maps through <see cref="MapPrimary"/>.</summary>
    public static QTypeFeatures Coarsen(QTypeFeatures features)
    {
        ArgumentNullException.ThrowIfNull(features);
        // Set-expression marks are dropped first so that a bare of-type or filter never counts as
        // a primary operator.
        var primary = PrimaryOperator(RootOperators(features.OperatorMultiset));
        // An absent primary and a name primary are treated alike, so "what is X" and "name the X"
        // can fall into the same cue family.
        var entityHead = primary is null || string.Equals(primary, "name", StringComparison.Ordinal);
        var describe = string.Equals(primary, "describe", StringComparison.Ordinal);
        // A project primary collapses only when it carries the how cue; any other project maps
        // onto its own family below.
        var entityHow = string.Equals(primary, "project", StringComparison.Ordinal)
            && (features.Discourse.How || HasNeed(features, "procedural-steps"));
        var collapsible = entityHead || describe || entityHow;
        // The order of these three checks is the precedence: compare beats how, and how beats
        // plan. Reordering them changes which family a clause with several cues lands in.
        if (collapsible && (features.Discourse.Compare || HasNeed(features, "side-facts") || HasNeed(features, "comparable-values")))
        {
            // Comparable values only when claimed without side facts.
            var need = HasNeed(features, "comparable-values") && !HasNeed(features, "side-facts")
                ? "comparable-values" : "side-facts";
            // Operators are emptied here, so a name and a describe clause with the same cue
            // produce identical signatures.
            return Canonical(Array.Empty<string>(), new[] { need },
                new DiscourseFlags(false, true, false, false, false));
        }
        if (collapsible && (features.Discourse.How || HasNeed(features, "procedural-steps")))
        {
            return Canonical(Array.Empty<string>(), new[] { "procedural-steps" },
                new DiscourseFlags(false, false, true, false, false));
        }
        if (collapsible && (features.Discourse.Plan || HasNeed(features, "plan-outline")))
        {
            return Canonical(Array.Empty<string>(), new[] { "plan-outline" },
                new DiscourseFlags(false, false, false, false, true));
        }
        // A primary that is describe but carries no cue falls through to MapPrimary, whose
        // describe entry matches the define family built here.
        if (primary is null)
        {
            if (features.Discourse.Define || HasNeed(features, "topic-facts"))
            {
                return Canonical(Array.Empty<string>(), new[] { "topic-facts" },
                    new DiscourseFlags(true, false, false, false, false));
            }
            // A why-marked clause keeps only its why flag (an unknown shape).
            if (features.Discourse.Why)
            {
                return Canonical(Array.Empty<string>(), Array.Empty<string>(),
                    new DiscourseFlags(false, false, false, true, false));
            }
            return QTypeFeatures.Empty;
        }
        // Here primary is non-null, because the null case returned above.
        return MapPrimary(primary!);
    }

    /// <summary>The named family for each primary operator: its canonical operator mark, its
    /// need-kind and its discourse flags. <c>compare</c> claims comparable values,
    /// <c>difference</c> side facts; the three holds variants share one family.</summary>
    private static QTypeFeatures MapPrimary(string primaryOp) => primaryOp switch
    {
        "describe" => Canonical(Array.Empty<string>(), new[] { "topic-facts" },
            new DiscourseFlags(true, false, false, false, false)),
        "count" => Canonical(new[] { "count" }, new[] { "stated-count" },
            DiscourseFlags.None),
        "difference" or "compare" => Canonical(Array.Empty<string>(),
            new[] { string.Equals(primaryOp, "compare", StringComparison.Ordinal) ? "comparable-values" : "side-facts" },
            new DiscourseFlags(false, true, false, false, false)),
        "name" => Canonical(new[] { "name" }, new[] { "linked-member" },
            DiscourseFlags.None),
        "extreme" => Canonical(new[] { "extreme" }, new[] { "stated-extreme" },
            DiscourseFlags.None),
        "nearest" => Canonical(new[] { "nearest" }, new[] { "stated-values" },
            DiscourseFlags.None),
        "project" => Canonical(new[] { "project" }, new[] { "projection" },
            DiscourseFlags.None),
        "arithmetic" => Canonical(new[] { "arithmetic" },
            new[] { "scalar-operands" }, DiscourseFlags.None),
        "conjoin" => Canonical(new[] { "conjoin" }, Array.Empty<string>(),
            DiscourseFlags.None),
        "holds" or "modal-holds" or "fuzzy-holds" => Canonical(new[] { "holds" },
            new[] { "stated-claim" }, DiscourseFlags.None),
        _ => QTypeFeatures.Empty, // unreached — PrimaryOperator only returns this switch's spellings
    };

    /// <summary>Builds a canonical (signature-deterministic) tuple: ops and needs copied and
    /// sorted ordinally.</summary>
    private static QTypeFeatures Canonical(IReadOnlyList<string>? ops, IReadOnlyList<string>? needs,
                                           DiscourseFlags discourse)
    {
        // The arrays are copied so that sorting never reorders the caller's lists.
        var o = ops is { Count: > 0 } ? ops.ToArray() : Array.Empty<string>();
        var n = needs is { Count: > 0 } ? needs.ToArray() : Array.Empty<string>();
        // The only canonicalization: an ordinal sort.
        if (o.Length > 1) Array.Sort(o, StringComparer.Ordinal);
        if (n.Length > 1) Array.Sort(n, StringComparer.Ordinal);
        return new QTypeFeatures(o, n, discourse);
    }

    /// <summary>The operator marks without the set-expression marks <c>of-type</c> and
    /// <c>filter</c>.</summary>
    private static List<string> RootOperators(IReadOnlyList<string> ops)
    {
        // Duplicates and the original order are kept; only the two set marks are removed.
        var keep = new List<string>(ops.Count);
        foreach (var o in ops)
            if (!string.Equals(o, "of-type", StringComparison.Ordinal)
                && !string.Equals(o, "filter", StringComparison.Ordinal)) keep.Add(o);
        return keep;
    }

    /// <summary>The first operator, in fixed precedence order, that <paramref name="ops"/>
    /// carries; <see langword="null"/> when none does.</summary>
    private static string? PrimaryOperator(IReadOnlyList<string> ops)
    {
        // Precedence decides the primary and not the operator count: a conjoin anywhere in the
        // tree wins, so a conjoined count clause becomes the conjoin family. Example: ops [count,
        // name] gives count.
        ReadOnlySpan<string> precedence =
        [
            "conjoin", "arithmetic", "compare", "difference", "count", "describe", "extreme",
            "nearest", "project", "holds", "modal-holds", "fuzzy-holds", "name",
        ];
        // The outer loop runs over precedence so that the result does not depend on the order of
        // ops.
        foreach (var candidate in precedence)
            foreach (var op in ops)
                if (string.Equals(op, candidate, StringComparison.Ordinal)) return candidate;
        return null;
    }

    /// <summary>True iff the surface carries the exact <paramref name="need"/> need-kind.</summary>
    private static bool HasNeed(QTypeFeatures features, string need)
    {
        foreach (var n in features.NeedKinds)
            if (string.Equals(n, need, StringComparison.Ordinal)) return true;
        return false;
    }
}
