/*
 * Turns a user prompt into a q-type id with a confidence, using query structure and a few phrase
 * cues rather than answer text. ExtractFeaturesWithPlan splits the prompt into words, compiles it
 * into a QueryPlan and collects discourse flags from the plan's shape and from leading phrases and
 * word pairs. It then hands the plan and flags to QTypeFeatureExtractor. Classify(features) runs
 * an ordered rule table over the primary operator, the need kinds and those flags, and Accept
 * turns any verdict below MinConfidence into Unknown. The three-argument Classify chains both
 * steps and attaches the compiled plan and its description to a known result, while
 * StructuralQTypeClassifier forwards to the same rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.IntentIr;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Classifies user prompts into dyad q-type ids (IC-QA-10, IC-QA-11).
/// Structural: QueryCompiler → QTypeFeatures → rule table. No output-string keywords.
/// </summary>
public sealed class StructuralQTypeClassifier : IQTypeClassifier
{
    /// <summary>Shared structural classifier instance.</summary>
    public static StructuralQTypeClassifier Instance { get; } = new();

    /// <inheritdoc />
    public QTypeIdResult Classify(QTypeFeatures features) => QTypeClassifier.Classify(features);
}

/// <summary>ILanguage-aware entry points plus pure feature→q-type rules.</summary>
public static class QTypeClassifier
{
    /// <summary>Minimum confidence for a non-Unknown verdict (IC-QA-10).</summary>
    public const double MinConfidence = 0.5;

    /// <summary>Classifies structured query features (no prompt string read).</summary>
    public static QTypeIdResult Classify(QTypeFeatures features)
    {
        if (features is null)
            throw new ArgumentNullException(nameof(features));

        // Features with no operators, no needs and no discourse flags stop here with confidence 0,
        // so an empty prompt never reaches the rule table.
        if (IsEmpty(features))
            return QTypeIdResult.Unknown(0);

        // Only one operator drives the rules even when the plan has several; the rest are ignored
        // here.
        var primaryOp = PrimaryOperator(features.OperatorMultiset);

        // Because && binds tighter than ||, "project" counts as describable only when a how-to cue
        // is present; any other operator skips the three cue rules below.
        bool describable = primaryOp is null or "name" or "describe"
            || primaryOp == "project" && (features.Discourse.How || HasNeed(features, "procedural-steps"));

        // Compare is tested before howto and plan, so a prompt with both a compare cue and a how
        // cue becomes "compare". Cue-only prompts (no operator) score 0.9 and
        // name/describe/project prompts score 0.8, both above MinConfidence.
        if (describable && (features.Discourse.Compare || HasNeed(features, "side-facts") || HasNeed(features, "comparable-values")))
            return Accept("compare", primaryOp is null ? 0.9 : 0.8);

        if (describable && (features.Discourse.How || HasNeed(features, "procedural-steps")))
            return Accept("howto", primaryOp is null ? 0.9 : 0.8);

        if (describable && (features.Discourse.Plan || HasNeed(features, "plan-outline")))
            return Accept("plan", primaryOp is null ? 0.9 : 0.8);

        // With no operator and no compare, how or plan cue, only a define cue or a topic-facts
        // need gives a verdict. A why cue returns 0.35, still below MinConfidence, and anything
        // else returns 0.15.
        if (primaryOp is null)
        {
            if (features.Discourse.Define || HasNeed(features, "topic-facts"))
                return Accept("define", 0.9);
            if (features.Discourse.Why)
                return QTypeIdResult.Unknown(0.35);
            return QTypeIdResult.Unknown(0.15);
        }

        // Every operator PrimaryOperator can return has a mapping, so a "describe" operator with
        // no cues becomes "define" at 0.95 and "name" becomes "name" at 0.9.
        var (qtypeId, confidence) = MapPrimaryOperator(primaryOp);
        return Accept(qtypeId, confidence);
    }

    /// <summary>Extracts features for a prompt (structural only).</summary>
    public static QTypeFeatures ExtractFeatures(ILanguage language, Func<string, bool> isKnownWord, string userPrompt)
        => ExtractFeaturesWithPlan(language, isKnownWord, userPrompt).Features;

    /// <summary>Prompt → (features, NPL plan) for per-dyad retrieval directives (IC-QA-14).</summary>
    public static (QTypeFeatures Features, QueryPlan? Plan) ExtractFeaturesWithPlan(
        ILanguage language,
        Func<string, bool> isKnownWord,
        string userPrompt)
    {
        if (language is null)
            throw new ArgumentNullException(nameof(language));
        if (isKnownWord is null)
            throw new ArgumentNullException(nameof(isKnownWord));
        if (userPrompt is null)
            throw new ArgumentNullException(nameof(userPrompt));

        // The lowered, trimmed prompt feeds the prefix and substring cue checks, while the cue
        // word lists come from the language's own splitter.
        var trimmed = userPrompt.Trim();
        var lower = trimmed.ToLowerInvariant();
        var words = language.SplitWords(language.TrimSentenceTerminators(trimmed));
        // A prompt with no words returns empty features and no plan without calling the compiler.
        if (words.Count == 0)
            return (QTypeFeatures.Empty, null);

        var plan = QueryCompiler.Compile(language, isKnownWord, userPrompt);

        var discourse = DiscourseFlags.None;
        // A describe plan, or a conjoin plan with any describe part, sets the Define flag before
        // any phrase cue is read.
        if (plan is DescribePlan
            || plan is ConjoinPlan { Parts: var parts }
            && parts.Any(static p => p is DescribePlan))
        {
            discourse = discourse.Union(new DiscourseFlags(Define: true));
        }

        // The flags are unioned, so one prompt can carry How, Plan, Compare and Define at once,
        // and Classify settles the order.
        if (LooksLikeHowTo(lower, words))
            discourse = discourse.Union(new DiscourseFlags(How: true));

        if (LooksLikePlan(lower, words))
            discourse = discourse.Union(new DiscourseFlags(Plan: true));

        if (LooksLikeCompare(lower, words))
            discourse = discourse.Union(new DiscourseFlags(Compare: true));

        if (LooksLikeDefine(language, userPrompt, lower, words))
            discourse = discourse.Union(new DiscourseFlags(Define: true));

        return (QTypeFeatureExtractor.Extract(plan, discourseCues: discourse), plan);
    }

    /// <summary>
    /// Convenience path-3 gate — structural classification; never treats prompt text as payload.
    /// </summary>
    public static QTypeClassification Classify(
        ILanguage language,
        Func<string, bool> isKnownWord,
        string userPrompt)
    {
        // An unknown verdict drops the compiled plan and its description; only a known q-type
        // returns them.
        var (features, plan) = ExtractFeaturesWithPlan(language, isKnownWord, userPrompt);
        var result = Classify(features);
        if (result.IsUnknown)
            return new QTypeClassification("unknown", null, null, result.Confidence, "unknown");

        return new QTypeClassification(result.QTypeId, plan, plan?.Describe(), result.Confidence, result.QTypeId);
    }

    private static QTypeIdResult Accept(string id, double confidence)
    {
        // Accept gates every verdict: for example, ("compare", 0.8) passes, while ("unknown", 0.2)
        // or any score under 0.5 becomes Unknown with the same confidence, clamped at 0.
        if (confidence < MinConfidence || string.Equals(id, "unknown", StringComparison.Ordinal))
            return QTypeIdResult.Unknown(confidence < 0 ? 0 : confidence);
        return new QTypeIdResult(id, confidence);
    }

    private static bool IsEmpty(QTypeFeatures features)
        => features.OperatorMultiset.Count == 0
            && features.NeedKinds.Count == 0
            && features.Discourse == DiscourseFlags.None;

    private static bool HasNeed(QTypeFeatures features, string need)
    {
        foreach (var n in features.NeedKinds)
        {
            if (string.Equals(n, need, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>Single primary operator for rule-table matching; discourse flags carry the rest.</summary>
    private static string? PrimaryOperator(IReadOnlyList<string> ops)
    {
        // The first entry in this list that appears anywhere in ops wins, whatever the order or
        // repeats in ops. For example, ops ["name", "count"] yields "count", and ops with no
        // listed entry yields null.
        ReadOnlySpan<string> priority =
        [
            "conjoin", "arithmetic", "compare", "difference", "count", "describe",
            "extreme", "nearest", "project", "holds", "modal-holds", "fuzzy-holds", "name",
        ];

        foreach (var p in priority)
        {
            foreach (var op in ops)
            {
                if (string.Equals(op, p, StringComparison.Ordinal))
                    return p;
            }
        }

        return null;
    }

    private static (string QTypeId, double Confidence) MapPrimaryOperator(string primaryOp) => primaryOp switch
    {
        "count" => ("count", 0.95),
        "describe" => ("define", 0.95),
        "difference" or "compare" => ("compare", 0.95),
        "name" => ("name", 0.9),
        "extreme" or "nearest" => ("extreme", 0.95),
        "project" => ("project", 0.95),
        "arithmetic" => ("derive", 0.95),
        "conjoin" => ("multi", 0.95),
        "holds" or "modal-holds" or "fuzzy-holds" => ("holds", 0.95),
        _ => ("unknown", 0.2),
    };

    private static bool LooksLikeHowTo(string lower, IReadOnlyList<string> words)
    {
        // Each prefix ends in a space, so the bare text "how to" does not match a prefix.
        if (lower.StartsWith("how to ", StringComparison.Ordinal)
            || lower.StartsWith("how do i ", StringComparison.Ordinal)
            || lower.StartsWith("how do you ", StringComparison.Ordinal)
            || lower.StartsWith("how can i ", StringComparison.Ordinal)
            || lower.StartsWith("how can you ", StringComparison.Ordinal)
            || lower.StartsWith("how should i ", StringComparison.Ordinal)
            || lower.StartsWith("how should one ", StringComparison.Ordinal))
            return true;

        // The loop stops one short of the end, so a cue word is counted only when the next word is
        // "to", as in "steps to" or "ways to".
        for (var i = 0; i + 1 < words.Count; i++)
        {
            var w = words[i].ToLowerInvariant();
            if ((w == "steps" || w == "step" || w == "way" || w == "ways" || w == "instructions")
                && words[i + 1].Equals("to", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool LooksLikePlan(string lower, IReadOnlyList<string> words)
    {
        // These tests are prefixes only, so "plan" in mid-sentence does not set the flag, but
        // "roadmap" or "checklist" anywhere does.
        if (lower.StartsWith("plan ", StringComparison.Ordinal)
            || lower.StartsWith("plan for ", StringComparison.Ordinal)
            || lower.StartsWith("make a plan", StringComparison.Ordinal)
            || lower.StartsWith("draft a plan", StringComparison.Ordinal)
            || lower.StartsWith("write a plan", StringComparison.Ordinal)
            || lower.StartsWith("help me plan", StringComparison.Ordinal)
            || lower.StartsWith("help me make a plan", StringComparison.Ordinal))
            return true;

        foreach (var w in words)
        {
            if (w.Equals("roadmap", StringComparison.OrdinalIgnoreCase)
                || w.Equals("checklist", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool LooksLikeDefine(ILanguage language, string prompt, string lower, IReadOnlyList<string> words)
    {
        // The who/what lead check gets the untrimmed prompt, while the prefix checks use the
        // lowered, trimmed one.
        if (IntentIrLeads.IsWhoOrWhatLead(language, prompt))
            return true;

        if (lower.StartsWith("define ", StringComparison.Ordinal)
            || lower.StartsWith("explain ", StringComparison.Ordinal)
            || lower.StartsWith("tell me about ", StringComparison.Ordinal)
            || lower.StartsWith("describe ", StringComparison.Ordinal))
            return true;

        // The i + 2 bound requires a word after "what". For example, ["please", "explain", "what",
        // "gravity"] matches at i = 1.
        for (var i = 0; i + 2 < words.Count; i++)
        {
            var w = words[i].ToLowerInvariant();
            if ((w == "explain" || w == "describe" || w == "define")
                && words[i + 1].Equals("what", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool LooksLikeCompare(string lower, IReadOnlyList<string> words)
    {
        // " vs " and " versus " need a space on each side, so they miss a cue at the very start.
        // The word loop below catches those, except when the cue is the final word.
        if (lower.StartsWith("compare ", StringComparison.Ordinal)
            || lower.Contains(" vs ", StringComparison.Ordinal)
            || lower.Contains(" versus ", StringComparison.Ordinal)
            || lower.Contains(" difference between ", StringComparison.Ordinal)
            || lower.StartsWith("difference between ", StringComparison.Ordinal)
            || lower.Contains("differ from ", StringComparison.Ordinal)
            || lower.Contains("differs from ", StringComparison.Ordinal)
            || lower.Contains("different from ", StringComparison.Ordinal)
            || lower.Contains(" differ ", StringComparison.Ordinal))
            return true;

        for (var i = 0; i + 1 < words.Count; i++)
        {
            var w = words[i].ToLowerInvariant();
            if (w == "vs" || w == "versus" || w == "compared")
                return true;
        }

        return false;
    }
}
