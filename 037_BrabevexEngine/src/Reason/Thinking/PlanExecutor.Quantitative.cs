/*
 * Answers quantitative sub-questions (travel time, required speed, reachable distance, and "how
 * hot is X" degree facts) by asking self-questions of the substrate for the missing operands and
 * then solving dimensionally. Quantities stated in the prompt seed a labelled pool. The rate and
 * length steps add quantities gathered by voting across ranked reliable articles, settled by value
 * clustering in Corroborate, with at most one research round that rebuilds the entity store and
 * n-gram oracle. A travel-time question that lacks one operand parks a PendingQuantity on the
 * session, which TryCompletePending solves on a later turn once the user supplies the missing
 * dimension.
 */
using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

// Quantitative sub-solve state, anchored substrate gather, self-question loops, and partial-travel offers.
public static partial class PlanExecutor
{
    // ―――― Quantitative questions ――――

    /// <summary>
    /// Solve a parsed quantitative shape symbolically: each operand is a
    /// self-question answered from the substrate, then QuantitativeSolver
    /// solves for the asked dimension. A travel-time question that is missing
    /// an operand parks a pending quantity and asks for it; any other miss
    /// declines to an empty paragraph.
    /// </summary>
    private static SubjectParagraph DispatchQuantitative(
        Context ctx,
        Session session,
        SubQuestion subq,
        Tracer tracer)
    {
        var lang         = ctx.Language;
        // The travel shape parser is tried first, and the language's general quantitative parser
        // only when it finds nothing. An empty rate self-question template turns the whole path
        // off.
        var shape        = TravelShapeBridge.FromPrompt(lang, subq.Prompt)
                           ?? lang.ParseQuantitativeQuestion(subq.Prompt);
        var empty        = new SubjectParagraph();
        if (shape is null || lang.RateSelfQuestionTemplate.Length == 0) return empty;

        if (shape.Frame == QuantFrame.DegreeFact)
            return DispatchDegreeFact(ctx, subq, shape, tracer);

        var qs      = new List<(string Question, string Answer)>();
        var pool    = new List<LabeledQuantity>();
        var sources = new List<string>();

        // Within each given phrase, quantities of the same dimension are summed first. For
        // example, "2 km and 500 m" becomes one length, and it is labelled with the noun for its
        // dimension.
        foreach (var given in shape.GivenPhrases ?? [])
            foreach (var quantity in SumByDimension(ParseGivenQuantities(lang, given)))
            {
                pool.Add(new LabeledQuantity(NounFor(lang, quantity.Dimension), quantity));
                tracer.Record(TraceKind.QaFactsGathered, "given: " + quantity.Display);
            }

        Dimension target;
        string noun;
        var derivedSuffix = string.Empty;
        switch (shape.Frame)
        {
            // Both gathers always run, even if the first fails, so PartialTravel knows which
            // operand it has and which one to ask for.
            case QuantFrame.DurationTravel:
            {
                target = Dimension.TimeDim;
                noun   = lang.TimeNoun;
                var haveRate   = GatherRateStep(ctx, shape, qs, pool, sources, tracer);
                var haveLength = GatherLengthStep(ctx, shape, qs, pool, sources, tracer);
                if (!haveRate || !haveLength)
                    return PartialTravel(ctx, session, shape, qs, pool, sources,
                                         haveRate, tracer);
                derivedSuffix = lang.TravelAssumptionSuffix(
                    lang.GerundOf(shape.Verb), shape.Verb,
                    lang.TravelGoalPhrase(shape.GoalKind, shape.TargetPhrase, shape.OriginPhrase));
                break;
            }
            // Only the length is gathered here, so the time must already be in the pool from the
            // prompt's given phrases, or else the solve declines.
            case QuantFrame.RequiredRate:
                target = Dimension.Speed;
                noun   = lang.SpeedNoun;
                if (!GatherLengthStep(ctx, shape, qs, pool, sources, tracer))
                    return empty;
                break;
            case QuantFrame.ReachableLength:
                target = Dimension.LengthDim;
                noun   = lang.DistanceNoun;
                if (!GatherRateStep(ctx, shape, qs, pool, sources, tracer))
                    return empty;
                break;
            default:
                return empty;
        }

        // Solve returns null when the pool's quantities cannot combine into the target dimension,
        // and the step then declines to an empty paragraph.
        var solved = QuantitativeSolver.Solve(target, pool);
        if (solved is null)
        {
            tracer.Record(TraceKind.EvalPartition,
                "quantitative: gathered quantities do not dimensionally solve to " +
                noun + " — declining");
            return empty;
        }

        tracer.Record(TraceKind.PlanStep,
            string.Format(CultureInfo.InvariantCulture,
                "quantitative: {0} = {1:G4} (SI)", solved.Expression, solved.Result.SiValue));

        // The head reads like "Time = distance / speed", using the solver's expression and the
        // capitalised noun.
        var head   = Capitalize(noun) + " = " + solved.Expression;
        var prose  = lang.RenderQuantitativeAnswer(qs, head, OperandsDisplay(solved),
                                          lang.HumanQuantity(target, solved.Result.SiValue),
                                          derivedSuffix);
        return BuildComputedParagraph(prose, sources);
    }


    private static SubjectParagraph PartialTravel(
        Context ctx,
        Session session,
        QuantitativeShape shape,
        List<(string Question, string Answer)> steps,
        List<LabeledQuantity> pool,
        List<string> sources,
        bool haveRate,
        Tracer tracer)
    {
        var lang = ctx.Language;
        // If neither gather succeeded, steps is empty and nothing is offered. There must be one
        // self-answered operand to report before asking for the other.
        if (pool.Count == 0 || steps.Count == 0)
            return new SubjectParagraph();

        var gerund      = lang.GerundOf(shape.Verb);
        var goalHead    = lang.TravelGoalPhrase(shape.GoalKind, shape.TargetPhrase, shape.OriginPhrase);
        Dimension missingDim;
        string noun, target;

        // A missing rate is asked for first. A missing length is asked for only when the rate was
        // found.
        if (!haveRate)
        {
            missingDim    = Dimension.Speed;
            noun          = lang.SpeedNoun;
            target        = gerund + " speed";
        }
        else
        {
            missingDim    = Dimension.LengthDim;
            noun          = lang.DistanceNoun;
            target        = "distance " + goalHead;
        }

        var lastStep = steps[^1];
        // The pool is copied, so the parked state no longer depends on this call's list. The
        // target is always time, because only the duration-travel frame reaches here.
        session.PendingQuantity = new PendingQuantity(
            Dimension.TimeDim, lang.TimeNoun,
            new List<LabeledQuantity>(pool),
            missingDim, noun,
            gerund, goalHead);

        tracer.Record(TraceKind.EvalPartition,
            $"quantitative: partial — have \"{lastStep.Answer}\", missing {target}; offering + asking");
        return BuildComputedParagraph(lang.RenderQuantitativeGap(lastStep.Question, lastStep.Answer, target), sources);
    }

    /// <summary>
    /// Complete a parked <see cref="PendingQuantity"/>: if the user's turn supplies
    /// a quantity in the missing dimension, extend the pool and solve. Returns the
    /// rendered assumption sentence, or <c>null</c> when the turn carries no such
    /// quantity or the completion doesn't solve.
    /// </summary>
    public static string? TryCompletePending(
        Context ctx,
        Session session,
        string prompt,
        Tracer tracer)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(session);
        System.ArgumentNullException.ThrowIfNull(prompt);
        System.ArgumentNullException.ThrowIfNull(tracer);

        var pending = session.PendingQuantity;
        if (pending is null) return null;
        var lang = ctx.Language;

        // Only the first quantity in the missing dimension counts. A turn with no such quantity
        // leaves the pending state parked for a later turn.
        var given = ParseGivenQuantities(lang, prompt)
            .FirstOrDefault(q => q.Dimension == pending.MissingDim);
        if (given is null) return null;

        var pool = new List<LabeledQuantity>(pending.Have)
        {
            new(pending.MissingNoun, given)
        };
        var solved = QuantitativeSolver.Solve(pending.TargetDim, pool);
        // The pending state is cleared before the result is checked, so a completion that fails to
        // solve is not tried again.
        session.PendingQuantity = null;
        if (solved is null) return null;

        tracer.Record(TraceKind.PlanStep,
            "quantitative: completed with user assumption " + given.Display);
        return lang.RenderQuantitativeAssumption(
            given.Display, pending.Gerund, pending.GoalPhrase,
            lang.HumanQuantity(pending.TargetDim, solved.Result.SiValue));
    }

    // Degree self-question ("How hot is lava?") → "Lava is 300 C."
    private static SubjectParagraph DispatchDegreeFact(
        Context ctx,
        SubQuestion subq,
        QuantitativeShape shape,
        Tracer tracer)
    {
        var lang = ctx.Language;
        tracer.Record(TraceKind.QaFactsGathered, "self-question: " + subq.Prompt);
        var degreeWord = lang.HeadWordOf(shape.DegreePhrase);
        // The target is searched first, then the gerund of the verb when there is one. For
        // example, a question about how fast something runs also searches "running".
        var topicSets = shape.Verb.Length > 0
            ? new[] { new[] { shape.Target }, new[] { lang.GerundOf(shape.Verb) } }
            : new[] { new[] { shape.Target } };
        var axisNoun = DegreeAxisResolver.Resolve(
            ctx.Vocab, ctx.Articles, shape.DegreePhrase, new[] { shape.Target });
        // The dimension comes first from the quantity that articles state right after the resolved
        // axis noun, and only otherwise from the language's mapping of the degree word.
        Dimension? axisDim = axisNoun is null ? null : DimensionOfAxisNoun(ctx, axisNoun);
        var dim = axisDim ?? lang.DegreeDimension(degreeWord);

        // The second round runs only after research stored something and the stores were rebuilt.
        // Without a researcher, a single pass is made.
        for (var round = 0; round < 2; round++)
        {
            (Quantity Quantity, string Source)? found = null;
            foreach (var topics in topicSets)
            {
                // With no known dimension no votes are collected, but the word-adjacent fallback
                // below still runs.
                if (!dim.HasValue) break;
                var votes = CollectQuantityVotes(ctx, topics, dim.Value,
                    axisNoun ?? string.Empty, null);
                if (votes.Count == 0) continue;
                found = Corroborate(votes, tracer).Answer;
                break;
            }

            // Fallback: the last quantity stated before the degree word, in a sentence that
            // mentions the target.
            if (!found.HasValue)
                found = FindQuantityBeforeWord(ctx, new[] { shape.Target }, degreeWord);
            if (found is { } hit)
            {
                var prose = string.Format(CultureInfo.InvariantCulture, lang.DegreeFactTemplate,
                    Capitalize(shape.TargetPhrase),
                    lang.HumanQuantity(hit.Quantity.Dimension, hit.Quantity.SiValue));
                tracer.Record(TraceKind.PlanStep,
                    $"degree-fact: {hit.Quantity.Display} " + $"(from {hit.Source})");
                return BuildComputedParagraph(prose, new[] { hit.Source });
            }

            if (round > 0 || ctx.AutoResearcher is null) break;
            tracer.Record(TraceKind.EvalPartition,
                "self-question gap → researching \"" + shape.Target + "\"");
            if (ctx.AutoResearcher.Research(shape.Target, subq.Prompt, tracer) == 0) break;
            ctx.Maintenance?.RebuildEntityStore();
            ctx.Maintenance?.RebuildNgramOracle();
        }

        return new SubjectParagraph();
    }

    /// <summary>
    /// The dimension of the first quantity a reliable article states right after
    /// <paramref name="axisNoun"/>, or null when none does.
    /// </summary>
    private static Dimension? DimensionOfAxisNoun(Context ctx, string axisNoun)
    {
        // Only reliable articles are read, and only their first 40 raw entries. The first
        // extracted quantity that follows the axis noun sets the dimension.
        if (axisNoun.Length == 0) return null;
        foreach (var a in ctx.Articles.All)
        {
            if (SourceKindInfer.FromUrl(a.Source).Reliability() < ReliabilityFloor)
                continue;
            var raws = ctx.RawSentences.GetRawSentences(a);
            if (raws is null) continue;
            foreach (var raw in raws.Take(40))
            foreach (var sentence in ctx.Language.SplitSentences(raw))
            {
                var tail = TextFromWord(sentence, axisNoun);
                if (tail is null) continue;
                var q = QuantityExtractor.Extract(ctx.Language, tail).FirstOrDefault();
                if (q is not null) return q.Dimension;
            }
        }
        return null;
    }

    /// <summary>Self-question for the traveller's speed; adds the answer to the pool.</summary>
    private static bool GatherRateStep(
        Context ctx,
        QuantitativeShape shape,
        List<(string Question, string Answer)> steps,
        List<LabeledQuantity> pool,
        List<string> sources,
        Tracer tracer)
    {
        var lang     = ctx.Language;
        var gerund   = lang.GerundOf(shape.Verb);
        var hasAgent = shape.Agent.Length > 0;
        var question = string.Format(CultureInfo.InvariantCulture,
            hasAgent ? lang.RateSelfQuestionTemplate : lang.RateSelfQuestionNoAgentTemplate,
            gerund, shape.Agent);
        tracer.Record(TraceKind.QaFactsGathered, "self-question: " + question);
        // With an agent, the agent alone is searched first. Then the gerund is searched, with only
        // sentences that name the agent counting. With no agent, the gerund alone is searched.
        var groups = hasAgent
            ? new[]
            {
                new TopicGroup(new[] { shape.Agent }),
                new TopicGroup(new[] { gerund }, new[] { shape.Agent }),
            }
            : new[] { new TopicGroup(new[] { gerund }) };
        var rate = GatherQuantity(ctx, groups, Dimension.Speed, lang.SpeedNoun,
            $"{shape.Agent} {gerund} {lang.SpeedNoun}".Trim(), question, tracer);
        // A zero or negative rate counts as missing, just like no rate at all.
        if (rate is null || rate.Value.Quantity.SiValue <= 0)
        {
            tracer.Record(TraceKind.EvalPartition, "quantitative: missing rate — declining");
            return false;
        }
        steps.Add((question, rate.Value.Quantity.Display));
        pool.Add(new LabeledQuantity(lang.SpeedNoun, rate.Value.Quantity));
        sources.Add(rate.Value.Source);
        return true;
    }

    /// <summary>
    /// Self-question for the travelled distance. Tries an inferred origin first when the
    /// question names none, then a coordinates-based compute for from–to trips, then the
    /// stated-fact gather.
    /// </summary>
    private static bool GatherLengthStep(
        Context ctx,
        QuantitativeShape shape,
        List<(string Question, string Answer)> steps,
        List<LabeledQuantity> pool,
        List<string> sources,
        Tracer tracer)
    {
        var lang = ctx.Language;
        // An inferred origin is tried only when the question names neither a goal kind nor an
        // origin.
        if (shape.GoalKind == default && shape.Origin.Length == 0 &&
            TryInferredOriginGather(ctx, shape, steps, pool, sources, tracer))
            return true;

        var question = lang.LengthSelfQuestion(shape.GoalKind, shape.TargetPhrase, shape.OriginPhrase);
        tracer.Record(TraceKind.QaFactsGathered, "self-question: " + question);
        var groups = shape.GoalKind == TravelGoalKind.FromTo
            ? new[]
            {
                new TopicGroup(new[] { shape.Target }, new[] { shape.Origin, shape.Target }),
                new TopicGroup(new[] { shape.Origin }, new[] { shape.Origin, shape.Target }),
            }
            : new[] { new TopicGroup(new[] { shape.Target }) };
        var axisNoun = lang.TravelAxisNoun(shape.GoalKind);

        // A coordinate-based length needs a from–to trip with both endpoints named and a filler
        // wired. A computed length adds no source to the list.
        if (shape.GoalKind == TravelGoalKind.FromTo &&
            ctx.ComputeGap is { } filler &&
            shape.Origin.Length > 0 && shape.Target.Length > 0)
        {
            var computed = TryComputeGap(filler, Dimension.LengthDim,
                new[] { shape.Origin, shape.Target }, tracer);
            if (computed is not null)
            {
                tracer.Record(TraceKind.PlanStep,
                    string.Format(CultureInfo.InvariantCulture,
                        "self-answer: {0} (computed — built a tool from the endpoints' coordinates)",
                        computed.Display));
                steps.Add((question, computed.Display));
                pool.Add(new LabeledQuantity(axisNoun, computed));
                return true;
            }
        }

        var length = GatherQuantity(ctx, groups, Dimension.LengthDim, axisNoun,
            shape.Target, question, tracer);
        if (length is null)
        {
            tracer.Record(TraceKind.EvalPartition, "quantitative: missing length — declining");
            return false;
        }
        steps.Add((question, length.Value.Quantity.Display));
        pool.Add(new LabeledQuantity(axisNoun, length.Value.Quantity));
        sources.Add(length.Value.Source);
        return true;
    }

    private static Quantity? TryComputeGap(
        IComputeGapFiller filler,
        Dimension target,
        string[] entities,
        Tracer tracer)
    {
        // Any exception from the filler is traced and turned into null, so the step goes on to the
        // stated-fact gather.
        try
        {
            return filler.Compute(target, entities);
        }
        catch (Exception ex)
        {
            tracer.Record(TraceKind.EvalPartition,
                $"compute-gap filler failed ({ex.GetType().Name}: {ex.Message})" +
                " — falling back to the stated-fact gather");
            return null;
        }
    }

    /// <summary>
    /// When the question names no origin, take the places the traveller is known to be
    /// located at and look for a stated separation between such a place and the target.
    /// </summary>
    private static bool TryInferredOriginGather(
        Context ctx,
        QuantitativeShape shape,
        List<(string Question, string Answer)> steps,
        List<LabeledQuantity> pool,
        List<string> sources,
        Tracer tracer)
    {
        var lang  = ctx.Language;
        // A missing or first/second-person agent ("you", "I") is replaced by the language's
        // generic person noun.
        var agent = shape.Agent.Length == 0 || lang.IsFirstOrSecondPersonPron(shape.Agent)
            ? lang.GenericPersonNoun
            : shape.Agent;
        if (agent.Length == 0) return false;

        // Candidate origins are tried from most to least often recorded. The first one with any
        // separation vote wins, and an origin equal to the target is skipped.
        foreach (var origin in AgentLocations(ctx, agent))
        {
            if (string.Equals(origin, shape.Target, StringComparison.OrdinalIgnoreCase))
                continue;
            var votes = CollectSeparationVotes(ctx, shape.Target, origin, lang.DistanceNoun);
            if (votes.Count == 0) continue;

            var (best, corroboration) = Corroborate(votes, tracer);
            tracer.Record(TraceKind.QaFactsGathered,
                $"inferred origin: \"{origin}\" — the {agent} is " +
                "located there and the sources state its separation from " + shape.Target);
            var question = lang.LengthSelfQuestion(TravelGoalKind.FromTo, shape.TargetPhrase, origin);
            tracer.Record(TraceKind.QaFactsGathered, "self-question: " + question);
            tracer.Record(TraceKind.PlanStep,
                string.Format(CultureInfo.InvariantCulture,
                    "self-answer: {0} (from {1}; {2})",
                    best.Quantity.Display, best.Source,
                    corroboration >= 2
                        ? $"{corroboration} sources agree"
                        : "single source, uncorroborated"));
            steps.Add((question, best.Quantity.Display));
            pool.Add(new LabeledQuantity(lang.DistanceNoun, best.Quantity));
            sources.Add(best.Source);
            return true;
        }
        return false;
    }

    private static List<(Quantity Q, string Source, byte Rel, int Sentences)> CollectSeparationVotes(
        Context ctx,
        string target,
        string origin,
        string axisNoun)
    {
        var votes = new List<(Quantity Q, string Source, byte Rel, int Sentences)>();
        // Each article gives at most one vote: the first sentence that mentions the origin and
        // states a length, either after the axis noun or just before a connector that leads to the
        // origin.
        foreach (var (article, _, rel) in RankedArticles(ctx, new[] { target }))
        {
            var raws = ctx.RawSentences.GetRawSentences(article);
            if (raws is null) continue;
            Quantity? found = null;
            foreach (var raw in raws)
            {
                if (found is not null) break;
                foreach (var sentence in ctx.Language.SplitSentences(raw))
                {
                    if (!MentionsWord(sentence, origin)) continue;
                    found = AnchoredLength(ctx, sentence, axisNoun)
                            ?? LengthAdjacentToMention(ctx, sentence, origin);
                    if (found is not null) break;
                }
            }
            if (found is not null)
                votes.Add((found, article.Source, rel, article.SentenceCount));
        }
        return votes;
    }

    private static Quantity? AnchoredLength(Context ctx, string sentence, string axisNoun)
    {
        var tail = TextFromWord(sentence, axisNoun);
        if (tail is null) return null;
        return QuantityExtractor.Extract(ctx.Language, tail)
            .FirstOrDefault(q => q.Dimension == Dimension.LengthDim);
    }

    /// <summary>
    /// A length stated just before a separation connector that precedes the origin
    /// ("… 40 km from the coast").
    /// </summary>
    private static Quantity? LengthAdjacentToMention(Context ctx, string sentence, string origin)
    {
        var connectors = ctx.Language.SeparationConnectors;
        if (connectors.Count == 0) return null;
        var tail = TextFromWord(sentence, origin) ?? TextFromWord(sentence, origin + "s");
        if (tail is null) return null;
        // For example, with "the" as a value determiner and "from" as a connector, "The town lies
        // 40 km from the coast" for origin "coast" steps back past "the" to "from". It then
        // extracts from the up-to-four words before it, "town lies 40 km", and returns 40 km.
        var words = sentence[..^tail.Length].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3) return null;
        var at = words.Length - 1;
        if (ctx.Language.ValueDeterminers.Contains(words[at].ToLowerInvariant()))
            at--;
        // at < 2 requires at least two words before the connector to hold a number and its unit.
        if (at < 2 || !connectors.Contains(words[at].ToLowerInvariant()))
            return null;
        var before = string.Join(' ', words[Math.Max(0, at - 4)..at]);
        return QuantityExtractor.Extract(ctx.Language, before)
            .LastOrDefault(q => q.Dimension == Dimension.LengthDim);
    }

    /// <summary>Up to five places the agent is most often recorded as located at.</summary>
    private static List<string> AgentLocations(Context ctx, string agent)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // The agent and its simple plural forms are each expanded to candidate keys, and
        // duplicates are dropped, so no key is queried twice.
        var keys = new[] { agent, agent + "s", agent + "es" }
            .SelectMany(s => ReasonerKeys.CandidateKeys(
                s, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle))
            .Distinct();
        foreach (var key in keys)
        foreach (var record in GrammarReasoner.QueryLocations(
                     ctx.GrammarTriples, ctx.Vocab, ctx.Language, key, null, null, true))
        {
            if (record.Obj is null) continue;
            var place = record.Obj.Surface.ToLowerInvariant();
            if (place.Length == 0) continue;
            counts[place] = counts.GetValueOrDefault(place) + 1;
        }
        return counts
            .OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// Parses the vocalised given phrase back into quantities. Number words
    /// ("seven hundred km") are converted to digits first so the extractor sees them.
    /// </summary>
    private static IEnumerable<Quantity> ParseGivenQuantities(
        ILanguage lang, string phrase)
    {
        // Consecutive number words are combined into one value. "seven hundred km" becomes
        // "700 km".
        var parts = new List<string>();
        // Consecutive number words are folded into one value. Take "two thousand five hundred":
        // two gives current 2, thousand gives total 2000, five gives current 5, hundred gives 500,
        // for 2500 in all. The first non-number word flushes the value as digits.
        double total = 0, current = 0;
        var inNumber = false;
        foreach (var w in phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (lang.NumberWordValue(w) is { } v)
            {
                var n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // A word of 1000 or more scales the running part into the total. "hundred"
                // multiplies the running part, and a bare "hundred" counts as 100. Smaller words
                // add.
                if (n >= 1000) { total += (current == 0 ? 1 : current) * n; current = 0; }
                else if (n == 100) current = (current == 0 ? 1 : current) * n;
                else current += n;
                inNumber = true;
                continue;
            }
            if (inNumber)
            {
                parts.Add((total + current).ToString(CultureInfo.InvariantCulture));
                total = 0; current = 0; inNumber = false;
            }
            parts.Add(w);
        }
        if (inNumber) parts.Add((total + current).ToString(CultureInfo.InvariantCulture));
        var canonical = string.Join(' ', parts);
        return QuantityExtractor.Extract(lang, canonical);
    }

    /// <summary>
    /// Sums quantities of the same dimension into one total, expressed in the unit of
    /// the largest contributor. Dimensions are yielded in first-seen order.
    /// </summary>
    private static IEnumerable<Quantity> SumByDimension(IEnumerable<Quantity> quantities)
    {
        // For example, 2 km and 500 m give an SI sum of 2500. The larger contributor, 2 km, fixes
        // the unit, with a scale of 2000/2 = 1000, so the result is 2.5 km. If UnitSystem.From
        // gives null, the larger contributor alone is returned.
        var byDim = new System.Collections.Generic.Dictionary<
            Dimension, (double Si, Quantity First)>();
        var order = new List<Dimension>();
        foreach (var q in quantities)
        {
            if (byDim.TryGetValue(q.Dimension, out var acc))
            {
                var larger = Math.Abs(q.SiValue) > Math.Abs(acc.First.SiValue) ? q : acc.First;
                byDim[q.Dimension] = (acc.Si + q.SiValue, larger);
            }
            else
            {
                byDim[q.Dimension] = (q.SiValue, q);
                order.Add(q.Dimension);
            }
        }
        foreach (var d in order)
        {
            var (si, first) = byDim[d];
            var summary = UnitSystem.From(si / (first.SiValue / first.Value), first.Unit)
                          ?? first;
            yield return summary;
        }
    }

    private static string NounFor(ILanguage lang, Dimension dim) =>
        dim == Dimension.TimeDim ? lang.TimeNoun :
        dim == Dimension.LengthDim    ? lang.DistanceNoun :
        dim == Dimension.Speed   ? lang.SpeedNoun : dim.ToString();

    /// <summary>
    /// Renders the solved operands. A rate paired with a distance is re-expressed
    /// in the distance's unit per hour so both operands share one unit base.
    /// </summary>
    private static string OperandsDisplay(SolveResult solved)
    {
        // A single-operand solution shows just that operand.
        if (solved.B is null)
            return solved.A.Quantity.Display;
        var a = solved.A.Quantity;
        var b = solved.B.Quantity;
        // Speed is re-expressed in the distance's unit per hour whichever side it is on, so a
        // distance in km pairs with a rate in km/h.
        if (a.Dimension == Dimension.LengthDim && b.Dimension == Dimension.Speed)
            b = HarmonizeRateUnit(b, a);
        else if (b.Dimension == Dimension.LengthDim && a.Dimension == Dimension.Speed)
            a = HarmonizeRateUnit(a, b);
        return $"{a.Display} {solved.Op} {b.Display}";
    }

    /// <summary>Upper-cases the first character.</summary>
    private static string Capitalize(string s)
    {
        if (s.Length == 0) return s;
        var first = char.ToUpperInvariant(s[0]);
        return first + s[1..];
    }

    /// <summary>
    /// Wrap a computed sentence as a quantitative SubjectParagraph for the
    /// plan executor.
    /// </summary>
    private static SubjectParagraph BuildComputedParagraph(
        string prose,
        IReadOnlyList<string> sources)
    {
        // A computed paragraph always has one sentence and one matching line shaped
        // "quantitative", with duplicate sources dropped.
        var para = new SubjectParagraph { Emitted = 1 };
        para.Sentences.Add(prose);
        para.Lines.Add(new ComposedLine
        {
            Shape = "quantitative", Verify = "computed", Sentence = prose,
        });
        foreach (var src in sources)
            if (!para.Sources.Contains(src)) para.Sources.Add(src);
        return para;
    }

    private static (Quantity Quantity, string Source)? FindQuantityBeforeWord(
        Context ctx,
        IReadOnlyList<string> topicTokens,
        string word)
    {
        // Only reliable articles whose subject surface contains a topic word are read, and only
        // their first 12 raw entries. The sentence must also mention a topic word.
        foreach (var a in ctx.Articles.All)
        {
            if (SourceKindInfer.FromUrl(a.Source).Reliability() < ReliabilityFloor)
                continue;
            var surfWords = ctx.Vocab.Surface(a.Subject.SurfaceId).ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!topicTokens.Any(t => t.Length > 0 && surfWords.Contains(t)))
                continue;
            var rawOnArticle = ctx.RawSentences.GetRawSentences(a);
            if (rawOnArticle is null) continue;
            foreach (var raw in rawOnArticle.Take(12))
            foreach (var sentence in ctx.Language.SplitSentences(raw))
            {
                if (!topicTokens.Any(t => t.Length > 0 && MentionsWord(sentence, t)))
                    continue;
                var tail = TextFromWord(sentence, word);
                if (tail is null)
                    continue;
                // The head is the sentence text before the degree word. Its last quantity is the
                // one closest to the word.
                var head       = sentence[..^tail.Length];
                var quantities = QuantityExtractor.Extract(ctx.Language, head);
                if (quantities.Count > 0)
                    return (quantities[^1], a.Source);
            }
        }

        return null;
    }

    /// <summary>
    /// Re-expresses a rate in the distance's unit per hour (e.g. km/h against km).
    /// Any other combination is returned unchanged.
    /// </summary>
    private static Quantity HarmonizeRateUnit(Quantity rate, Quantity distance)
    {
        var target = distance.Unit + "/h";
        // The new value is the SI value divided by the target unit's factor. If "km/h" resolves
        // with a factor of 1000/3600, a rate of 20 m/s becomes 72 km/h. A target that does not
        // resolve to a speed leaves the rate unchanged.
        if (target == rate.Unit) return rate;
        var resolved = UnitSystem.Resolve(target);
        if (resolved is null || resolved.Value.Dim != Dimension.Speed ||
            rate.Dimension != Dimension.Speed)
            return rate;
        return new Quantity(
            rate.SiValue / resolved.Value.Factor,
            target, Dimension.Speed, rate.SiValue);
    }

    /// <summary>
    /// One self-question cycle for a dimension: gather that dimension's
    /// quantities from the substrate per topic group, and when nothing (or only a
    /// single source) turned up, research the topic once and re-collect.
    /// Null until the substrate knows the requested quantity.
    /// </summary>
    private static (Quantity Quantity, string Source)? GatherQuantity(
        Context ctx,
        IReadOnlyList<TopicGroup> topicGroups,
        Dimension targetDim,
        string axisNoun,
        string researchTopic,
        string gapOrigin,
        Tracer tracer,
        bool anchoredOnly = false)
    {
        (Quantity Quantity, string Source)? thin = null;
        // In each round only the first topic group that yields votes is used. A result backed by
        // two or more sources returns at once. A single-source result in the first round, with a
        // researcher available, is held as thin and triggers research, while the second round
        // accepts whatever it finds. If research stores nothing, the thin result is returned.
        for (var round = 0; round < 2; round++)
        {
            foreach (var group in topicGroups)
            {
                var votes = CollectQuantityVotes(ctx, group.Topics, targetDim, axisNoun, group.MustMention, anchoredOnly: anchoredOnly);
                if (votes.Count == 0) continue;
                var (best, corroboration) = Corroborate(votes, tracer);
                if (corroboration >= 2 || round > 0 || ctx.AutoResearcher is null)
                {
                    tracer.Record(TraceKind.PlanStep,
                        string.Format(CultureInfo.InvariantCulture,
                            "self-answer: {0} (from {1}; {2})",
                            best.Quantity.Display, best.Source,
                            corroboration >= 2
                                ? $"{corroboration} sources agree"
                                : "single source, uncorroborated"));
                    return best;
                }
                thin = best;
                break;
            }
            if (round > 0 || ctx.AutoResearcher is null) break;
            tracer.Record(TraceKind.EvalPartition, thin is null
                ? "self-question gap → researching \"" + researchTopic + "\""
                : "single-source fact → researching \"" + researchTopic + "\" for corroboration");
            var stored = ctx.AutoResearcher.Research(
                researchTopic, gapOrigin, tracer);
            if (stored == 0) break;
            ctx.Maintenance?.RebuildEntityStore();
            ctx.Maintenance?.RebuildNgramOracle();
        }
        if (thin is { } t)
            tracer.Record(TraceKind.PlanStep,
                string.Format(CultureInfo.InvariantCulture,
                    "self-answer: {0} (from {1}; single source, research added no corroboration)",
                    t.Quantity.Display, t.Source));
        return thin;
    }

    /// <summary>
    /// Number sense over multi-source reads: votes sorted by value are grouped into
    /// clusters of agreeing values (each within 50% above the previous one). The cluster
    /// with the most distinct sources wins, then the one with the richest article, then
    /// the highest summed reliability; other clusters are traced as rejected outliers.
    /// The answer is the winning cluster's most reliable vote; the count is the
    /// cluster's distinct sources.
    /// </summary>
    private static (
        (Quantity Quantity, string Source) Answer,
        int CorroborationCount) Corroborate(
        List<(Quantity Q, string Source, byte Rel, int Sentences)> votes,
        Tracer tracer)
    {
        // Votes are sorted ascending and chained: a value joins the current cluster if it is at
        // most 1.5 times the cluster's last value. For example, 100, 120, 200 and 210 give [100,
        // 120] (120 ≤ 150) and [200, 210], because 200 exceeds 180.
        var ordered = votes
            .OrderBy(v => v.Q.SiValue)
            .ToList();
        var clusters = new List<List<(Quantity Q, string Source, byte Rel, int Sentences)>>();
        foreach (var v in ordered)
        {
            var cluster = clusters.Count > 0 ? clusters[^1] : null;
            if (cluster is not null && v.Q.SiValue <= cluster[^1].Q.SiValue * 1.5)
                cluster.Add(v);
            else
                clusters.Add([v]);
        }
        // The winner is the cluster with the most distinct sources, then the one with the largest
        // single article, then the one with the highest summed reliability. First breaks any
        // remaining tie in favour of the lower-valued cluster, since the clusters were built in
        // ascending order.
        var best = clusters
            .OrderByDescending(c => c.Select(v => v.Source).Distinct().Count())
            .ThenByDescending(c => c.Max(v => v.Sentences))
            .ThenByDescending(c => c.Sum(v => (int)v.Rel))
            .First();
        if (clusters.Count > 1)
        {
            var outliers = clusters
                .Where(c => c != best)
                .SelectMany(c => c)
                .Select(v => v.Q.Display);
            tracer.Record(TraceKind.EvalPartition,
                string.Format(CultureInfo.InvariantCulture,
                    "corroboration: rejected outlier value(s) [{0}]", string.Join(", ", outliers)));
        }
        // The stable sort means that among equally reliable votes, the lowest value in the winning
        // cluster is chosen.
        var chosen = best.OrderByDescending(v => v.Rel).First();
        var corroboration = best.Select(v => v.Source).Distinct().Count();
        return ((chosen.Q, chosen.Source), corroboration);
    }

    private static List<(Quantity Quantity, string Source, byte Reliability, int Sentences)> CollectQuantityVotes(
        Context ctx,
        IReadOnlyList<string> topicTokens,
        Dimension targetDim,
        string axisNoun,
        IReadOnlyList<string>? mustMention,
        bool anchoredOnly = false)
    {
        var votes = new List<(Quantity Q, string Source, byte Rel, int Sentences)>();

        // Already-converted quantities of the target dimension from the quantity store
        // win outright when any are reliable enough.
        if (ctx.QuantityFacts is { } facts)
        {
            // A dimension matches when its length, time and mass exponents all match. Any reliable
            // store hit returns straight away, and no articles are scanned.
            foreach (var (_, qe) in facts.ForTopics(topicTokens))
            {
                if (qe.Reliability < ReliabilityFloor) continue;
                if (qe.Length != targetDim.Length ||
                    qe.Time   != targetDim.Time   || qe.Mass != targetDim.Mass)
                    continue;
                votes.Add((new Quantity(qe.Value, qe.Unit,
                    new Dimension(qe.Length, qe.Time, qe.Mass), qe.SiValue),
                    qe.Source, qe.Reliability, qe.SentenceCount));
            }
            if (votes.Count > 0) return votes;
        }

        // Pass 1 — anchored: the measured expression in a sentence that
        // actually uses the asked noun ("He drove at 60 mph").
        foreach (var (article, _, rel) in RankedArticles(ctx, topicTokens))
        {
            // Pass 1 looks only at text from the axis noun onward in each sentence, giving at most
            // one vote per article.
            var q = FirstQuantityInArticle(ctx, article, targetDim, axisNoun,
                mustMention, anchored: true);
            if (q is not null) votes.Add((q, article.Source, rel, article.SentenceCount));
        }

        // Pass 2 runs only when pass 1 found nothing, an axis noun exists and the caller did not
        // ask for anchored results only.
        if (votes.Count > 0 || axisNoun.Length == 0 || anchoredOnly) return votes;

        // Pass 2 — unanchored: any quantity of the target dimension in a sentence
        // that mentions one of the required words (or the topic tokens).
        var clauseMustMention = mustMention ?? topicTokens;
        foreach (var (article, _, rel) in RankedArticles(ctx, topicTokens))
        {
            var q = FirstQuantityInArticle(ctx, article, targetDim, axisNoun,
                mustMention, anchored: false,
                unanchoredMustMention: clauseMustMention);
            if (q is not null) votes.Add((q, article.Source, rel, article.SentenceCount));
        }
        return votes;
    }

    // Articles from sources with reliability of at least 80 whose subject surface
    // contains one of the topic tokens.
    private static List<(Substrate.Article Article, bool Anchored, byte Rel)> RankedArticles(
        Context ctx, IReadOnlyList<string> topicTokens)
    {
        // An article qualifies when its source reliability reaches the floor and some word of its
        // subject surface equals a topic token. It is anchored when the whole surface equals one.
        // For topic "paris", a "paris" article is anchored and a "paris metro" article is not.
        var wanted = topicTokens.Where(t => t.Length > 0)
                                .Select(t => t.ToLowerInvariant()).ToList();
        var pool = new List<(Substrate.Article Article, bool Anchored, byte Rel)>();
        if (wanted.Count == 0) return pool;
        foreach (var candidate in ctx.Articles.All)
        {
            var rel = SourceKindInfer.FromUrl(candidate.Source).Reliability();
            if (rel < ReliabilityFloor) continue;
            var surf = ctx.Vocab.Surface(candidate.Subject.SurfaceId).ToLowerInvariant();
            var surfWords = surf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!wanted.Any(t => surfWords.Contains(t))) continue;
            var anchored = wanted.Any(t => string.Equals(t, surf, StringComparison.Ordinal));
            pool.Add((candidate, anchored, rel));
        }
        // Anchored articles outrank unanchored surface-word hits; ties break
        // toward the more reliable, then the richer (more sentences) source.
        pool.Sort((a, b) =>
        {
            var c = b.Anchored.CompareTo(a.Anchored);
            if (c != 0) return c;
            c = b.Rel.CompareTo(a.Rel);
            return c == 0 ? b.Article.SentenceCount.CompareTo(a.Article.SentenceCount) : c;
        });
        return pool;
    }

    private static Quantity? FirstQuantityInArticle(
        Context ctx,
        Substrate.Article article,
        Dimension? targetDim,
        string axisNoun,
        IReadOnlyList<string>? mustMention,
        bool anchored,
        IReadOnlyList<string>? unanchoredMustMention = null)
    {
        var raws = ctx.RawSentences.GetRawSentences(article);
        if (raws is null) return null;
        foreach (var raw in raws)
        foreach (var sentence in ctx.Language.SplitSentences(raw))
        {
            // mustMention applies in both passes. The unanchored list adds a second required
            // mention only when not anchored.
            if (mustMention is not null &&
                !mustMention.Any(w => w.Length > 0 && MentionsWord(sentence, w)))
                continue;
            if (!anchored &&
                unanchoredMustMention is not null &&
                !unanchoredMustMention.Any(w => w.Length > 0 && MentionsWord(sentence, w)))
                continue;
            // Anchored scanning reads only from the axis noun onward, and it skips sentences that
            // lack that noun. The first quantity of the wanted dimension is returned, or any first
            // quantity when no dimension is given.
            var tail = anchored && axisNoun.Length > 0
                       ? TextFromWord(sentence, axisNoun)
                       : sentence;
            if (tail is null) continue;
            foreach (var q in QuantityExtractor.Extract(ctx.Language, tail))
                if (targetDim is null || q.Dimension == targetDim.Value)
                    return q;
        }
        return null;
    }

    /// <summary>
    /// The first (optionally dimensioned) quantity in the ranked topic articles:
    /// first anchored after <paramref name="axisNoun"/>, then anywhere in a sentence.
    /// </summary>
    private static (Quantity Quantity, string Source)? FindQuantityInSubstrate(
        Context ctx,
        IReadOnlyList<string> topicTokens,
        Dimension? targetDim,
        string axisNoun,
        IReadOnlyList<string>? mustMention = null)
    {
        var ranked = RankedArticles(ctx, topicTokens);
        // An anchored pass over all ranked articles comes before any unanchored pass, so an
        // anchored hit in a lower-ranked article beats an unanchored hit in a higher-ranked one.
        foreach (var (article, _, _) in ranked)
        {
            var q = FirstQuantityInArticle(ctx, article, targetDim, axisNoun,
                mustMention, anchored: true);
            if (q is not null) return (q, article.Source);
        }
        if (axisNoun.Length == 0) return null;
        foreach (var (article, _, _) in ranked)
        {
            var q = FirstQuantityInArticle(ctx, article, targetDim, axisNoun,
                mustMention, anchored: false);
            if (q is not null) return (q, article.Source);
        }
        return null;
    }

    /// <summary>
    /// Simple plurals also match: "river" matches "rivers", and "bus" matches "buses".
    /// </summary>
    private static bool MentionsWord(string text, string word) =>
        TextFromWord(text, word) is not null ||
        TextFromWord(text, word + "s") is not null ||
        TextFromWord(text, word + "es") is not null;

    private static string? TextFromWord(string text, string word)
    {
        // The word is compared ordinally with the lower-cased text, so it only matches if given in
        // lower case. The match must stand alone: "speed" does not match inside "airspeed", but
        // "top speed: 50 km/h" returns "speed: 50 km/h" in its original case.
        var lower = text.ToLowerInvariant();
        var idx = lower.IndexOf(word, StringComparison.Ordinal);
        while (idx >= 0)
        {
            var leftOk  = idx == 0 || !char.IsLetterOrDigit(lower[idx - 1]);
            var after   = idx + word.Length;
            var rightOk = after >= lower.Length || !char.IsLetterOrDigit(lower[after]);
            if (leftOk && rightOk) return text[idx..];
            idx = lower.IndexOf(word, idx + 1, StringComparison.Ordinal);
        }
        return null;
    }
}
