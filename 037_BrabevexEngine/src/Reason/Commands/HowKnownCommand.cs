using System.Runtime.CompilerServices;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// The epistemic-provenance query: "how far can this claim be trusted, and what would
/// change that." The claim is traced to the stored facts that answer it. The reply names
/// their sources and how many independent documents corroborate them, and reads the
/// claim's generalization level. It ends with what would retract the claim.
/// </summary>
public static class HowKnownCommand
{
    /// <summary>
    /// The most source URLs cited for one claim. This caps the reply, not the
    /// corroboration count.
    /// </summary>
    private const int MaxSources = 3;

    public static ChatCommand Command() => new(
        Slash: "howknown",
        Title: "How I know",
        Description: "Trace how I know a claim: source, corroboration, confidence, and what would change my mind.",
        ArgHint: "[claim]",
        Mutating: false,
        Handler: Handle, IntentMatcher: Match);

    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        string trimmed = arg.Trim();
        if (trimmed.Length == 0)
        {
            string? subject = CurrentSubject(ctx.Session);
            return string.IsNullOrWhiteSpace(subject)
                ? CommandOutcome.OfAnswer("Tell me the claim you're asking about — like \"how do you know X is Y\" — and I'll trace where it comes from.")
                : CommandOutcome.OfAnswer(SubjectReport(ctx, subject));
        }

        Probe? probe = ParseClaim(ctx, trimmed);
        if (probe is null)
        {
            return CommandOutcome.OfAnswer(
                "I can't tell which claim you mean. Say it like \"how do you know X is Y\" or "
                + "\"how do you know X did Y\" and I'll trace it.");
        }

        List<Record> matches = FindMatches(ctx, probe);
        return matches.Count == 0
            ? CommandOutcome.OfAnswer(
                $"I don't hold \"{trimmed}\" in my memory, so I wouldn't claim it. "
                + "If I said something close to it, ask with the exact wording and I'll trace that.")
            : CommandOutcome.OfAnswer(ClaimReport(ctx, trimmed, matches));
    }

    // --- the claim ---------------------------------------------------------

    /// <summary>
    /// A parsed claim probe. <see cref="Relations"/> names the triple relations that count
    /// as answering it. An is-a probe also accepts <see cref="TripleRelation.Attr"/> and
    /// <see cref="TripleRelation.AtLoc"/> facts.
    /// </summary>
    private sealed record Probe(string Subject, System.Collections.Generic.IReadOnlyList<TripleRelation> Relations, string? Verb, string? Object);

    /// <summary>
    /// Two probe shapes, both pack-driven:
    /// <list type="bullet">
    /// <item>Copula: "&lt;subject&gt; &lt;copula&gt; [negator] &lt;object&gt;". The
    /// copula splits subject from object. A negator between the copula and the object
    /// ("dogs are not mammals") flips the claim to <see cref="TripleRelation.NotIsA"/>.</item>
    /// <item>Action / possession: "&lt;subject&gt; &lt;verb&gt; &lt;rest&gt;". The earliest
    /// known-verb token after position 0 is the split, and "rest" is the object (or nothing,
    /// for an intransitive probe).</item>
    /// </list>
    /// Leading determiners are stripped from both sides.
    /// </summary>
    private static Probe? ParseClaim(CommandContext ctx, string claim)
    {
        string[] tokens = claim.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // The copula loop stops one short of the end, so a copula is never the first or last
        // token; a claim like "dogs are" falls through to the verb parse instead of yielding an
        // empty object.
        for (int i = 1; i < tokens.Length - 1; i++)
        {
            string t = tokens[i].ToLowerInvariant();
            if (!ctx.Language.IsCopulaForm(t))
            {
                continue;
            }

            string subject = ctx.Language.StripLeadingDeterminer(string.Join(' ', tokens[..i]));
            string[] rest = tokens[(i + 1)..];
            // rest is non-empty here because the loop bound leaves at least one token after the
            // copula.
            bool negated = IsNegator(ctx.Language, rest[0]);
            if (negated)
            {
                rest = rest[1..];
            }

            // Only a negator left at the end can empty rest, as in "dogs are not"; that is no
            // claim, so parsing fails rather than probing with no object.
            if (rest.Length == 0)
            {
                return null;
            }

            // A lone determiner such as "dogs are the" strips to empty and is rejected here rather
            // than matching every object.
            string objectPhrase = ctx.Language.StripLeadingDeterminer(string.Join(' ', rest));
            if (objectPhrase.Length == 0)
            {
                return null;
            }

            // An affirmative copula claim also counts attribute and location facts as answers, so
            // "dogs are loyal" can be traced to an Attr fact; a negated claim accepts only NotIsA.
            return new Probe(
                subject,
                negated
                    ? [TripleRelation.NotIsA]
                    : [TripleRelation.IsA, TripleRelation.Attr, TripleRelation.AtLoc],
                Verb: null,
                Object: objectPhrase);
        }

        // The verb scan starts at 1 so the subject always has at least one token; the earliest
        // verb-like token wins, so in "birds fly south" the split is at "fly".
        for (int i = 1; i < tokens.Length; i++)
        {
            string t = tokens[i].ToLowerInvariant();
            // A token counts as a verb if the vocabulary knows it and either lists it as a verb
            // form or classes it as a verb; unknown words never split.
            if (!ctx.Vocab.TryGetId(t, out var id)
                || (!ctx.Vocab.IsVerbForm(id) && ctx.Vocab.Class(id) != OpClass.Verb))
            {
                continue;
            }

            string subject = ctx.Language.StripLeadingDeterminer(string.Join(' ', tokens[..i]));
            string rest = i + 1 < tokens.Length
                ? ctx.Language.StripLeadingDeterminer(string.Join(' ', tokens[(i + 1)..]))
                : string.Empty;
            return new Probe(
                subject,
                [TripleRelation.Did, TripleRelation.DidIntrans, TripleRelation.Has],
                Verb: t,
                Object: rest.Length == 0 ? null : rest);
        }

        // Null means neither shape fit: no copula with an object after it and no known verb after
        // the first token.
        return null;
    }

    private static bool IsNegator(ILanguage language, string token)
    {
        string lower = token.ToLowerInvariant();
        foreach (string marker in language.NegationMarkers)
        {
            if (string.Equals(marker, lower, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static List<Record> FindMatches(CommandContext ctx, Probe probe)
    {
        List<string> keys = ReasonerKeys.SubjectCandidateKeys(
            probe.Subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);
        // One record can come back under several candidate keys; the set keeps each record once so
        // it isn't counted twice toward an edge's occurrence count.
        HashSet<Record> seen = new();
        List<Record> pool = [];
        foreach (string key in keys)
        {
            foreach (Record record in ctx.Grammar.Query(key, null))
            {
                if (seen.Add(record)) pool.Add(record);
            }
        }

        // Senses are pruned after all keys are pooled, since the competing-sense test needs the
        // whole pool.
        pool = ReasonerKeys.ExcludeCompetingSenses(pool, probe.Subject, ctx.Compounds, ctx.Articles);

        string? claimObj = probe.Object is null ? null : Canonical(ctx.Language, probe.Object);
        // A stored verb matches the claim's verb either as written or as its lemma, so
        // "bark" (from "dogs can bark") also finds facts stored under the verb's lemma.
        string? claimVerbLemma = probe.Verb is null
            ? null
            : ctx.Language.LemmatizeVerb(probe.Verb, t => ctx.Vocab.TryGetId(t, out _)) ?? probe.Verb;
        List<Record> matched = [];
        foreach (Record r in pool)
        {
            if (!probe.Relations.Contains(r.Relation))
            {
                continue;
            }

            // With no verb in the probe (the copula shape), any verb on the record is accepted.
            if (probe.Verb is not null
                && !string.Equals(r.Verb, probe.Verb, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(r.Verb, claimVerbLemma, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An intransitive action probe has a null object, so records pass on relation and verb
            // alone.
            if (claimObj is not null && !ObjectMatches(ctx, r, claimObj))
            {
                continue;
            }

            matched.Add(r);
        }

        return matched;
    }

    /// <summary>
    /// Object matching after canonicalization: "X" matches "a X" / "the X", and the
    /// singularized head words may agree ("planet" / "planets").
    /// </summary>
    private static bool ObjectMatches(CommandContext ctx, Record r, string claimObj)
    {
        // A record with no object never answers a claim that names one.
        if (r.Obj is null)
        {
            return false;
        }

        string stored = Canonical(ctx.Language, r.Obj.Surface);
        if (string.Equals(stored, claimObj, StringComparison.Ordinal))
        {
            return true;
        }

        // Head-word agreement: an adjective-modified stored object ("clever mammal")
        // answers an is-a probe on the head noun ("dogs are mammals") — head-final
        // syntax puts the head last, so comparing final tokens is the structural test.
        string storedHead = ctx.Language.SingularizeNoun(HeadWord(stored));
        string claimHead = ctx.Language.SingularizeNoun(HeadWord(claimObj));
        return string.Equals(storedHead, claimHead, StringComparison.Ordinal);
    }

    private static string Canonical(ILanguage language, string surface) =>
        language.StripLeadingDeterminer(surface.Trim()).ToLowerInvariant();

    private static string HeadWord(string phrase)
    {
        int space = phrase.LastIndexOf(' ');
        return space >= 0 ? phrase[(space + 1)..] : phrase;
    }

    // --- the report --------------------------------------------------------

    private static string ClaimReport(CommandContext ctx, string claim, List<Record> matches)
    {
        // Strongest edge wins: the one corroborated by the most independent documents,
        // then the one occurring most often in the store.
        Dictionary<string, List<Record>> byEdge = new(StringComparer.Ordinal);
        foreach (Record r in matches)
        {
            string key = FactEdgeKey.Of(ctx.Language, r);
            if (!byEdge.TryGetValue(key, out var list))
            {
                byEdge[key] = list = [];
            }

            list.Add(r);
        }

        // Tuples compare element by element, so corroboration decides first and the in-store count
        // only breaks ties; a missing strength store counts as 0. MaxBy never sees an empty
        // dictionary because matches is non-empty.
        KeyValuePair<string, List<Record>> strongest = byEdge
            .MaxBy(kv => (Corroboration: ctx.FactStrengths?.Sources(kv.Key) ?? 0, Count: kv.Value.Count));
        List<Record> chosen = strongest.Value;
        string edgeKey = strongest.Key;

        IReadOnlyList<string> urls = DistinctSourceUrls(ctx, chosen);
        // Cited URLs are a floor for corroboration: with no stored count but 2 distinct URLs, the
        // reply reports 2. The URL side is capped at MaxSources, so a stored count above 3 still
        // wins.
        int corroboration = Math.Max(
            ctx.FactStrengths?.Sources(edgeKey) ?? 0, urls.Count);

        FactStrengthStore.Entry stored = default;
        bool hasStored = ctx.FactStrengths?.TryGet(edgeKey, out stored) == true;
        // The level only ever rises: the stored level is the start and any chosen record at a
        // higher level raises it.
        GeneralizationLevel level = hasStored ? stored.Level : GeneralizationLevel.Unknown;
        // A stored retract condition takes precedence; a record's own condition is used only when
        // none was stored, and the first non-empty one wins.
        string stated = hasStored ? stored.RetractCondition : string.Empty;
        foreach (Record r in chosen)
        {
            if (r.Level > level) level = r.Level;
            if (string.IsNullOrEmpty(stated) && r.RetractCondition.Length > 0) stated = r.RetractCondition;
        }

        List<string> paragraphs =
        [
            SourceSentence(claim, urls, corroboration),
            LevelSentence(ctx, chosen[0], level),
            CaveatSentence(ctx, chosen[0], stated, level),
        ];
        // Empty sentences, such as an Unknown level, are dropped so no double spaces appear.
        return string.Join(" ", paragraphs.Where(p => p.Length > 0));
    }

    private static string SourceSentence(string claim, IReadOnlyList<string> urls, int corroboration)
    {
        if (urls.Count == 0)
        {
            return $"I hold \"{claim}\" in my memory, but its source wasn't recorded — treat it as weakly grounded.";
        }

        // 80 is the reliability threshold for calling a source high-reliability; only the best
        // cited URL counts.
        string authority = MaxReliability(urls) >= 80
            ? "a high-reliability source"
            : "lower-reliability sources";
        string sources = string.Join(", ", urls);
        // The corroboration check uses 2 so a single document is never worded as independent
        // corroboration.
        return corroboration < 2
            ? $"I know \"{claim}\" from {authority} ({sources}) — a single document so far, "
                + "with no independent corroboration."
            : $"I know \"{claim}\" from {authority} ({sources}), and {corroboration} independent documents corroborate it.";
    }

    /// <summary>
    /// The generalization level in plain words: an observation about one instance, a
    /// kind-level generalization, or a universal claim.
    /// </summary>
    private static string LevelSentence(CommandContext ctx, Record sample, GeneralizationLevel level)
    {
        string subject = BankRender.DisplayPhrase(sample.Subj.Surface, ctx.Vocab);
        return level switch
        {
            GeneralizationLevel.Instance =>
                $"It's an observation about {subject} specifically, not a generalization.",
            GeneralizationLevel.Generic =>
                $"It's a kind-level generalization about {subject}.",
            GeneralizationLevel.Universal =>
                $"It's a universal claim about {subject} — the strongest kind, and one clear "
                + "counterexample would retract it.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// What would change the mind, in two layers: a condition the source itself stated
    /// outranks the structurally derived falsifier — a reliable contrary observation, or a
    /// stronger competing value for the same slot. A universal claim needs no separate
    /// caveat: its one counterexample retracts it.
    /// </summary>
    private static string CaveatSentence(CommandContext ctx, Record sample, string stated, GeneralizationLevel level)
    {
        if (stated.Length > 0)
        {
            return $"The source itself conditioned it: \"{stated}\".";
        }

        Falsifier falsifier = FactFalsifier.StructuralOf(
            ctx.Language, sample.Subj.Surface, sample.Relation, sample.Obj?.Surface,
            FunctionalContradiction.PredicateCue(sample));
        // With no structural falsifier, a universal claim stays silent because its level sentence
        // already says one counterexample retracts it.
        return falsifier.Kind switch
        {
            FalsifierKind.ContraryEdge =>
                $"A reliable contrary observation — {BankRender.DisplayPhrase(sample.Subj.Surface, ctx.Vocab)} not being "
                + $"{sample.Obj?.Surface ?? string.Empty} — would make me retract it.",
            FalsifierKind.CompetingSlotValue =>
                "A stronger competing value for the same slot would revise it.",
            _ when level == GeneralizationLevel.Universal => string.Empty,
            _ => "Beyond that, I can only be as right as my sources.",
        };
    }

    // --- fallback: a bare "how do you know" --------------------------------

    /// <summary>
    /// No claim given: report the mind's whole provenance footprint about the salient
    /// subject — how many facts there are, the sources behind them, and how much of it is
    /// independently corroborated.
    /// </summary>
    private static string SubjectReport(CommandContext ctx, string subject)
    {
        List<string> keys = ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);
        HashSet<Record> seen = new();
        List<Record> pool = [];
        foreach (string key in keys)
        {
            foreach (Record record in ctx.Grammar.Query(key, null))
            {
                if (seen.Add(record)) pool.Add(record);
            }
        }

        pool = ReasonerKeys.ExcludeCompetingSenses(pool, subject, ctx.Compounds, ctx.Articles);
        string display = BankRender.DisplayPhrase(subject, ctx.Vocab);
        if (pool.Count == 0)
        {
            return $"I don't have any memory of {display} yet, so I wouldn't claim anything about it.";
        }

        IReadOnlyList<string> urls = DistinctSourceUrls(ctx, pool);
        string authority = urls.Count > 0 && MaxReliability(urls) >= 80 ? ", including a high-reliability one" : string.Empty;

        // This counts only strength keys starting with the raw lowered subject and "|", so it can
        // disagree with the candidate-key pool counted above.
        int corroborated = CorroboratedEdges(ctx, subject);
        string strength = corroborated > 0
            ? $" {corroborated} of its fact-edges are backed by more than one independent document."
            : " None of it is independently corroborated yet.";

        // The source count shows at least 1 even when no URL was found, while the list after the
        // colon is then empty.
        return $"What I say about {display} traces to {pool.Count} fact{(pool.Count == 1 ? "" : "s")} from "
            + $"{Math.Max(urls.Count, 1)} source{(urls.Count == 1 ? "" : "s")}{authority}: {string.Join(", ", urls)}.{strength} "
            + "Ask about a specific claim and I'll trace it — source, corroboration, and what would change my mind.";
    }

    private static int CorroboratedEdges(CommandContext ctx, string subject)
    {
        FactStrengthStore? store = ctx.FactStrengths;
        if (store is null)
        {
            return 0;
        }

        // The trailing "|" keeps "cat" from matching keys for "cattle".
        string prefix = subject.Trim().ToLowerInvariant() + "|";
        int count = 0;
        foreach ((string key, FactStrengthStore.Entry entry) in store.All)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal) && entry.Sources >= 2)
            {
                count++;
            }
        }

        return count;
    }

    // --- shared artifact reads ---------------------------------------------

    /// <summary>
    /// Up to <see cref="MaxSources"/> distinct source URLs over the records: each record's
    /// own provenance URL first, else its article's source.
    /// </summary>
    private static IReadOnlyList<string> DistinctSourceUrls(CommandContext ctx, IReadOnlyList<Record> records)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var urls = new List<string>();
        foreach (Record record in records)
        {
            string? url = record.Provenance?.Url;
            if (string.IsNullOrWhiteSpace(url))
            {
                // The article lookup is only a fallback when the record's own provenance URL is
                // blank.
                url = ctx.Articles.Get(record.ArticleId)?.Source;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            if (seen.Add(url))
            {
                urls.Add(url);
            }

            // The cap is checked after every record, so scanning stops as soon as three distinct
            // URLs are held.
            if (urls.Count >= MaxSources)
            {
                break;
            }
        }

        return urls;
    }

    /// <summary>The strongest reliability among the sources, inferred from their URLs.</summary>
    private static byte MaxReliability(IReadOnlyList<string> urls)
    {
        byte best = 0;
        foreach (string url in urls)
        {
            byte r = SourceKindInfer.FromUrl(url).Reliability();
            if (r > best) best = r;
        }

        return best;
    }

    /// <summary>The subject the conversation is currently about: the resolved pronoun, else the newest named topic.</summary>
    private static string? CurrentSubject(Session session)
    {
        if (!string.IsNullOrWhiteSpace(session.LastResolvedSubject))
        {
            return session.LastResolvedSubject;
        }

        IReadOnlyList<string> topics = session.RecentTopics;
        return topics.Count > 0 ? topics[^1] : null;
    }

    // --- routing -----------------------------------------------------------

    /// <summary>
    /// A bare provenance phrase ("how do you know") routes here with no claim; a known
    /// lead followed by a claim passes the claim on. Longer leads are tried first, trailing
    /// punctuation ignored.
    /// </summary>
    private static string? Match(ILanguage language, string prompt)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lowered = trimmed.ToLowerInvariant();

        // An exact bare phrase yields an empty claim, which Handle turns into a report on the
        // current subject.
        foreach (string bare in language.ProvenanceQueryPhrases)
        {
            if (lowered.Equals(bare, StringComparison.Ordinal))
            {
                return string.Empty;
            }
        }

        // Longest lead first, so a longer lead isn't cut short by a shorter one that is its
        // prefix.
        foreach (string lead in OrderByLengthDesc(language.ProvenanceQueryLeads))
        {
            if (lowered.StartsWith(lead, StringComparison.Ordinal))
            {
                // The claim is sliced from the un-lowered text so its casing survives into the
                // reply; this assumes lowering keeps the string's length.
                string rest = trimmed[lead.Length..].Trim();
                // A lead with nothing after it doesn't match, and later, shorter leads are still
                // tried.
                if (rest.Length > 0)
                {
                    return rest;
                }
            }
        }

        return null;
    }

    private static IEnumerable<string> OrderByLengthDesc(IReadOnlyList<string> items)
    {
        List<string> ordered = items.ToList();
        ordered.Sort((a, b) => b.Length.CompareTo(a.Length));
        return ordered;
    }
}
