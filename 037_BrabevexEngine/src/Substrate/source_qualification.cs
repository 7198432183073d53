/*
 * Ranks sources for a research need using yield observed at run time. RecordYield keeps per-need,
 * per-kind counters that Fitness turns into a weighted score, and RecordUrlOutcome marks
 * individual URLs that returned no facts. RankWithinPolicy and RankUrls sort by that score, and
 * RankUrls also pushes known-empty URLs last. SuggestApproach reuses the same ranking to build a
 * text hint. Need strings are trimmed and lowercased before every lookup, so writes and reads must
 * go through the same Normalize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Substrate;

public readonly record struct UrlCandidate(string Url, SourceKind Kind);

/// <summary>
/// Composite fitness from yield outcomes → source ranking + routing suggestions.
/// </summary>
public sealed class SourceQualificationStore
{
    /// <summary>
    /// Yield counters keyed by normalized need plus kind; entries are created lazily on the first
    /// RecordYield and never removed.
    /// </summary>
    private readonly Dictionary<(string Need, SourceKind Kind), YieldStat> _stats = new();
    /// <summary>
    /// URLs whose latest recorded outcome had zero facts, compared case-insensitively after
    /// trimming.
    /// </summary>
    private readonly HashSet<string> _emptyUrls = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional subject for each empty URL; kept in step with _emptyUrls by RecordUrlOutcome.
    /// </summary>
    private readonly Dictionary<string, string> _emptyUrlSubjects =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fallback ordering used by SuggestApproach when the caller passes no policy.
    /// </summary>
    private static readonly SourceKind[] DefaultPolicy =
    {
        SourceKind.Grokipedia,
        SourceKind.Wikipedia,
        SourceKind.Scholarly,
        SourceKind.News,
        SourceKind.Community,
        SourceKind.Web,
    };

    /// <summary>
    /// The three measured weights sum to 1.0, so a kind that met every need at full fact density
    /// scores 0.9 plus a tenth of its baseline.
    /// </summary>
    public const double NeedMetRateWeight = 0.7;
    public const double FactDensityWeight = 0.2;
    public const double BaselineReliabilityWeight = 0.1;
    /// <summary>
    /// Scales unmeasured kinds far below typical measured scores while keeping their relative order
    /// by built-in reliability.
    /// </summary>
    public const double UnmeasuredBaselineScale = 0.001;

    /// <summary>
    /// Mutable counters shared by reference through the dictionary, so updating the fetched
    /// instance updates the stored one.
    /// </summary>
    private sealed class YieldStat
    {
        public int Attempts;
        public int FactsLanded;
        public int NeedsMet;
    }

    /// <summary>Record one source's observed yield against a plan-019 need signature.</summary>
    public void RecordYield(string needSignature, SourceKind kind, int factsLanded, bool needMet)
    {
        ArgumentNullException.ThrowIfNull(needSignature);
        var key = (Normalize(needSignature), kind);
        if (!_stats.TryGetValue(key, out var stat))
        {
            stat = new YieldStat();
            _stats[key] = stat;
        }

        stat.Attempts++;
        // Negative fact counts are treated as zero, but the attempt still counts.
        stat.FactsLanded += Math.Max(0, factsLanded);
        if (needMet)
            stat.NeedsMet++;
    }

    /// <summary>Record whether this exact URL yielded facts (global, not per-need); zero facts marks it empty.</summary>
    public void RecordUrlOutcome(string url, int factsLanded, string? subject = null)
    {
        ArgumentNullException.ThrowIfNull(url);
        var normalized = NormalizeUrl(url);
        // A blank or whitespace-only URL is ignored rather than marked.
        if (normalized.Length == 0)
            return;

        // Any positive yield clears a prior empty mark, so a URL is judged only by its latest
        // outcome.
        if (factsLanded > 0)
        {
            _emptyUrls.Remove(normalized);
            _emptyUrlSubjects.Remove(normalized);
            return;
        }

        _emptyUrls.Add(normalized);
        // A subject is recorded only when one is given, so an earlier subject survives a later
        // empty hit that has none.
        if (!string.IsNullOrWhiteSpace(subject))
            _emptyUrlSubjects[normalized] = subject.Trim();
    }

    /// <summary>True when this URL was recorded as a zero-fact hit in a prior dispatch.</summary>
    public bool IsPreviouslyEmpty(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        var normalized = NormalizeUrl(url);
        return normalized.Length > 0 && _emptyUrls.Contains(normalized);
    }

    /// <summary>Composite score for <paramref name="needSignature"/> × <paramref name="kind"/>.</summary>
    public double Score(string needSignature, SourceKind kind)
    {
        ArgumentNullException.ThrowIfNull(needSignature);
        return Fitness(Normalize(needSignature), kind);
    }

    /// <summary>
    /// Reorder <paramref name="policyOrder"/> by fitness; ties keep the policy order.
    /// </summary>
    public IReadOnlyList<SourceKind> RankWithinPolicy(
        string needSignature,
        IReadOnlyList<SourceKind> policyOrder)
    {
        ArgumentNullException.ThrowIfNull(needSignature);
        ArgumentNullException.ThrowIfNull(policyOrder);
        // Lists of zero or one entry need no sorting and are returned as the same instance.
        if (policyOrder.Count <= 1)
            return policyOrder;

        var need = Normalize(needSignature);
        var scored = policyOrder
            .Select((k, i) => (Kind: k, Index: i, Fit: Fitness(need, k)))
            .OrderByDescending(x => x.Fit)
            .ThenBy(x => x.Index)
            .Select(x => x.Kind)
            .ToList();
        return EnforcePolicyFloor(policyOrder, scored);
    }

    /// <summary>
    /// Order concrete URLs with known-empty ones last, then by kind fitness — mechanical substitute for
    /// "try a different source" after a NO_RESULTS.
    /// </summary>
    public IReadOnlyList<UrlCandidate> RankUrls(
        string needSignature,
        IReadOnlyList<UrlCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(needSignature);
        ArgumentNullException.ThrowIfNull(candidates);

        if (candidates.Count == 0)
            return candidates;
        if (candidates.Count == 1)
            return candidates;

        var need = Normalize(needSignature);
        // Known-empty sorts last because false orders before true; for example an empty Wikipedia
        // URL follows an untried Web URL even when Wikipedia scores higher.
        return candidates
            .Select((c, i) => (Candidate: c, Index: i, KnownEmpty: IsPreviouslyEmpty(c.Url), Fit: Fitness(need, c.Kind)))
            .OrderBy(x => x.KnownEmpty)
            .ThenByDescending(x => x.Fit)
            .ThenBy(x => x.Index)
            .Select(x => x.Candidate)
            .ToList();
    }

    /// <summary>Cap ranked candidates to a dispatch fetch budget; <paramref name="maxFetches"/> ≤ 0 = none.</summary>
    public static IReadOnlyList<UrlCandidate> TakeFetchBudget(
        IReadOnlyList<UrlCandidate> ranked,
        int maxFetches)
    {
        ArgumentNullException.ThrowIfNull(ranked);
        // A budget of zero or less yields an empty result, not the full list.
        if (maxFetches <= 0 || ranked.Count == 0)
            return Array.Empty<UrlCandidate>();
        // When the budget covers every candidate, the input instance is returned uncopied.
        if (maxFetches >= ranked.Count)
            return ranked;
        return ranked.Take(maxFetches).ToList();
    }

    /// <summary>Human-readable routing hint derived from the same ranking as dispatch.</summary>
    public string SuggestApproach(
        string needSignature,
        IReadOnlyList<SourceKind>? policyOrder = null)
    {
        ArgumentNullException.ThrowIfNull(needSignature);
        var policy = policyOrder ?? DefaultPolicy;
        var ranked = RankWithinPolicy(needSignature, policy);
        // Reached only when the policy is empty, because RankWithinPolicy returns non-empty lists
        // with the same count.
        if (ranked.Count == 0)
            return "targeted web research";
        var top = ranked[0];
        var need = Normalize(needSignature);
        // Yield figures are shown only when the top kind has met at least one need for this exact
        // normalized need.
        if (_stats.TryGetValue((need, top), out var stat) && stat.Attempts > 0 && stat.NeedsMet > 0)
            return $"prefer {top.Tag()} (yield {stat.NeedsMet}/{stat.Attempts} needs met)";
        return $"targeted {top.Tag()} research";
    }

    // ═══ Smart Source Discovery ═══

    /// <summary>
    /// Convert a human-readable need phrase into ordered fetch candidates (phrase → long tokens → first long token).
    /// </summary>
    public static IReadOnlyList<string> DiscoverCandidatesFromNeed(string needPhrase)
    {
        ArgumentNullException.ThrowIfNull(needPhrase);

        var tokens = TokenizeNeed(needPhrase);
        if (tokens.Count == 0)
            return Array.Empty<string>();

        var candidates = new List<string>();

        // Example: "What is quantum computing?" yields "What is quantum computing", then "What
        // quantum computing" from tokens over three characters, then "What" as the first long
        // token.
        candidates.Add(string.Join(' ', tokens));

        var longTokens = tokens.Where(w => w.Length > 3).ToList();
        if (longTokens.Count >= 1)
        {
            var scopePhrase = string.Join(' ', longTokens);
            AddDistinctCandidate(candidates, scopePhrase);
        }

        // With a single long token that token already equals the scope phrase, so this step needs
        // at least two.
        if (longTokens.Count >= 2)
            AddDistinctCandidate(candidates, longTokens[0]);

        return candidates;
    }

    internal static List<string> TokenizeNeed(string needPhrase)
    {
        var tokens = new List<string>();
        // A null separator array splits on any whitespace.
        foreach (var raw in needPhrase.Split(
                     (char[]?)null,
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only trailing punctuation is removed; single-character tokens such as "a" are
            // dropped after cleaning.
            var clean = raw.Trim().TrimEnd('?', '!', '.', ',', ';', ':').Trim();
            if (clean.Length > 1)
                tokens.Add(clean);
        }

        return tokens;
    }

    private static void AddDistinctCandidate(List<string> candidates, string phrase)
    {
        if (phrase.Length == 0)
            return;
        // Duplicates are checked case-insensitively, so a scope phrase equal to the full phrase
        // adds nothing.
        if (candidates.Any(c => string.Equals(c, phrase, StringComparison.OrdinalIgnoreCase)))
            return;
        candidates.Add(phrase);
    }

    private double Fitness(string need, SourceKind kind)
    {
        // Built-in reliability divided by 100 serves as the baseline.
        var baseline = kind.Reliability() / 100.0;
        if (!_stats.TryGetValue((need, kind), out var stat) || stat.Attempts == 0)
            return baseline * UnmeasuredBaselineScale;

        var needMetRate = (double)stat.NeedsMet / stat.Attempts;
        // Density saturates at ten facts per attempt. Example: 4 attempts, 3 needs met, 20 facts
        // give 0.75*0.7 + 0.5*0.2 + baseline*0.1 = 0.625 + baseline*0.1.
        var factDensity = Math.Min(1.0, (double)stat.FactsLanded / (stat.Attempts * 10));
        return needMetRate * NeedMetRateWeight
            + factDensity * FactDensityWeight
            + baseline * BaselineReliabilityWeight;
    }

    private static IReadOnlyList<SourceKind> EnforcePolicyFloor(
        IReadOnlyList<SourceKind> policy,
        IReadOnlyList<SourceKind> scored)
    {
        // When scoring leaves the policy order unchanged the caller's own list is returned;
        // otherwise the new ranked list.
        if (scored.Count != policy.Count || !scored.SequenceEqual(policy))
            return scored;
        return policy;
    }

    private static string Normalize(string need) => need.Trim().ToLowerInvariant();

    private static string NormalizeUrl(string url) => url.Trim();
}
