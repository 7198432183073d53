using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Brabevex.Engine.Language;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// A stateless, deterministic front for <see cref="SituationModel"/>: turns an
/// arithmetic-word-problem prompt into a structured situation — the quantities it
/// states, the agents it names, and the unknown it asks for — or declines, so the
/// caller can fall through to the normal path. No model call, no network: a prompt
/// whose number language the recognizer does not cover parses to an empty situation
/// rather than a guess.
/// </summary>
public static partial class SituationExtractor
{
    /// <summary>
    /// Builds a <see cref="SituationModel"/> from <paramref name="prompt"/> using
    /// <paramref name="language"/>'s number-word and unit-role recognizers. A prompt the
    /// recognizer does not cover declines (returns an empty model) rather than guessing.
    /// When <paramref name="vocab"/> is supplied the model carries it, so the situation's
    /// quantity/agent/unknown vocabulary can be recognised downstream.
    /// </summary>
    public static SituationModel TryBuild(ILanguage language, string prompt, Vocab.Vocab? vocab = null, IKindEvidence? kindEvidence = null)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);

        SituationModel model = new(prompt, vocab);
        // An empty prompt has no situation.
        if (prompt.Length == 0)
        {
            return model;
        }

        List<int> quantityTokenPos;
        List<string> tokens = Tokenize(prompt, out List<int> sentenceIds, out List<bool> clauseBreaks);
        // Ratio mode is set for the whole prompt when any token is a ratio marker; only then is a
        // "2:3" token read as two ratio parts rather than a clock time.
        bool ratioMode = false;
        foreach (string t in tokens)
        {
            if (language.IsRatioMarker(t))
            {
                ratioMode = true;
                break;
            }
        }
        // quantityTokenPos runs parallel to model.Quantities: entry k is the token index where
        // quantity k was read. Every later pass indexes both lists with the same k.
        quantityTokenPos = [];
        // The passes run in this order on purpose. Quantities come first, because entity and
        // unknown extraction read their unit phrases. The relation reader needs the token
        // positions, and the refinement passes below read what the earlier ones wrote.
        ExtractQuantities(language, tokens, model, quantityTokenPos, ratioMode, sentenceIds);
        ExtractEntities(language, tokens, model);
        ExtractUnknown(language, prompt, tokens, model);
        // The clock-span pass runs after relation reading and adds its duration at the end of
        // Quantities. It does not Track that quantity, so Quantities can become longer than
        // quantityTokenPos. Later passes that use token positions stop at the shorter of the two
        // lists.
        ParseRelationReader.Extract(language, tokens, sentenceIds, clauseBreaks, quantityTokenPos, model);
        // "from 3:45 pm to 5:30 pm": the clock difference becomes an anonymous duration quantity.
        ApplyClockSpan(language, tokens, quantityTokenPos, model);
        // "WIDE by LONG by HIGH": adjacent linked quantities get per-slot axis roles.
        ApplyDimensionChain(language, tokens, quantityTokenPos, model);
        // A daypart per-unit ("a day") becomes the quantity's recurrence period.
        ApplyDaypartFold(language, model);
        // "$50/h", "30kg/m": a single-token symbol rate gets its goal and per units.
        ApplyRateAbbreviation(language, model);
        // A scale factor followed by an aggregator quantifier in its own sentence is marked aggregate.
        ApplyScaleAggregateBinding(tokens, sentenceIds, quantityTokenPos, model);
        // A collective-numeral per-unit ("two dozen") becomes a divisor count.
        ApplyCollectiveDenominator(language, model);
        // Quantities of the one earlier sentence that mentions a goal word are marked as the asked event.
        ApplyAskEventBinding(language, tokens, sentenceIds, model);
        // A question naming a kind every referent is known to belong to asks an aggregate.
        ApplyHypernymAggregateGoal(language, model, kindEvidence);
        // Two referents around a comparative particle in the question name a difference goal.
        ApplyDifferenceGoal(language, model);
        // The question's comparative direction and the gap word after its particle.
        ApplyComparativeDirection(language, model);
        // Which side of the single stated comparison the question names.
        ApplyComparativeSideGoal(language, model);
        // Per-period rates are scaled to the goal period.
        ApplyPeriodScale(language, model);
        // Quantities measured in another unit of the goal's measure are converted to the goal unit.
        ApplyCanonicalUnits(language, model);
        // Two length/weight/volume quantities in different units of one scale are aligned.
        ApplyUnitScale(language, model);
        // Bare temporal quantities are tied to the closest stated period unit.
        ApplyChainScale(language, model);
        return model;
    }

    /// <summary>
    /// Compound schedule: a "from TIME to TIME" sentence states two hour-of-day clock times.
    /// The quantities' roles are named from the prompt's own source / goal prepositions
    /// ("from …" source, "to …" goal); a sentence with two of either declines. The goal time
    /// must carry a meridiem marker; the source time uses its own or, when it has none,
    /// inherits the goal's. A positive difference (goal hour − source hour) is recorded as an
    /// anonymous "hours" quantity in that sentence and both clock quantities are marked
    /// attributive.
    /// </summary>
    private static void ApplyClockSpan(
        ILanguage language, IReadOnlyList<string> tokens, IReadOnlyList<int> quantityTokenPos, SituationModel model)
    {
        // Trailing punctuation is stripped so that a preposition written just before a comma still
        // matches the cue lists.
        static string Clean(string t) => t.Trim().TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
        Dictionary<int, List<int>> bySentence = [];
        // The loop stops at the shorter list so it never reads a token position that was not
        // tracked.
        for (int k = 0; k < model.Quantities.Count && k < quantityTokenPos.Count; k++)
        {
            int s = model.Quantities[k].SentenceIndex;
            // A quantity with no sentence (index -1) cannot be paired with another quantity in its
            // sentence, so it is skipped.
            if (s < 0)
            {
                continue;
            }
            if (!bySentence.TryGetValue(s, out List<int>? indices))
            {
                bySentence[s] = indices = [];
            }
            indices.Add(k);
        }
        foreach ((int s, List<int>? indices) in bySentence)
        {
            int srcIx = -1;
            int goalIx = -1;
            bool twoMarked = false;
            foreach (int k in indices)
            {
                int tokenPos = quantityTokenPos[k];
                // Position 0 has no previous token to look at, so that quantity cannot be marked
                // as a source or a goal.
                if (tokenPos <= 0 || tokenPos >= tokens.Count)
                {
                    continue;
                }
                string prev = Clean(tokens[tokenPos - 1]);
                if (language.IsSpanSourcePreposition(prev))
                {
                    if (srcIx >= 0)
                    {
                        twoMarked = true;
                        break;
                    }
                    srcIx = k;
                }
                else if (language.IsSpanGoalPreposition(prev))
                {
                    if (goalIx >= 0)
                    {
                        twoMarked = true;
                        break;
                    }
                    goalIx = k;
                }
            }
            // The span needs exactly one source and one goal in the sentence. A second "from" or
            // "to" makes the pairing ambiguous, so the sentence is declined.
            if (twoMarked || srcIx < 0 || goalIx < 0)
            {
                continue;
            }
            SituationQuantity g = model.Quantities[goalIx];
            SituationQuantity src = model.Quantities[srcIx];
            // The goal time must carry its own meridiem; otherwise the hour of day is unknown.
            if (g.UnitOrRole is not { } gU || !language.IsMeridiemMarker(gU))
            {
                continue;
            }
            // The source reading can omit its meridiem and inherit the goal's.
            string? srcMeridiem = src.UnitOrRole is { } su && language.IsMeridiemMarker(su) ? su
                : string.IsNullOrWhiteSpace(src.UnitOrRole) ? gU
                : null;
            // A source with a unit that is not a meridiem (for example "3 apples") is not a clock
            // time, so the sentence is skipped.
            if (srcMeridiem == null)
            {
                continue;
            }
            double srcHour = language.ClockHourOfDay(src.Surface ?? "", srcMeridiem);
            double goalHour = language.ClockHourOfDay(g.Surface ?? "", gU);
            // ClockHourOfDay returns a negative value when it cannot read the surface; either side
            // failing declines the span.
            if (goalHour < 0 || srcHour < 0)
            {
                continue;
            }
            // Example: 3:45 pm to 5:30 pm gives 17.75 − 15.75 = 2.0 hours.
            double span = goalHour - srcHour;
            // A zero or negative span, such as a range crossing midnight, is declined rather than
            // wrapped around.
            if (span <= 0)
            {
                continue;
            }
            // The new duration quantity takes the clock sentence's index, so per-sentence passes
            // treat it as stated in that sentence.
            model.AddQuantity(span, "hours", null, false, false, null, false, false, false, null, null, 0, null, s,
                false, false, null, null, false, false, false, false);
            // Once the span is recorded, the two clock times only describe it. Marking them
            // attributive keeps them out of the arithmetic.
            model.MarkQuantityAttributive(srcIx);
            model.MarkQuantityAttributive(goalIx);
        }
    }

    /// <summary>
    /// Records the dimension-role chains: runs of two or more adjacent quantities that share
    /// one <see cref="SituationQuantity.SentenceIndex"/>, lie at most four tokens apart and
    /// are joined pairwise by a dimension-linking marker get, in reading order, the roles
    /// "axis1".."axisN".
    /// </summary>
    private static void ApplyDimensionChain(
        ILanguage language, IReadOnlyList<string> tokens, IReadOnlyList<int> quantityTokenPos, SituationModel model)
    {
        // Only quantities with a tracked token position can be compared for adjacency.
        int n = Math.Min(model.Quantities.Count, quantityTokenPos.Count);
        List<int> chain = [];
        // A run is flushed when the link breaks. Only runs of two or more get axis roles; a lone
        // quantity gets none.
        void Flush()
        {
            if (chain.Count >= 2)
            {
                for (int a = 0; a < chain.Count; a++)
                {
                    model.SetQuantityDimensionAxis(chain[a], "axis" + (a + 1));
                }
            }
            chain.Clear();
        }
        for (int i = 0; i + 1 < n; i++)
        {
            SituationQuantity a = model.Quantities[i];
            SituationQuantity b = model.Quantities[i + 1];
            bool adjacent = a.SentenceIndex >= 0 && a.SentenceIndex == b.SentenceIndex
                && quantityTokenPos[i + 1] - quantityTokenPos[i] is > 0 and <= 4;
            bool linked = false;
            if (adjacent)
            {
                for (int t = quantityTokenPos[i] + 1; t < quantityTokenPos[i + 1]; t++)
                {
                    if (language.IsDimensionSeparator(tokens[t].TrimEnd('.', ',', ';', ':').ToLowerInvariant()))
                    {
                        linked = true;
                        break;
                    }
                }
            }
            if (linked)
            {
                // The first link of a run adds both members. Later links add only the right
                // member, because the left one is already in the chain.
                if (chain.Count == 0)
                {
                    chain.Add(i);
                }
                chain.Add(i + 1);
            }
            else
            {
                Flush();
            }
        }
        // This final flush assigns roles to a run that reaches the last quantity.
        Flush();
    }

    /// <summary>
    /// A quantity with no recurrence period whose per-unit role names a daypart ("a day")
    /// takes the language's period for that daypart as its recurrence period.
    /// </summary>
    private static void ApplyDaypartFold(ILanguage language, SituationModel model)
    {
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            SituationQuantity q = model.Quantities[i];
            // An explicit per-period is kept. Only a quantity with a per-unit word and no period
            // can take one from a daypart.
            if (q.PerPeriod is not null || string.IsNullOrEmpty(q.PerUnitRole))
            {
                continue;
            }
            string? period = language.DaypartPeriodOf(q.PerUnitRole);
            if (period is null)
            {
                continue;
            }
            model.SetQuantityRecurrencePeriod(i, period);
        }
    }

    /// <summary>
    /// A SINGLE-token symbol quantity ("$50/h", "20/h", "30kg/m") states a rate whose
    /// per-unit is its non-numeric side. Only single-token surfaces (no space), and only when
    /// neither per-unit slot is set; the language's rate-abbreviation reader supplies the
    /// goal and per units.
    /// </summary>
    private static void ApplyRateAbbreviation(ILanguage language, SituationModel model)
    {
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            SituationQuantity q = model.Quantities[i];
            // A space in the unit means a multi-word phrase, not a symbol token. A quantity whose
            // rate slots are already set is left alone.
            if (q.PerPeriod is not null || q.PerUnitRole is not null
                || q.UnitOrRole is not { } u || u.Contains(' '))
            {
                continue;
            }
            if (language.RateAbbreviation(u) is { } rate)
            {
                model.SetQuantityRateUnits(i, rate.Item1, rate.Item2);
            }
        }
    }

    /// <summary>
    /// Marks a scale-factor quantity as aggregate when a later word of its own sentence is an
    /// aggregator quantifier ("twice the NUMBER of doughnuts"), so the scale resolves against
    /// the aggregate rather than a bare factor.
    /// </summary>
    private static void ApplyScaleAggregateBinding(
        IReadOnlyList<string> tokens, IReadOnlyList<int> sentenceIds, IReadOnlyList<int> quantityTokenPos,
        SituationModel model)
    {
        int measureCount = Math.Min(model.Quantities.Count, quantityTokenPos.Count);
        for (int i = 0; i < measureCount; i++)
        {
            SituationQuantity scale = model.Quantities[i];
            // A factor already marked aggregate needs no second scan.
            if (!scale.IsScaleFactor || scale.IsAggregate)
            {
                continue;
            }
            int qt = quantityTokenPos[i];
            if (qt < 0 || qt >= tokens.Count)
            {
                continue;
            }
            int s = sentenceIds[qt];
            // The scan runs forward from the factor to the end of its sentence; the first
            // aggregator found is enough.
            for (int t = qt + 1; t < tokens.Count && sentenceIds[t] == s; t++)
            {
                string w = tokens[t].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
                if ((QuantityAttribution.Attribute(w, null, model.Vocab).Item1
                        & LexFeature.AggregatorQuantifier) != 0)
                {
                    model.MarkQuantityAggregate(i);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A quantity whose PerUnitRole is itself a collective numeral ("two dozen", "a gross")
    /// is not a unit word but a count divisor; its count is recorded through the
    /// <see cref="ILanguage"/> numeral arithmetic.
    /// </summary>
    private static void ApplyCollectiveDenominator(ILanguage language, SituationModel model)
    {
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            string? slot = model.Quantities[i].PerUnitRole;
            // Only a positive collective count is recorded. A non-collective per-unit word returns
            // 0 and stays a unit.
            if (slot is { Length: > 0 } divisor && language.CollectiveNumeralCount(divisor) is > 0d and var count)
            {
                model.SetQuantityDenCollective(i, count);
            }
        }
    }

    /// <summary>
    /// Canonical goal units. A goal in a collective-numeral unit ("dozens of eggs") rewrites
    /// every plain quantity of the same noun to that unit (1/n). Otherwise, for a measure or
    /// temporal goal, every quantity in a unit of the same measure is converted into the goal
    /// unit; a unit that cannot convert declines the whole rewrite.
    /// </summary>
    private static void ApplyCanonicalUnits(ILanguage language, SituationModel model)
    {
        string? goalUnit = null;
        string? goalOf = null;
        // Only the first unknown that carries a goal unit decides the canonical unit.
        foreach (SituationUnknown u in model.Unknowns)
        {
            if (u.GoalUnit is { Length: > 0 } gu)
            {
                goalUnit = gu;
                goalOf = u.GoalUnitOf;
                break;
            }
        }
        if (goalUnit is null)
        {
            return;
        }
        double goalCount = language.CollectiveNumeralCount(goalUnit);
        // Collective branch: a count noun stated plainly is rewritten as a fraction of the
        // collective. Example: 24 eggs with goal "dozens" gives a factor of 1/12, so 2 dozen.
        if (goalCount > 0)
        {
            // Without the noun the collective counts ("dozens OF eggs"), it is not known which
            // quantities to rewrite.
            if (goalOf is null)
            {
                return;
            }
            for (int i = 0; i < model.Quantities.Count; i++)
            {
                SituationQuantity q = model.Quantities[i];
                // Measured, money, percent, temporal, attributive and scale quantities are not
                // plain counts of the noun, so they keep their unit.
                if (q.IsShell || q.IsAttributive || q.IsPercent || q.IsTemporal || q.IsMoney
                    || q.IsLength || q.IsWeight || q.IsVolume || q.IsScaleFactor)
                {
                    continue;
                }
                string[]? parts = q.UnitOrRole?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string? amt = parts != null && parts.Length > 0 ? parts[0].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant() : null;
                if (amt is null || !string.Equals(language.SingularizeNoun(amt), goalOf, StringComparison.Ordinal))
                {
                    continue;
                }
                model.SetQuantityCanonicalUnit(i, goalUnit, 1.0 / goalCount);
            }
            // A collective goal never falls through to the measure conversion below.
            return;
        }
        LexFeature goalFeatures = QuantityAttribution.Attribute(goalUnit, null, model.Vocab).Item1;
        bool goalTemporal = language.IsTemporalNoun(goalUnit);
        // Returns the multiplier that takes a value in `from` to `to`. Example: hours to minutes
        // gives 60; minutes to hours gives 1/60.
        double Factor(string from, string to)
        {
            // Exact factor for a known subunit pair; the inverse when the stated quantity is
            // the finer unit; 0 (decline) otherwise.
            if (string.Equals(from, to, StringComparison.Ordinal))
            {
                return 1.0;
            }
            // This asks how many `to` units fit in one `from`, so a `from` that is coarser than
            // the goal is tried directly first.
            double direct = goalTemporal ? language.TemporalSubunitCount(from, to) : language.UnitSubunitCount(from, to);
            if (direct > 0)
            {
                return direct;
            }
            double inverse = goalTemporal ? language.TemporalSubunitCount(to, from) : language.UnitSubunitCount(to, from);
            return inverse > 0 ? 1.0 / inverse : 0.0;
        }
        // A goal that is neither a measure nor a temporal unit has no unit family to convert
        // within.
        if ((goalFeatures & (LexFeature.MeasureMoney | LexFeature.MeasureLength
            | LexFeature.MeasureWeight | LexFeature.MeasureVolume)) == 0 && !goalTemporal)
        {
            return;
        }
        // Rewrites are collected first and applied only after every candidate converts, so one
        // unconvertible unit leaves every quantity unchanged.
        List<(int Index, double Factor)> rewrite = [];
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            SituationQuantity q = model.Quantities[i];
            if (q.IsShell || q.IsAttributive || q.IsPercent)
            {
                continue;
            }
            string[]? parts = q.UnitOrRole?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string? amt = parts != null && parts.Length > 0 ? parts[0].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant() : null;
            if (amt is null)
            {
                continue;
            }
            string name = language.CanonicalUnitName(amt);
            LexFeature feats = QuantityAttribution.Attribute(name, null, model.Vocab).Item1;
            bool sameMeasure = goalTemporal
                ? language.IsTemporalNoun(name)
                : (feats & goalFeatures & (LexFeature.MeasureMoney | LexFeature.MeasureLength
                    | LexFeature.MeasureWeight | LexFeature.MeasureVolume)) != 0;
            if (!sameMeasure)
            {
                continue;
            }
            double factor = Factor(name, goalUnit);
            if (factor <= 0)
            {
                // Returning here drops the whole list, not only this one quantity.
                return;
            }
            rewrite.Add((i, factor));
        }
        if (rewrite.Count == 0)
        {
            return;
        }
        foreach ((int i, double factor) in rewrite)
        {
            model.SetQuantityCanonicalUnit(i, goalUnit, factor);
        }
    }

    /// <summary>
    /// Exactly two finite quantities of one measure family (length, weight, volume) stated in
    /// different units: when only one direction of the subunit relation is known, the
    /// quantity in the finer-grained position gets the subunit count as its unit scale. A
    /// pair already carrying a canonical scale, or one convertible both ways, is left alone.
    /// </summary>
    private static void ApplyUnitScale(ILanguage language, SituationModel model)
    {
        static string? Amt(SituationQuantity q)
        {
            string[]? parts = q.UnitOrRole?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts != null && parts.Length > 0 ? parts[0].ToLowerInvariant() : null;
        }
        void Resolve(System.Func<SituationQuantity, bool> ofKind)
        {
            List<int> ok = [];
            for (int i = 0; i < model.Quantities.Count; i++)
            {
                SituationQuantity q = model.Quantities[i];
                if (double.IsFinite(q.Value) && ofKind(q))
                {
                    ok.Add(i);
                }
            }
            // The rule is defined for a pair only; one, or three or more, quantities of a family
            // are left alone.
            if (ok.Count != 2)
            {
                return;
            }
            SituationQuantity a = model.Quantities[ok[0]];
            SituationQuantity b = model.Quantities[ok[1]];
            // A quantity already given a canonical scale by the pass before is left alone, so it
            // is not scaled twice.
            if (a.CanonScale > 0 || b.CanonScale > 0)
            {
                return;
            }
            string? au = Amt(a);
            string? bu = Amt(b);
            if (au is null || bu is null || au == bu)
            {
                return;
            }
            double aInB = language.UnitSubunitCount(bu, au);
            double bInA = language.UnitSubunitCount(au, bu);
            // When both directions are known, it is not clear which quantity is the finer one, so
            // the pass declines.
            if (aInB > 0 && bInA > 0)
            {
                return;
            }
            if (aInB > 0)
            {
                model.SetQuantityUnitScale(ok[0], aInB);
            }
            else if (bInA > 0)
            {
                model.SetQuantityUnitScale(ok[1], bInA);
            }
        }
        // Each measure family is resolved on its own, so a length pair and a weight pair in one
        // prompt are handled separately.
        Resolve(q => q.IsLength);
        Resolve(q => q.IsWeight);
        Resolve(q => q.IsVolume);
    }

    /// <summary>
    /// Scales every per-period quantity to the first goal period an unknown names: 1 for the
    /// same period, otherwise the temporal subunit count between the two periods.
    /// </summary>
    private static void ApplyPeriodScale(ILanguage language, SituationModel model)
    {
        string? goalPeriod = null;
        foreach (SituationUnknown u in model.Unknowns)
        {
            if (u.GoalPeriod is { Length: > 0 } p)
            {
                goalPeriod = p;
                break;
            }
        }
        if (goalPeriod is null)
        {
            return;
        }
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            string? period = model.Quantities[i].PerPeriod;
            if (period is null)
            {
                continue;
            }
            // Example: a per-day rate with a goal period of "week" gives the subunit count of days
            // in a week; the same period gives 1. A pair the language cannot relate produces
            // whatever TemporalSubunitCount returns, with no check here.
            double scale = string.Equals(period, goalPeriod, StringComparison.OrdinalIgnoreCase)
                ? 1.0
                : language.TemporalSubunitCount(goalPeriod, period);
            model.SetQuantityPeriodScale(i, scale);
        }
    }

    /// <summary>
    /// Chain aggregation: a plain bare temporal quantity is tied to the stated period unit
    /// (a per-period or temporal per-unit of any quantity) with the smallest positive subunit
    /// count relative to its own unit; a tie between two distinct periods declines.
    /// </summary>
    private static void ApplyChainScale(ILanguage language, SituationModel model)
    {
        List<string> periods = [];
        foreach (SituationQuantity q in model.Quantities)
        {
            // A temporal per-unit word ("per hour" read as a per-unit) counts as a stated period
            // as well as an explicit PerPeriod.
            string? period = q.PerPeriod
                ?? (q.PerUnitRole is { Length: > 0 } role && language.IsTemporalNoun(role) ? role : null);
            if (period is { Length: > 0 } && !periods.Contains(period))
            {
                periods.Add(period);
            }
        }
        if (periods.Count == 0)
        {
            return;
        }
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            SituationQuantity q = model.Quantities[i];
            // Only a bare duration with no rate, comparison, marker or existing scale is tied to a
            // period. Any of these flags means the quantity already has another role.
            if (!q.IsTemporal || q.PerPeriod != null || q.PerUnitRole != null || q.IsPerEach || q.IsPercent
                || q.IsAggregate || q.IsReduction || q.CompareDir != 0 || q.IsAttributive || q.IsPositional
                || q.CanonScale > 0)
            {
                continue;
            }
            string[]? parts = q.UnitOrRole?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string? head = parts != null && parts.Length > 0 ? parts[0].ToLowerInvariant() : null;
            if (head is null)
            {
                continue;
            }
            string unit = language.SingularizeNoun(head);
            string? best = null;
            double bestCount = 0;
            bool tie = false;
            foreach (string period in periods)
            {
                // A period equal to the quantity's own unit is skipped, because a unit is not
                // scaled against itself.
                if (string.Equals(period, unit, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                double count = language.TemporalSubunitCount(period, unit);
                if (count <= 0)
                {
                    continue;
                }
                // The period with the fewest of this unit per period wins, which is the closest
                // enclosing period. The 1e-9 tolerance keeps float noise from breaking a tie.
                if (best == null || count < bestCount - 1e-9)
                {
                    best = period;
                    bestCount = count;
                    tie = false;
                }
                else if (Math.Abs(count - bestCount) <= 1e-9 && !string.Equals(period, best, StringComparison.Ordinal))
                {
                    tie = true;
                }
            }
            // A tie between two distinct periods declines, so the quantity gets no chain scale.
            if (!tie && best != null)
            {
                model.SetQuantityChainScale(i, best, bestCount);
            }
        }
    }

    /// <summary>
    /// When exactly one quantity states a comparison with a named side, an unknown without a
    /// comparative direction that names exactly one of the two sides (as written, as the same
    /// verb lemma, or as the same singular) takes that side's direction.
    /// </summary>
    private static void ApplyComparativeSideGoal(ILanguage language, SituationModel model)
    {
        static string LemmaOf(ILanguage lang, string w) => lang.LemmatizeVerb(w, _ => false) ?? w;
        bool MatchesSide(string word, string? side)
        {
            if (side is null)
            {
                return false;
            }
            if (string.Equals(word, side, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(LemmaOf(language, word), LemmaOf(language, side), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals(language.SingularizeNoun(word), language.SingularizeNoun(side), StringComparison.OrdinalIgnoreCase);
        }
        SituationQuantity? comparative = null;
        foreach (SituationQuantity q in model.Quantities)
        {
            // Only a comparison with at least one named side can be matched against the question.
            if (q.CompareDir != 0 && (q.CompareSubject != null || q.CompareObject != null))
            {
                // A second such comparison makes the side ambiguous, so the pass stops for every
                // unknown.
                if (comparative is not null)
                {
                    return;
                }
                comparative = q;
            }
        }
        if (comparative is null)
        {
            return;
        }
        for (int i = 0; i < model.Unknowns.Count; i++)
        {
            SituationUnknown u = model.Unknowns[i];
            // A direction recorded by the earlier comparative-direction pass wins.
            if (u.GoalCompareDir != 0)
            {
                continue;
            }
            bool subjectSide = false;
            bool objectSide = false;
            foreach (string raw in u.Description.Split(
                [' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw.ToLowerInvariant();
                if (MatchesSide(w, comparative.CompareSubject))
                {
                    subjectSide = true;
                }
                if (MatchesSide(w, comparative.CompareObject))
                {
                    objectSide = true;
                }
            }
            // The question must name exactly one side. Naming both or neither gives no side.
            if (subjectSide != objectSide)
            {
                // Naming the object side reverses the stated direction. "A has 3 more than B"
                // asked about B means B has fewer.
                model.SetUnknownComparativeSide(i, subjectSide ? comparative.CompareDir : -comparative.CompareDir);
            }
        }
    }

    /// <summary>
    /// A comparative question ("How much FEWER … than …?") carries its direction word and a
    /// comparative particle: the direction is recorded on the unknown together with the first
    /// content word after the particle as the gap being asked about.
    /// </summary>
    private static void ApplyComparativeDirection(ILanguage language, SituationModel model)
    {
        for (int i = 0; i < model.Unknowns.Count; i++)
        {
            SituationUnknown u = model.Unknowns[i];
            // An unknown that already carries a direction is not read again.
            if (u.GoalCompareDir != 0)
            {
                continue;
            }
            int dir = 0;
            bool sawParticle = false;
            string? gap = null;
            foreach (string raw in u.Description.Split(
                [' ', '\t', '\n', ',', '.', ';', ':', '?', '!', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw;
                // A possessive or contraction is cut at the apostrophe ("Tom's" becomes "tom"); an
                // apostrophe at position 0 is kept.
                int apostrophe = w.IndexOf('\'');
                if (apostrophe > 0)
                {
                    w = w[..apostrophe];
                }
                w = w.ToLowerInvariant();
                // Only the first direction word counts. The word is not also tested as a particle
                // or as the gap word.
                if (dir == 0 && language.ComparativeDirection(w) is var d and not 0)
                {
                    dir = d;
                    continue;
                }
                if (language.IsComparativeParticle(w))
                {
                    sawParticle = true;
                }
                else if (sawParticle && gap == null && !language.IsFunctionWord(w) && !IsFunctionWord(language, w)
                    && !TryParseNumberToken(language, w, out _, out _))
                {
                    gap = w;
                }
            }
            // Both a direction word and a particle are needed; a direction word alone is not a
            // comparative question.
            if (dir != 0 && sawParticle)
            {
                model.SetUnknownComparativeSide(i, dir);
                model.SetUnknownGapAsk(i, gap);
            }
        }
    }

    /// <summary>
    /// Detects a difference goal between two relation referents named in the question: either
    /// one referent on each side of a comparative particle with a direction word, or — when a
    /// subtractive marker is present — a single "X and Y" pair of referents (recorded as
    /// unwritten).
    /// </summary>
    private static void ApplyDifferenceGoal(ILanguage language, SituationModel model)
    {
        // A difference needs at least two relations and two distinct referents. Fewer means there
        // is nothing to subtract.
        if (model.Relations.Count < 2)
        {
            return;
        }
        HashSet<string> referents = new(StringComparer.OrdinalIgnoreCase);
        foreach (SituationRelation r in model.Relations)
        {
            referents.Add(r.Subject);
            if (r.RefParty is not null)
            {
                referents.Add(r.RefParty);
            }
        }
        if (referents.Count < 2)
        {
            return;
        }
        for (int i = 0; i < model.Unknowns.Count; i++)
        {
            SituationUnknown u = model.Unknowns[i];
            // An aggregate goal, or one already given a minuend, is not re-read.
            if (u.GoalIsAggregate || u.GoalDiffMinuend is not null)
            {
                continue;
            }
            int dir = 0;
            bool sawParticle = false;
            string? first = null;
            string? second = null;
            int firstHits = 0;
            int secondHits = 0;
            foreach (string raw in u.Description.Split(
                [' ', '\t', '\n', ',', '.', ';', ':', '?', '!', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw;
                int apostrophe = w.IndexOf('\'');
                if (apostrophe > 0)
                {
                    w = w[..apostrophe];
                }
                w = w.ToLowerInvariant();
                if (dir == 0 && language.ComparativeDirection(w) is var d and not 0)
                {
                    dir = d;
                    continue;
                }
                if (language.IsComparativeParticle(w))
                {
                    sawParticle = true;
                }
                else if (referents.Contains(w))
                {
                    if (!sawParticle)
                    {
                        first = w;
                        firstHits++;
                    }
                    else
                    {
                        second = w;
                        secondHits++;
                    }
                }
            }
            // Each side must name exactly one referent, and the two must differ. A repeated
            // referent on either side is ambiguous.
            if (dir != 0 && sawParticle && firstHits == 1 && secondHits == 1
                && !string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
            {
                // A positive direction keeps the referent before the particle as the minuend;
                // otherwise the referent after it is.
                (string minuend, string subtrahend) = dir > 0 ? (first!, second!) : (second!, first!);
                model.SetUnknownDifferenceGoal(i, minuend, subtrahend, false);
            }
            else
            {
                // The unwritten difference: two referents joined by "and" in the question,
                // taken only when a subtractive marker is present and the pair is unique.
                bool sawSubtractive = false;
                string[] askTokens = u.Description.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!', '(', ')'],
                    StringSplitOptions.RemoveEmptyEntries).Select(w =>
                {
                    int apostrophe = w.IndexOf('\'');
                    if (apostrophe > 0)
                    {
                        w = w[..apostrophe];
                    }
                    return w.ToLowerInvariant();
                }).ToArray();
                foreach (string w in askTokens)
                {
                    if ((MarkerFeatures(language, model, w) & LexFeature.SubtractiveMarker) != 0)
                    {
                        sawSubtractive = true;
                    }
                }
                (string minuend, string subtrahend)? pair = null;
                bool multiPair = false;
                // The window holds referent, "and", referent; a + 2 keeps the third token in
                // range.
                for (int a = 0; a + 2 < askTokens.Length; a++)
                {
                    if (referents.Contains(askTokens[a]) && language.IsHostBuiltinCue(HostBuiltinCue.AndConj, askTokens[a + 1])
                        && referents.Contains(askTokens[a + 2]) && !string.Equals(askTokens[a], askTokens[a + 2], StringComparison.OrdinalIgnoreCase))
                    {
                        // A second matching pair marks the reading ambiguous; the pair value is
                        // then ignored.
                        if (pair is not null)
                        {
                            multiPair = true;
                        }
                        pair = (askTokens[a], askTokens[a + 2]);
                    }
                }
                // Without a subtractive marker, "X and Y" reads as a sum, so the difference is not
                // taken.
                if (sawSubtractive && pair is not null && !multiPair)
                {
                    model.SetUnknownDifferenceGoal(i, pair.Value.minuend, pair.Value.subtrahend, true);
                }
            }
        }
    }

    /// <summary>
    /// Collection refinement: when the question names none of the relation referents itself
    /// but names exactly one word that every referent is known to be a kind of, the unknown
    /// asks for the collective aggregate and is promoted accordingly.
    /// </summary>
    private static void ApplyHypernymAggregateGoal(ILanguage language, SituationModel model, IKindEvidence? evidence)
    {
        // Without kind evidence there is no basis for a hypernym, so the pass does nothing.
        if (evidence is null)
        {
            return;
        }
        if (model.Relations.Count < 2)
        {
            return;
        }
        HashSet<string> referents = new(StringComparer.OrdinalIgnoreCase);
        foreach (SituationRelation r in model.Relations)
        {
            referents.Add(r.Subject);
            if (r.RefParty is not null)
            {
                referents.Add(r.RefParty);
            }
        }
        if (referents.Count < 2)
        {
            return;
        }
        for (int i = 0; i < model.Unknowns.Count; i++)
        {
            SituationUnknown u = model.Unknowns[i];
            if (u.GoalIsAggregate)
            {
                continue;
            }
            string? collected = null;
            bool namesReferent = false;
            bool ambiguous = false;
            foreach (string raw in u.Description.Split(
                [' ', '\t', '\n', ',', '.', ';', ':', '?', '!', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw;
                int apostrophe = w.IndexOf('\'');
                if (apostrophe > 0)
                {
                    w = w[..apostrophe];
                }
                w = w.ToLowerInvariant();
                // One-letter words and stopwords are skipped before any kind lookup.
                if (w.Length < 2 || IsFunctionWord(language, w))
                {
                    continue;
                }
                // Any mention of a referent, as written or in singular form, means the question is
                // about that referent, not the whole collection.
                if (referents.Contains(w) || referents.Contains(language.SingularizeNoun(w)))
                {
                    namesReferent = true;
                    break;
                }
                // The word must be a known kind of every referent, not just some of them.
                if (referents.All(p => evidence.IsKnownKindOf(p, w)))
                {
                    // Two different collecting words make the goal ambiguous, so no promotion
                    // happens.
                    if (collected is not null && !string.Equals(collected, w, StringComparison.OrdinalIgnoreCase))
                    {
                        ambiguous = true;
                    }
                    collected ??= w;
                }
            }
            if (!namesReferent && !ambiguous && collected is not null)
            {
                model.PromoteUnknownToAggregate(i);
            }
        }
    }

    /// <summary>
    /// Scans the tokens for recognized number words / digit tokens and records each as a
    /// <see cref="SituationQuantity"/>: half / another hour, unit fractions, hyphenated
    /// number-unit compounds, money, glued number-units, ratio pairs and plain numbers with
    /// their unit phrase, comparison, distributive per-unit, marker, period, dimension-axis
    /// and entity context from the same sentence.
    /// </summary>
    private static void ExtractQuantities(ILanguage language, IReadOnlyList<string> tokens, SituationModel model,
        List<int> quantityTokenPos, bool ratioMode = false, IReadOnlyList<int>? sentenceIds = null)
    {
        // When no sentence ids are given, every token counts as in the same sentence. An index
        // past the id list counts as a different sentence.
        bool SameSentence(int a, int b) =>
            sentenceIds == null || (a < sentenceIds.Count && b < sentenceIds.Count && sentenceIds[a] == sentenceIds[b]);
        int SentenceOf(int idx) => sentenceIds == null || idx >= sentenceIds.Count ? -1 : sentenceIds[idx];
        // Fills every newly added quantity with this token index. A token that yields two
        // quantities (a ratio pair) gives both the same position, keeping the lists parallel.
        void Track(int tokenIndex)
        {
            while (quantityTokenPos.Count < model.Quantities.Count)
            {
                quantityTokenPos.Add(tokenIndex);
            }
        }
        bool IsMoneyUnit(string w) => language.IsHostBuiltinCue(HostBuiltinCue.MoneyUnit, w);

        for (int c = 0; c < tokens.Count; c++)
        {
            // "half an hour" / "another hour".
            int hourAt = c + 1 < tokens.Count && language.IsHourUnit(tokens[c + 1]) ? c + 1
                : c + 2 < tokens.Count && language.IsIndefiniteArticle(tokens[c + 1].ToLowerInvariant())
                    && language.IsHourUnit(tokens[c + 2]) ? c + 2
                : -1;
            if (hourAt >= 0)
            {
                double? half = language.UnitFractionValue(tokens[c].TrimEnd('.', ',', ';', ':'));
                if (half.GetValueOrDefault() == 0.5)
                {
                    model.AddQuantity(0.5, "hours", "half-hour", true, false, null, false, false, false, null, null, 0, null,
                        SentenceOf(c), false, false, null, null, false, false, false, false);
                    Track(c);
                    // Moving c to the hour token skips it (and any article before it), so it is
                    // not read again as a unit or a quantity.
                    c = hourAt;
                    continue;
                }
                if (hourAt == c + 1 && language.IsAdditiveDeterminer(tokens[c]))
                {
                    model.AddQuantity(1.0, "hours", "another hour", true, false, null, false, false, false, null, null, 0, null,
                        SentenceOf(c), false, false, null, null, false, false, false, false);
                    Track(c);
                    c++;
                    continue;
                }
            }
            // A unit-fraction word ("half", "third") read as a fraction quantity.
            double? unitFraction = language.UnitFractionValue(tokens[c].TrimEnd('.', ',', ';', ':'));
            if (unitFraction is { } fractionValue
                && (fractionValue != 0.5 || hourAt < 0))
            {
                bool afterOne = c > 0
                    && (language.IsIndefiniteArticle(tokens[c - 1]) || language.NumberWordValue(tokens[c - 1].ToLowerInvariant()) == 1);
                bool beforeComplement = c + 1 < tokens.Count
                    && language.IsNounComplementPreposition(tokens[c + 1].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant());
                // "half" is always a fraction. Other fraction words need "a"/"one" before them or
                // "of" after them, so "third" in "the third day" is not read as 1/3.
                if (fractionValue == 0.5 || afterOne || beforeComplement)
                {
                    model.AddQuantity(fractionValue, "fraction", tokens[c], true, false, null, false, false, false, null, null, 0, null,
                        SentenceOf(c), false, false, null, null, false, false, false, false);
                    Track(c);
                    continue;
                }
            }
            string trimmed = tokens[c].TrimEnd('.', ',', ';', ':', '?', '!');
            int dash = trimmed.IndexOf('-');
            // A hyphen followed by a digit is a range or a negative, not a number-unit compound.
            // Only "5-pound"-style tokens, with a letter after the hyphen, qualify.
            if (dash > 0 && dash < trimmed.Length - 1 && !char.IsDigit(trimmed[dash + 1])
                && TryParseNumberToken(language, trimmed[..dash], out double compoundValue, out _))
            {
                model.AddQuantity(compoundValue, trimmed[(dash + 1)..], trimmed, true, false, null, false, false, false, null, null, 0, null,
                    SentenceOf(c), true, false, null, null, false, false, false, false);
                Track(c);
            }
            else if (TryParseMoneyToken(tokens[c], out double money, out string moneySurface))
            {
                model.AddQuantity(money, "dollars", moneySurface, true, false, null, false, false, false, null, null, 0, null,
                    SentenceOf(c), false, false, null, null, false, false, false, false);
                Track(c);
            }
            else if (TryParseGluedNumberUnit(tokens[c], out double glued, out string gluedSurface, out string gluedUnit))
            {
                model.AddQuantity(glued, gluedUnit, gluedSurface, true, false, null, false, false, false, null, null, 0, null,
                    SentenceOf(c), false, false, null, null, false, false, false, false);
                Track(c);
            }
            else if (ratioMode && TryParseRatioPair(tokens[c], out double left, out double right, out string ratioSurface))
            {
                model.AddQuantity(left, "ratio-part", ratioSurface, true, false, null, false, false, false, null, null, 0, null,
                    SentenceOf(c), false, false, null, null, false, false, false, false);
                model.AddQuantity(right, "ratio-part", ratioSurface, true, false, null, false, false, false, null, null, 0, null,
                    SentenceOf(c), false, false, null, null, false, false, false, false);
                Track(c);
            }
            else if (TryParseNumberToken(language, tokens[c], out double value, out string surface))
            {
                // A slash fraction between 0 and 1 is a part, not a count. "7/4" keeps its value
                // and goes on to unit reading.
                if (surface.Contains('/', StringComparison.Ordinal) && value > 0 && value < 1)
                {
                    model.AddQuantity(value, "fraction", surface, true, false, null, false, false, false, null, null, 0, null,
                        SentenceOf(c), false, false, null, null, false, false, false, false);
                    Track(c);
                    continue;
                }
                // A percent is either written into the token ("30%") or given by a marker word
                // right after it.
                bool percent = surface.EndsWith('%') || (c + 1 < tokens.Count && language.IsPercentMarker(tokens[c + 1]));

                // Comparison: "N more apples than Tom".
                string? compareSubject = null;
                string? compareObject = null;
                // A comparative direction word directly after the number opens a comparison: "5
                // more apples than Tom".
                int compareDir = c + 1 < tokens.Count ? language.ComparativeDirection(tokens[c + 1].ToLowerInvariant()) : 0;
                if (compareDir != 0)
                {
                    int particle = -1;
                    // The particle is searched within 8 tokens. The first content word before it
                    // becomes the subject of the comparison.
                    for (int k = c + 2; k < tokens.Count && k <= c + 8; k++)
                    {
                        if (language.IsComparativeParticle(tokens[k]))
                        {
                            particle = k;
                            break;
                        }
                        if (compareSubject == null && !IsFunctionWord(language, tokens[k])
                            && !TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            compareSubject = tokens[k].TrimEnd('.', ',', ';', ':', '?', '!');
                        }
                    }
                    if (particle >= 0)
                    {
                        // The object is the first content word within 4 tokens after the particle.
                        for (int k = particle + 1; k < tokens.Count && k <= particle + 4; k++)
                        {
                            if (!IsFunctionWord(language, tokens[k]) && !TryParseNumberToken(language, tokens[k], out _, out _))
                            {
                                compareObject = tokens[k].TrimEnd('.', ',', ';', ':', '?', '!');
                                break;
                            }
                        }
                    }
                    // Without a subject after the number, the content word just before it ("Tom
                    // has 5 more than…") is taken, but only in the same sentence.
                    if (compareSubject == null && compareObject != null && c > 0 && SameSentence(c - 1, c)
                        && !IsFunctionWord(language, tokens[c - 1]) && !TryParseNumberToken(language, tokens[c - 1], out _, out _))
                    {
                        compareSubject = tokens[c - 1].TrimEnd('.', ',', ';', ':', '?', '!');
                    }
                }

                // Unit phrase: the next content word, optionally "WORD glue WORD".
                string? unit = null;
                // A comparative quantity gets no unit phrase; the word after the number is the
                // direction word, not a unit.
                if (compareDir == 0 && c + 1 < tokens.Count && SameSentence(c, c + 1))
                {
                    string next = tokens[c + 1];
                    if (!IsFunctionWord(language, next) && !IsUnitGlue(language, next) && !language.IsPercentMarker(next)
                        && !TryParseNumberToken(language, next, out _, out _))
                    {
                        // "WORD glue WORD": "5 apples per box" keeps the three words together. The
                        // third word later becomes the per-unit role.
                        if (c + 3 < tokens.Count && SameSentence(c, c + 3) && IsUnitGlue(language, tokens[c + 2])
                            && !IsFunctionWord(language, tokens[c + 3]))
                        {
                            unit = next + " " + tokens[c + 2] + " " + tokens[c + 3];
                        }
                        else
                        {
                            unit = next;
                        }
                    }
                    else if (IsUnitGlue(language, next) && c + 2 < tokens.Count && SameSentence(c, c + 2)
                        && !IsFunctionWord(language, tokens[c + 2]) && !TryParseNumberToken(language, tokens[c + 2], out _, out _)
                        && c > 0 && language.IsCurrencySymbol(tokens[c - 1]))
                    {
                        unit = "dollars " + next + " " + tokens[c + 2];
                    }
                }
                if (unit != null)
                {
                    // A fraction-denominator unit ("3 quarters") turns the count into a fraction.
                    // Example: 3 with denominator 4 gives 0.75.
                    int denominator = language.FractionDenominator(UnitHeadOf(unit));
                    if (denominator > 0)
                    {
                        value /= denominator;
                        unit = "fraction";
                    }
                }
                // A colon surface with no unit word is a clock reading.
                if (unit == null && surface.Contains(':', StringComparison.Ordinal))
                {
                    unit = "clock";
                }
                if (c > 0 && language.IsCurrencySymbol(tokens[c - 1]))
                {
                    if (unit == null)
                    {
                        unit = "dollars";
                    }
                    else if (!PhraseHasWord(unit, IsMoneyUnit) && !PhraseHasWord(unit, language.IsRatePreposition))
                    {
                        unit = "dollars";
                    }
                }

                // Distributive per-unit: "N apples per box", "N each", "each box holds N", …
                bool perEach = false;
                string? perUnitRole = null;
                string[]? unitWords = unit?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A three-word glued unit supplies the per-unit role, which the distributive scan
                // below may overwrite.
                if (unitWords != null && unitWords.Length == 3 && IsUnitGlue(language, unitWords[1]))
                {
                    perUnitRole = unitWords[2].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
                }
                // A distributive marker within three tokens after the number ("5 each", "5 for
                // each box") makes the quantity distributive.
                for (int k = c + 1; k <= Math.Min(c + 3, tokens.Count - 1); k++)
                {
                    if (!SameSentence(c, k))
                    {
                        break;
                    }
                    if (!IsDistributiveMarker(language, tokens[k]))
                    {
                        continue;
                    }
                    perEach = true;
                    if (k + 1 < tokens.Count && !IsFunctionWord(language, tokens[k + 1]) && !IsDistributiveMarker(language, tokens[k + 1])
                        && !TryParseNumberToken(language, tokens[k + 1], out _, out _))
                    {
                        perUnitRole = tokens[k + 1].TrimEnd('.', ',', ';', ':', '?', '!');
                        break;
                    }
                    // Without a following content word, only "each of the X" form continues to
                    // look for the noun.
                    if (k + 1 >= tokens.Count
                        || !language.IsNounComplementPreposition(tokens[k + 1].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant()))
                    {
                        break;
                    }
                    for (int m = k + 2; m < tokens.Count && SameSentence(k, m); m++)
                    {
                        string word = tokens[m].TrimEnd('.', ',', ';', ':', '?', '!');
                        if (word.Length != 0 && !language.IsFunctionWord(word) && !IsFunctionWord(language, word)
                            && !TryParseNumberToken(language, word, out _, out _))
                        {
                            if (!IsDistributiveMarker(language, word))
                            {
                                perUnitRole = word;
                            }
                            break;
                        }
                    }
                    break;
                }
                // "the boxes each hold 5": with no noun after the marker, the noun before the
                // complement preposition is used.
                if (perEach && perUnitRole == null && c >= 2
                    && language.IsNounComplementPreposition(tokens[c - 1].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant())
                    && !IsFunctionWord(language, tokens[c - 2]) && !TryParseNumberToken(language, tokens[c - 2], out _, out _))
                {
                    perUnitRole = tokens[c - 2].TrimEnd('.', ',', ';', ':', '?', '!');
                }
                // "each box holds 5": a marker two tokens before the number, with a content word
                // between them.
                if (!perEach && c >= 2 && IsDistributiveMarker(language, tokens[c - 2]) && !IsFunctionWord(language, tokens[c - 1])
                    && !IsDistributiveMarker(language, tokens[c - 1]) && !TryParseNumberToken(language, tokens[c - 1], out _, out _))
                {
                    perEach = true;
                }
                if (!perEach)
                {
                    // The backward scan looks up to 7 tokens back and stops at a number, so a
                    // marker belonging to an earlier quantity is not taken.
                    for (int k = c - 1; k >= Math.Max(0, c - 7); k--)
                    {
                        if (!SameSentence(k, c) || TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            break;
                        }
                        if (IsDistributiveMarker(language, tokens[k])
                            && (k < 2 || !SameSentence(k - 2, k) || !TryParseNumberToken(language, tokens[k - 2], out _, out _))
                            && k + 1 < tokens.Count && !IsFunctionWord(language, tokens[k + 1])
                            && !IsDistributiveMarker(language, tokens[k + 1]) && !TryParseNumberToken(language, tokens[k + 1], out _, out _))
                        {
                            perEach = true;
                            perUnitRole = tokens[k + 1].TrimEnd('.', ',', ';', ':', '?', '!');
                            break;
                        }
                    }
                }
                // Containment: "N apples in a box".
                if (!perEach)
                {
                    // The end bound tokens.Count - 2 leaves room for the article and the container
                    // noun after the preposition.
                    for (int k = c + 1; k <= Math.Min(c + 6, tokens.Count - 2); k++)
                    {
                        if (!SameSentence(c, k) || TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            break;
                        }
                        if (!language.IsContainmentPreposition(tokens[k].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant()))
                        {
                            continue;
                        }
                        // Only an indefinite container ("in a box") is a per-unit. "in the box" is
                        // a specific place, so the scan stops.
                        if (!SameSentence(c, k + 2) || !language.IsIndefiniteArticle(tokens[k + 1].ToLowerInvariant()))
                        {
                            break;
                        }
                        string container = tokens[k + 2].TrimEnd('.', ',', ';', ':', '?', '!');
                        if (IsFunctionWord(language, container) || TryParseNumberToken(language, container, out _, out _)
                            || language.IsSpecificityMarker(container.ToLowerInvariant()))
                        {
                            break;
                        }
                        perEach = true;
                        perUnitRole = container.ToLowerInvariant();
                        break;
                    }
                }
                // Infinitive: "N apples to fill a basket".
                if (!perEach)
                {
                    // The end bound tokens.Count - 3 leaves room for the verb, the article and at
                    // least one noun after "to".
                    for (int k = c + 1; k <= Math.Min(c + 5, tokens.Count - 3); k++)
                    {
                        if (!SameSentence(c, k) || TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            break;
                        }
                        if (!language.IsInfinitiveMarker(tokens[k].ToLowerInvariant()))
                        {
                            continue;
                        }
                        // A copula after "to", or no article after the verb, means the infinitive
                        // does not name a container to fill.
                        if (!SameSentence(c, k + 2) || IsFunctionWord(language, tokens[k + 1])
                            || TryParseNumberToken(language, tokens[k + 1], out _, out _)
                            || language.IsCopulaForm(tokens[k + 1].ToLowerInvariant())
                            || !language.IsIndefiniteArticle(tokens[k + 2].ToLowerInvariant()))
                        {
                            break;
                        }
                        int last = Math.Min(k + 5, tokens.Count - 1);
                        for (int m = k + 3; m <= last; m++)
                        {
                            if (!SameSentence(c, m))
                            {
                                break;
                            }
                            string noun = tokens[m].TrimEnd('.', ',', ';', ':', '?', '!');
                            if (TryParseNumberToken(language, noun, out _, out _) || IsFunctionWord(language, noun)
                                || language.IsSpecificityMarker(noun.ToLowerInvariant()))
                            {
                                break;
                            }
                            // The noun is the last content word before a break. "a fruit basket"
                            // takes "basket" because the scan moves on while content words follow.
                            if (m >= last || !SameSentence(c, m + 1) || IsFunctionWord(language, tokens[m + 1])
                                || TryParseNumberToken(language, tokens[m + 1], out _, out _)
                                || language.IsNounComplementPreposition(tokens[m + 1].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant()))
                            {
                                perEach = true;
                                perUnitRole = noun.ToLowerInvariant();
                                break;
                            }
                        }
                        break;
                    }
                }

                // Marker words within two tokens either side.
                bool subtractive = false;
                bool aggregate = false;
                bool additive = false;
                // Markers are read from two tokens on each side of the number, skipping the number
                // itself.
                for (int k = Math.Max(0, c - 2); k <= Math.Min(tokens.Count - 1, c + 2); k++)
                {
                    if (k == c)
                    {
                        continue;
                    }
                    string near = tokens[k].Trim().TrimEnd('.', ',', ';', ':').ToLowerInvariant();
                    if (near.Length == 0)
                    {
                        continue;
                    }
                    LexFeature features = MarkerFeatures(language, model, near);
                    if ((features & LexFeature.SubtractiveMarker) != 0)
                    {
                        subtractive = true;
                    }
                    if ((features & LexFeature.AggregatorQuantifier) != 0)
                    {
                        aggregate = true;
                    }
                    if ((features & LexFeature.AdditiveMarker) != 0)
                    {
                        additive = true;
                    }
                }
                if (!aggregate)
                {
                    // An aggregator anywhere earlier in the same sentence, up to the previous
                    // number, also marks the quantity aggregate.
                    for (int k = c - 1; k >= 0 && SameSentence(k, c); k--)
                    {
                        if (TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            break;
                        }
                        string before = tokens[k].Trim().TrimEnd('.', ',', ';', ':').ToLowerInvariant();
                        if (before.Length != 0 && (MarkerFeatures(language, model, before) & LexFeature.AggregatorQuantifier) != 0)
                        {
                            aggregate = true;
                            break;
                        }
                    }
                }
                bool remainder = false;
                // A remainder cue within five tokens after the number, with no number between,
                // marks the quantity as a remainder.
                for (int k = c + 1; k <= Math.Min(c + 5, tokens.Count - 1); k++)
                {
                    if (!SameSentence(c, k) || TryParseNumberToken(language, tokens[k], out _, out _))
                    {
                        break;
                    }
                    if (language.IsRemainderCue(tokens[k].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant()))
                    {
                        remainder = true;
                        break;
                    }
                }
                // "each of a …" before the number, with an indefinite article further back, is
                // read as subtractive.
                if (!subtractive && c >= 2
                    && language.IsNounComplementPreposition(tokens[c - 1].TrimEnd('.', ',', ';', ':').ToLowerInvariant())
                    && IsDistributiveMarker(language, tokens[c - 2]))
                {
                    for (int k = c - 3; k >= Math.Max(0, c - 9); k--)
                    {
                        if (!SameSentence(k, c) || TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            break;
                        }
                        if (language.IsIndefiniteArticle(tokens[k].ToLowerInvariant()))
                        {
                            subtractive = true;
                            break;
                        }
                    }
                }
                bool percentOfAggregate = false;
                // A percent with an additive or subtractive marker and an aggregator after it
                // ("30% more than the total") applies to the aggregate.
                if (percent && (additive || subtractive))
                {
                    for (int k = c + 1; k <= Math.Min(c + 6, tokens.Count - 1); k++)
                    {
                        if (!SameSentence(c, k) || TryParseNumberToken(language, tokens[k], out _, out _))
                        {
                            break;
                        }
                        string after = tokens[k].Trim().TrimEnd('.', ',', ';', ':').ToLowerInvariant();
                        if (after.Length != 0 && (MarkerFeatures(language, model, after) & LexFeature.AggregatorQuantifier) != 0)
                        {
                            percentOfAggregate = true;
                            break;
                        }
                    }
                }

                // Recurrence period: "N … per week".
                string? perPeriod = null;
                for (int k = c + 1; k <= Math.Min(c + 4, tokens.Count - 1); k++)
                {
                    if (!SameSentence(c, k) || TryParseNumberToken(language, tokens[k], out _, out _))
                    {
                        break;
                    }
                    // Only the first glue word within four tokens is tested. Its next word becomes
                    // the period only when it is temporal.
                    if (IsUnitGlue(language, tokens[k]))
                    {
                        if (k + 1 < tokens.Count && SameSentence(c, k + 1))
                        {
                            string period = tokens[k + 1].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
                            if (language.IsTemporalNoun(period))
                            {
                                perPeriod = period;
                            }
                        }
                        break;
                    }
                }
                string? dimensionAxis = null;
                for (int k = c + 1; k <= Math.Min(c + 3, tokens.Count - 1); k++)
                {
                    if (!SameSentence(c, k) || TryParseNumberToken(language, tokens[k], out _, out _))
                    {
                        break;
                    }
                    string? axis = language.DimensionAxisOf(tokens[k].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant());
                    if (axis != null)
                    {
                        dimensionAxis = axis;
                        break;
                    }
                }

                // Entity: the compared name after a scale marker, otherwise a capitalized name just before.
                string? entity = null;
                string[]? unitParts = unit?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string? unitHead = unitParts != null && unitParts.Length > 0 ? unitParts[0] : unit;
                // A scale-comparison unit ("twice as many as Tom") takes its entity from the name
                // after the marker, not from a name before the number.
                bool scaleComparison = unitHead != null && language.IsScaleComparisonMarker(unitHead);
                // The marker repeated two tokens after the number ("N times as … as") sets
                // scaleRepeated.
                bool scaleRepeated = scaleComparison && c + 2 < tokens.Count && SameSentence(c, c + 2)
                    && language.IsScaleComparisonMarker(tokens[c + 2].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant());
                if (scaleComparison)
                {
                    for (int k = c + 1; k < tokens.Count && k <= c + 8; k++)
                    {
                        if (language.IsScaleComparisonMarker(tokens[k]) && k + 1 < tokens.Count && IsCapitalizedEntity(language, tokens[k + 1]))
                        {
                            entity = tokens[k + 1].TrimEnd('.', ',', ';', ':', '?', '!');
                            break;
                        }
                    }
                }
                else
                {
                    // The entity is otherwise the nearest capitalized name within three tokens
                    // before the number.
                    for (int k = c - 1; k >= Math.Max(0, c - 3); k--)
                    {
                        if (IsCapitalizedEntity(language, tokens[k]))
                        {
                            entity = tokens[k].TrimEnd('.', ',', ';', ':', '?', '!');
                            break;
                        }
                    }
                }
                model.AddQuantity(value, unit, surface, true, perEach, perUnitRole, subtractive, percent, aggregate,
                    compareSubject, compareObject, compareDir, entity, SentenceOf(c), false, false, perPeriod, dimensionAxis,
                    additive, percentOfAggregate, remainder, scaleRepeated);
                Track(c);
            }
        }
    }

    private static bool IsCapitalizedEntity(ILanguage language, string token)
    {
        string word = token.TrimEnd('.', ',', ';', ':', '?', '!');
        // Two letters minimum, so a capital "I" or "A" starting a sentence is not taken as a name.
        return word.Length >= 2 && char.IsUpper(word[0]) && char.IsLetter(word[0])
            && !IsFunctionWord(language, word.ToLowerInvariant());
    }

    private static bool IsDistributiveMarker(ILanguage language, string word)
    {
        string w = word.Trim().TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
        if (w.Length == 0)
        {
            return false;
        }
        return language.IsDistributiveAdverb(w) || language.IsDistributiveQuantifier(w);
    }

    /// <summary>
    /// Records entities: the word after a determiner, capitalized names as agents, and the
    /// head word of each quantity's unit phrase.
    /// </summary>
    private static void ExtractEntities(ILanguage language, IReadOnlyList<string> tokens, SituationModel model)
    {
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            if (!IsDeterminer(language, tokens[i]))
            {
                continue;
            }
            string name = tokens[i + 1];
            // Entity names are unique case-insensitively; the first spelling seen is kept.
            if (!IsFunctionWord(language, name) && !LooksLikeNumberSurface(name)
                && !model.Entities.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                model.AddEntity(name, null, true);
            }
        }
        for (int i = 0; i < tokens.Count; i++)
        {
            string token = tokens[i];
            if (token.Length < 2 || !char.IsUpper(token[0]) || IsFunctionWord(language, token) || LooksLikeNumberSurface(token))
            {
                continue;
            }
            // Possessive endings are stripped ("Tom's" becomes "Tom"). A token holding an
            // apostrophe is finally cut at its first apostrophe.
            string bare = token.Contains('\'', StringComparison.Ordinal) ? token.TrimEnd('\'', 's', 'S') : token;
            if (bare.EndsWith('\'') || bare.EndsWith("'s", StringComparison.OrdinalIgnoreCase))
            {
                bare = bare.TrimEnd('s', 'S').TrimEnd('\'');
            }
            if (token.Contains('\'', StringComparison.Ordinal))
            {
                bare = token[..token.IndexOf('\'')];
            }
            // A capitalized sentence-start word that is a marker ("Altogether", "Each") is not an
            // agent.
            if (bare.Length >= 2 && char.IsUpper(bare[0])
                && (MarkerFeatures(language, model, bare.ToLowerInvariant())
                    & (LexFeature.AggregatorQuantifier | LexFeature.SubtractiveMarker | LexFeature.AdditiveMarker)) == 0
                && !model.Entities.Any(e => string.Equals(e.Name, bare, StringComparison.OrdinalIgnoreCase)))
            {
                model.AddEntity(bare, "agent", true);
            }
        }
        foreach (SituationQuantity q in model.Quantities)
        {
            string? unit = q.UnitOrRole;
            if (string.IsNullOrEmpty(unit))
            {
                continue;
            }
            // UnitOrRole is non-empty here but could be all spaces, so the head lookup relies on
            // the unit holding a word.
            string head = unit.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            if (!IsFunctionWord(language, head) && !IsUnitGlue(language, head)
                && !model.Entities.Any(e => string.Equals(e.Name, head, StringComparison.OrdinalIgnoreCase)))
            {
                model.AddEntity(head, "quantity-of", true);
            }
        }
    }

    /// <summary>
    /// Finds the last quantity interrogative ("how many", "how much", …) and records the
    /// unknown with its role, measure kind, description and goal unit. Without one, the last
    /// question sentence (or a trailing aggregate / subtractive statement) is recorded as an
    /// unspecified question.
    /// </summary>
    private static void ExtractUnknown(ILanguage language, string prompt, IReadOnlyList<string> tokens, SituationModel model)
    {
        static bool PriorState(ILanguage lang, string phrase)
        {
            string[] words = phrase.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i].ToLowerInvariant();
                if (lang.IsPriorStateGoalMarker(w))
                {
                    return true;
                }
                if (i + 1 < words.Length && lang.IsPriorStateGoalBigram(w, words[i + 1].ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;
        }
        static bool Average(ILanguage lang, string phrase)
        {
            foreach (string w in phrase.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (lang.IsAverageGoalMarker(w.ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;
        }
        bool IsAggregateGoal(string phrase)
        {
            string[] words = phrase.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i].ToLowerInvariant();
                if ((QuantityAttribution.Attribute(w, null, model.Vocab).Item1 & LexFeature.AggregatorQuantifier) != 0)
                {
                    return true;
                }
                // "in all" counts as an aggregate goal. A distributive universal ("in each") does
                // not.
                if (i > 0 && language.IsUniversalQuantifier(w) && !language.IsDistributiveQuantifier(w)
                    && language.IsContainmentPreposition(words[i - 1].ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;
        }
        bool IsSubtractiveWord(string w) =>
            (MarkerFeatures(language, model, w.ToLowerInvariant()) & LexFeature.SubtractiveMarker) != 0;
        bool IsDistributiveWord(string w) => language.IsDistributiveQuantifier(w.ToLowerInvariant());

        string lowerPrompt = prompt.ToLowerInvariant();
        (int start, int length, string? kind) = language.LastQuantityInterrogative(lowerPrompt);
        // No quantity interrogative was found, so the text of the last question sentence is taken
        // instead.
        if (start < 0 || kind == null)
        {
            int question = prompt.LastIndexOf('?');
            if (question > 0)
            {
                // The question text starts after the last period before the "?", or at the
                // prompt's start when there is none.
                int from = prompt.LastIndexOf('.', question - 1) + 1;
                string text = prompt[from..question].Trim();
                if (text.Length > 0)
                {
                    model.AddUnknown(text, "question", MathMeasureKind.Unspecified, PriorState(language, text), IsAggregateGoal(text),
                        RateTimeWord(language, text), false, null, null, false, false, null, null);
                }
                return;
            }
            string trimmed = prompt.TrimEnd();
            // Starting the search at length − 2 skips a final period, so the tail is the last
            // sentence and not an empty string.
            int lastStop = trimmed.LastIndexOf('.', Math.Max(0, trimmed.Length - 2));
            string tail = (lastStop >= 0 ? trimmed[(lastStop + 1)..] : trimmed).Trim();
            if (tail.Length > 0)
            {
                // A statement prompt is recorded as an unknown only when its last sentence is an
                // aggregate or subtractive statement; otherwise no unknown is added.
                if (IsAggregateGoal(tail))
                {
                    model.AddUnknown(tail, "question", MathMeasureKind.Unspecified, false, true, null, false, null, null, false, false, null, null);
                    return;
                }
                if (tail.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries).Any(IsSubtractiveWord))
                {
                    model.AddUnknown(tail, "question", MathMeasureKind.Unspecified, false, false, null, false, null, null, false, false, null, null);
                }
            }
            return;
        }
        int end = start + length;
        int mark = prompt.IndexOf('?', end);
        // The phrase after the interrogative runs to the next "?", or to the end when there is no
        // "?".
        string phrase = (mark < 0 ? prompt[end..] : prompt[end..mark]).Trim();
        phrase = TrimQuestionAuxiliaries(language, phrase);
        string role = kind switch
        {
            "length" => "distance",
            "duration" => "duration",
            "amount" => "amount",
            _ => LooksLikeRemainder(language, lowerPrompt) ? "remainder" : "count",
        };
        MathMeasureKind measure = kind switch
        {
            "length" => MathMeasureKind.Length,
            "duration" => MathMeasureKind.Temporal,
            "amount" => model.Quantities.Any(q => q.IsMoney) ? MathMeasureKind.Money : MathMeasureKind.Unspecified,
            _ => GoalMeasureFromHowManyTail(language, phrase, model.Vocab),
        };
        string description = kind switch
        {
            "length" => string.IsNullOrEmpty(phrase) ? "distance" : "distance (" + phrase + ")",
            "duration" => string.IsNullOrEmpty(phrase) ? "duration" : "duration (" + phrase + ")",
            "amount" => string.IsNullOrEmpty(phrase) ? "amount" : phrase,
            _ => string.IsNullOrEmpty(phrase)
                ? (LooksLikeRemainder(language, lowerPrompt) ? "remaining" : "count")
                : NormalizeRemainderDescription(language, phrase, lowerPrompt),
        };
        (string? goalUnit, string? goalUnitOf, bool goalCollective) = GoalUnitFromTail(language, phrase, model.Vocab);
        model.AddUnknown(description, role, measure, PriorState(language, phrase), IsAggregateGoal(phrase),
            RateTimeWord(language, phrase), Average(language, phrase), goalUnit, goalUnitOf, goalCollective,
            phrase.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries).Any(IsDistributiveWord),
            SubKindOfTail(language, phrase, model.Vocab), HeadKindOfTail(language, phrase, model.Vocab));
    }

    /// <summary>
    /// The goal unit of a question tail: the first content word that is a measure or temporal
    /// unit, or a collective numeral (with the noun after its complement preposition, and the
    /// collective flag set). Null otherwise.
    /// </summary>
    private static (string?, string?, bool) GoalUnitFromTail(ILanguage language, string tail, Vocab.Vocab? vocab)
    {
        if (string.IsNullOrWhiteSpace(tail))
        {
            return (null, null, false);
        }
        string[] words = tail.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i].Trim().TrimEnd('.', ',', '?', '!', ';', ':');
            if (word.Length == 0 || IsFunctionWord(language, word))
            {
                continue;
            }
            string lower = word.ToLowerInvariant();
            if (language.ComparativeDirection(lower) != 0)
            {
                continue;
            }
            LexFeature features = QuantityAttribution.Attribute(lower, null, vocab).Item1;
            if ((features & LexFeature.AggregatorQuantifier) != 0)
            {
                continue;
            }
            string canonical = language.CanonicalUnitName(lower);
            if ((features & (LexFeature.MeasureMoney | LexFeature.MeasureLength | LexFeature.MeasureWeight | LexFeature.MeasureVolume)) != 0
                || language.IsTemporalNoun(canonical))
            {
                return (canonical, null, false);
            }
            // A collective goal ("dozens of eggs") also returns the noun after its preposition,
            // which the canonical-unit pass needs.
            if (language.CollectiveNumeralCount(canonical) > 0)
            {
                string? of = null;
                if (i + 2 < words.Length
                    && language.IsNounComplementPreposition(words[i + 1].TrimEnd('.', ',', '?', '!', ';', ':').ToLowerInvariant()))
                {
                    string noun = words[i + 2].TrimEnd('.', ',', '?', '!', ';', ':').ToLowerInvariant();
                    if (noun.Length > 0 && !IsFunctionWord(language, noun))
                    {
                        of = language.SingularizeNoun(noun);
                    }
                }
                return (canonical, of, true);
            }
            // Only the first content word is tested; any other word there means no goal unit.
            return (null, null, false);
        }
        return (null, null, false);
    }

    /// <summary>The first content word of a question tail when it is a plain kind (no
    /// measure, aggregator, temporal or collective-numeral word); null otherwise.</summary>
    private static string? HeadKindOfTail(ILanguage language, string tail, Vocab.Vocab? vocab)
    {
        if (string.IsNullOrWhiteSpace(tail))
        {
            return null;
        }
        foreach (string raw in tail.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string word = raw.Trim().TrimEnd('.', ',', '?', '!', ';', ':');
            if (word.Length == 0 || IsFunctionWord(language, word))
            {
                continue;
            }
            string lower = word.ToLowerInvariant();
            if (language.ComparativeDirection(lower) != 0)
            {
                continue;
            }
            if ((QuantityAttribution.Attribute(lower, null, vocab).Item1 & (LexFeature.MeasureMoney | LexFeature.MeasureLength
                | LexFeature.MeasureWeight | LexFeature.MeasureVolume | LexFeature.AggregatorQuantifier)) != 0)
            {
                return null;
            }
            if (language.IsTemporalNoun(language.CanonicalUnitName(lower)))
            {
                return null;
            }
            if (language.CollectiveNumeralCount(lower) > 0)
            {
                return null;
            }
            return lower;
        }
        return null;
    }

    /// <summary>As <see cref="HeadKindOfTail"/>, but only when the kind word is followed by
    /// another content word (a modifier of that word).</summary>
    private static string? SubKindOfTail(ILanguage language, string tail, Vocab.Vocab? vocab)
    {
        if (string.IsNullOrWhiteSpace(tail))
        {
            return null;
        }
        string[] words = tail.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The loop stops one word early because the kind word must have a following word.
        for (int i = 0; i + 1 < words.Length; i++)
        {
            string word = words[i].Trim().TrimEnd('.', ',', '?', '!', ';', ':');
            if (word.Length == 0 || IsFunctionWord(language, word))
            {
                continue;
            }
            string lower = word.ToLowerInvariant();
            if (language.ComparativeDirection(lower) != 0)
            {
                continue;
            }
            if ((QuantityAttribution.Attribute(lower, null, vocab).Item1 & (LexFeature.MeasureMoney | LexFeature.MeasureLength
                | LexFeature.MeasureWeight | LexFeature.MeasureVolume | LexFeature.AggregatorQuantifier)) != 0)
            {
                return null;
            }
            if (language.IsTemporalNoun(language.CanonicalUnitName(lower)))
            {
                return null;
            }
            if (language.CollectiveNumeralCount(lower) > 0)
            {
                return null;
            }
            string next = words[i + 1].Trim().TrimEnd('.', ',', '?', '!', ';', ':');
            // A following stopword means there is no modifier, so no sub-kind is recorded.
            if (next.Length == 0 || IsFunctionWord(language, next))
            {
                return null;
            }
            return lower;
        }
        return null;
    }

    /// <summary>The measure kind named by the first content word of a "how many" tail;
    /// a count by default.</summary>
    private static MathMeasureKind GoalMeasureFromHowManyTail(ILanguage language, string tail, Vocab.Vocab? vocab = null)
    {
        if (string.IsNullOrWhiteSpace(tail))
        {
            return MathMeasureKind.Count;
        }
        foreach (string raw in tail.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string word = raw.Trim().TrimEnd('.', ',', '?', '!', ';', ':');
            if (word.Length == 0 || IsFunctionWord(language, word) || language.ComparativeDirection(word.ToLowerInvariant()) != 0)
            {
                continue;
            }
            LexFeature features = QuantityAttribution.Attribute(word, null, vocab).Item1;
            if ((features & LexFeature.AggregatorQuantifier) != 0)
            {
                continue;
            }
            if ((features & LexFeature.MeasureMoney) != 0)
            {
                return MathMeasureKind.Money;
            }
            if ((features & LexFeature.MeasureLength) != 0)
            {
                return MathMeasureKind.Length;
            }
            if ((features & LexFeature.MeasureWeight) != 0)
            {
                return MathMeasureKind.Weight;
            }
            if ((features & LexFeature.MeasureVolume) != 0)
            {
                return MathMeasureKind.Volume;
            }
            if ((features & LexFeature.MeasureRate) != 0)
            {
                return MathMeasureKind.Rate;
            }
            if ((features & (LexFeature.TemporalNoun | LexFeature.TemporalHead)) != 0)
            {
                return MathMeasureKind.Temporal;
            }
            // The first content word decides the measure; a word with no measure feature means a
            // count.
            return MathMeasureKind.Count;
        }
        return MathMeasureKind.Count;
    }

    /// <summary>Prefixes "remaining" to a count description when the prompt or the tail
    /// carries a remainder cue; a comparative tail ("more … than") is kept as is.</summary>
    private static string NormalizeRemainderDescription(ILanguage language, string tail, string lowerPrompt)
    {
        string trimmed = tail.Trim();
        string[] words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool hasDirection = false;
        bool hasParticle = false;
        foreach (string raw in words)
        {
            string w = raw.TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
            if (w.Length == 0)
            {
                continue;
            }
            if (language.ComparativeDirection(w) != 0)
            {
                hasDirection = true;
            }
            if (language.IsComparativeParticle(w))
            {
                hasParticle = true;
            }
        }
        // A comparative tail ("more … than") is never given a remainder prefix.
        if (hasDirection && hasParticle)
        {
            return trimmed;
        }
        bool tailCue = words.Any(w => language.IsRemainderCue(w.TrimEnd('.', ',', ';', ':', '?', '!')));
        if (LooksLikeRemainder(language, lowerPrompt) && !tailCue)
        {
            return "remaining " + trimmed;
        }
        // A remainder cue in the tail itself reduces the description to "remaining" plus the first
        // word.
        if (tailCue && words.Length != 0 && !IsFunctionWord(language, words[0]) && !language.IsRemainderCue(words[0]))
        {
            return "remaining " + words[0];
        }
        return trimmed;
    }

    private static bool LooksLikeRemainder(ILanguage language, string lowerPrompt) =>
        language.MentionsRemainderCue(lowerPrompt);

    /// <summary>Drops the leading question auxiliaries ("do", "does", …) of a tail.</summary>
    private static string TrimQuestionAuxiliaries(ILanguage language, string tail)
    {
        string[] words = tail.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int count = 0;
        while (count < words.Length && language.IsQuestionAuxiliary(words[count]))
        {
            count++;
        }
        if (count == 0)
        {
            return tail;
        }
        return string.Join(' ', words[count..]);
    }

    /// <summary>A positive integer ratio token ("2:3") split into its two parts.</summary>
    private static bool TryParseRatioPair(string token, out double a, out double b, out string surface)
    {
        a = b = 0;
        surface = token;
        // Commas are dropped and trailing sentence punctuation is trimmed before splitting.
        string cleaned = token.Replace(",", "", StringComparison.Ordinal).TrimEnd('.', ';', '!', '?');
        int colon = cleaned.IndexOf(':', StringComparison.Ordinal);
        if (colon <= 0 || colon >= cleaned.Length - 1)
        {
            return false;
        }
        if (!int.TryParse(cleaned[..colon], NumberStyles.Integer, CultureInfo.InvariantCulture, out int left)
            || !int.TryParse(cleaned[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int right)
            || left <= 0 || right <= 0)
        {
            return false;
        }
        a = left;
        b = right;
        surface = cleaned;
        return true;
    }

    /// <summary>
    /// Tokenizes the prompt on whitespace and punctuation, keeping the original casing.
    /// Number glue (decimal and thousands separators, "H:MM" colons, "a/b" slashes, a trailing
    /// "%", a minus after a number) stays inside the token; "$" is its own token.
    /// </summary>
    private static List<string> Tokenize(string prompt) => Tokenize(prompt, out _, out _);

    /// <summary>
    /// As above, but also returns a parallel per-token sentence index (advanced at "." / "?" /
    /// "!" and at a second decimal point ending a number) and a per-token flag marking a
    /// preceding comma clause break.
    /// </summary>
    private static List<string> Tokenize(string prompt, out List<int> sentenceIds, out List<bool> clauseBreaks)
    {
        List<string> list = [];
        List<int> ids = [];
        List<bool> breaks = [];
        StringBuilder sb = new();
        int sentence = 0;
        bool pendingBreak = false;
        // A number token ending in "." is a number at the end of a sentence.
        void Flush()
        {
            if (sb.Length == 0)
            {
                return;
            }
            string surface = sb.ToString();
            bool sent = false;
            // A number surface with a trailing "." is a sentence-ending number ("costs 5."). The
            // period is removed and the sentence index advances after the token.
            if (surface.Length > 1 && surface[^1] == '.' && LooksLikeNumberSurface(surface[..^1]))
            {
                surface = surface[..^1];
                sent = true;
            }
            list.Add(surface);
            ids.Add(sentence);
            breaks.Add(pendingBreak);
            pendingBreak = false;
            sb.Clear();
            if (sent)
            {
                sentence++;
            }
        }
        foreach (char c in prompt)
        {
            // "$" is a standalone currency-symbol token.
            if (c == '$')
            {
                Flush();
                list.Add("$");
                ids.Add(sentence);
                breaks.Add(pendingBreak);
                pendingBreak = false;
                continue;
            }
            // A minus directly after a number stays in the token ("5-pound").
            if (c == '-' && sb.Length > 0 && LooksLikeNumberSurface(sb.ToString()))
            {
                sb.Append(c);
                continue;
            }
            bool IsSeparator;
            if (char.IsLetterOrDigit(c) || (c is (',' or '.' or '/' or ':')))
            {
                if (c is ',' or '.')
                {
                    // A comma or period glues into a number token; elsewhere it is punctuation.
                    IsSeparator = true;
                }
                else
                {
                    IsSeparator = false;
                }
                if (IsSeparator)
                {
                    if (sb.Length == 0 && c == '.')
                    {
                        // A leading period starts a decimal fraction (".75").
                        sb.Append(c);
                    }
                    else if (sb.Length > 0 && LooksLikeNumberSurface(sb.ToString()))
                    {
                        string partial = sb.ToString();
                        // "1.5." means a second period after a decimal: the number ends and a new
                        // sentence starts.
                        if (c == '.' && partial.Contains('.', StringComparison.Ordinal))
                        {
                            // A second decimal point ends the number and the sentence.
                            Flush();
                            sentence++;
                        }
                        else
                        {
                            sb.Append(c);
                        }
                    }
                    else
                    {
                        Flush();
                        if (c == '.')
                        {
                            sentence++;
                        }
                        else
                        {
                            // A comma outside a number marks a clause break on the next token.
                            pendingBreak = true;
                        }
                    }
                }
                else if (c == ':')
                {
                    // A colon joins only an integer left side ("3:20").
                    if (sb.Length > 0 && LooksLikeIntegerSurface(sb.ToString()))
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        Flush();
                    }
                }
                else if (c == '/')
                {
                    // A slash joins a simple integer-over-integer fraction ("5/7") or a glued
                    // number-unit's rate ("60km/h").
                    string partial = sb.ToString();
                    if (sb.Length > 0 && (LooksLikeIntegerSurface(partial) || TryParseGluedNumberUnit(partial, out _, out _, out _))
                        && !partial.Contains('/', StringComparison.Ordinal))
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        Flush();
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            else if (c == '%' && sb.Length > 0 && LooksLikeNumberSurface(sb.ToString()))
            {
                // A percent sign attaches to its number ("30%") and ends the token.
                sb.Append(c);
                Flush();
            }
            else
            {
                Flush();
                // "!" and "?" end a sentence; other characters only end the token.
                if (c is '!' or '?')
                {
                    sentence++;
                }
            }
        }
        Flush();
        sentenceIds = ids;
        clauseBreaks = breaks;
        return list;
    }

    /// <summary>
    /// True when the text holds at least one digit and otherwise only '.' and ',', with at
    /// most one '/' and at most one ':'.
    /// </summary>
    private static bool LooksLikeNumberSurface(string s)
    {
        if (s.Length == 0)
        {
            return false;
        }

        bool hasDigit = false;
        int colons = 0;
        int slashes = 0;
        foreach (char c in s)
        {
            if (char.IsAsciiDigit(c))
            {
                hasDigit = true;
            }
            else if (c is not ('.' or ','))
            {
                switch (c)
                {
                    case '/':
                        if (++slashes > 1)
                        {
                            return false;
                        }

                        break;
                    case ':':
                        if (++colons > 1)
                        {
                            return false;
                        }

                        break;
                    default:
                        return false;
                }
            }
        }

        // Separators alone, such as "." or ",", do not make a number; at least one digit is
        // needed.
        return hasDigit;
    }

    /// <summary>True when every character is a plain ASCII digit — the only shape a
    /// clock component or a fraction side may take (no sign, no decimal point, no
    /// separator). Empty does not qualify.</summary>
    private static bool LooksLikeIntegerSurface(string s)
    {
        if (s.Length == 0)
        {
            return false;
        }

        foreach (char c in s)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The first word of a unit phrase ("watermelon pieces" → "watermelon";
    /// "dozen eggs" → "dozen").</summary>
    private static string UnitHeadOf(string unitOrRole)
    {
        string[] words = unitOrRole.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The caller passes a non-empty unit phrase, so words[0] exists.
        return words[0];
    }

    /// <summary>A joined money token ("$60.50", "$1,000") → its amount; the surface is
    /// the token itself.</summary>
    private static bool TryParseMoneyToken(string token, out double value, out string surface)
    {
        value = 0;
        surface = token;
        if (token.Length < 2 || token[0] != '$')
        {
            return false;
        }

        string body = token[1..].Replace(",", "", StringComparison.Ordinal);
        // Commas are thousands separators, so "$1,000" becomes 1000. "$" alone, or an infinite
        // value, is rejected.
        if (body.Length == 0
            || !double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || !double.IsFinite(value))
        {
            return false;
        }

        surface = token;
        return true;
    }

    /// <summary>
    /// Recognizes a number fused directly to a unit word with no space ("3cm", "5.5kg",
    /// "5cups", "20/h"). The parse anchors at the token's first character, so a digit inside a word
    /// never fires; the unit is everything after the numeral, which must start with a letter, or
    /// with a slash and a letter.
    /// </summary>
    private static bool TryParseGluedNumberUnit(string token, out double value, out string surface, out string unit)
    {
        value = 0;
        surface = token;
        unit = "";
        if (token.Length < 2 || !char.IsAsciiDigit(token[0]))
        {
            return false;
        }

        int i = 0;
        bool sawDot = false;
        while (i < token.Length)
        {
            if (char.IsAsciiDigit(token[i]))
            {
                i++;
            }
            else if (token[i] == '.' && !sawDot)
            {
                sawDot = true;
                i++;
            }
            else
            {
                break;
            }
        }

        // No numeral at all, or nothing after it, is not a glued number-unit.
        if (i == 0 || i >= token.Length)
        {
            return false;
        }

        if (!char.IsLetter(token[i]) && !(token[i] == '/' && i + 1 < token.Length && char.IsLetter(token[i + 1])))
        {
            return false;
        }

        string number = token[..i];
        string rest = token[i..];
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || !double.IsFinite(value))
        {
            return false;
        }

        // The surface is only the numeral; the unit text goes to its own out parameter.
        surface = number;
        unit = rest;
        return true;
    }

    /// <summary>The feature mask of a prompt word — its <see cref="QuantityAttribution"/>
    /// features, plus the bundled lexicon's seed features of its verb lemma when the word
    /// itself carries neither an aggregator nor a subtractive marker.</summary>
    internal static LexFeature MarkerFeatures(ILanguage language, SituationModel model, string word)
    {
        LexFeature features = QuantityAttribution.Attribute(word, null, model.Vocab).Item1;
        // A word that already carries an aggregator or subtractive feature keeps its own features
        // and skips the lemma lookup.
        if ((features & (LexFeature.AggregatorQuantifier | LexFeature.SubtractiveMarker)) != 0)
        {
            return features;
        }
        Lexicon.Lexicon seed = Lexicon.Lexicon.Bundled;
        string? lemma = language.LemmatizeVerb(word, seed.SeedKnowsLemma);
        // Seed features are added only when lemmatizing changed the word, so an inflected verb
        // ("took") takes its lemma's markers.
        if (lemma is not null && lemma != word)
        {
            features |= seed.SeedFeaturesByLemma(lemma);
        }
        return features;
    }

    /// <summary>
    /// True when any word of <paramref name="phrase"/> passes <paramref name="predicate"/>
    /// after the extractor's own punctuation trim + lower-case normalization.
    /// </summary>
    private static bool PhraseHasWord(string phrase, Func<string, bool> predicate)
    {
        foreach (string raw in phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (predicate(raw.TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant()))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsDeterminer(ILanguage language, string word) =>
        language.IsIndefiniteArticle(word) || language.IsDefiniteDeterminer(word);

    private static bool IsUnitGlue(ILanguage language, string word) =>
        language.IsRatePreposition(word) || language.IsIndefiniteArticle(word);

    private static bool IsFunctionWord(ILanguage language, string word) =>
        language.IsExtractionStopword(word);

    /// <summary>
    /// Resolves a single token (as glued by <see cref="Tokenize(string)"/>) to a numeric value:
    /// a clock display ("3:45" — hour 0–23 ':' minutes 0–59, folded to a fractional hour), a
    /// digit fraction ("3/4"), a plain or decimal number ("12", "2.5", trailing '%' ignored), or
    /// a language number word ("twelve"). Returns false rather than guessing when the token is
    /// none of these; the surface is the token as written.
    /// </summary>
    private static bool TryParseNumberToken(ILanguage language, string token, out double value, out string surface)
    {
        surface = token;
        string cleaned = token.Replace(",", "", StringComparison.Ordinal).TrimEnd('%');

        if (cleaned.Length > 0 && (char.IsAsciiDigit(cleaned[0]) || cleaned[0] == '.'))
        {
            int colon = cleaned.IndexOf(':', StringComparison.Ordinal);
            // A clock value becomes a fractional hour. Example: 3:45 gives 3.75. Hours over 23 or
            // minutes over 59 fall through to the other readings.
            if (colon > 0 && colon < cleaned.Length - 1
                && int.TryParse(cleaned[..colon], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hour)
                && int.TryParse(cleaned[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minute)
                && hour is >= 0 and <= 23 && minute is >= 0 and <= 59)
            {
                value = hour + (minute / 60.0);
                return true;
            }
            int slash = cleaned.IndexOf('/', StringComparison.Ordinal);
            // A slash fraction needs integer sides and a positive denominator; "3/0" is rejected.
            if (slash > 0 && slash < cleaned.Length - 1 && !cleaned.Contains('.', StringComparison.Ordinal)
                && !cleaned.Contains(':', StringComparison.Ordinal)
                && int.TryParse(cleaned[..slash], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sn)
                && int.TryParse(cleaned[(slash + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sd)
                && sd > 0)
            {
                value = (double)sn / sd;
                return true;
            }
            if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value))
            {
                return true;
            }
        }

        string lower = token.ToLowerInvariant();
        // An indefinite article is explicitly not read as 1, so "a box" does not count as a
        // quantity.
        if (language.IsIndefiniteArticle(lower))
        {
            value = 0;
            return false;
        }
        if (language.NumberWordValue(lower) is { } number)
        {
            value = number;
            return true;
        }
        value = 0;
        return false;
    }

    /// <summary>The temporal word right after an indefinite article, rate preposition or
    /// distributive quantifier in a phrase ("each week" → "week"); null when there is none.</summary>
    private static string? RateTimeWord(ILanguage lang, string phrase)
    {
        string[] words = phrase.Split([' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries);
        // The scan starts at 1 because the temporal word needs a preceding cue word.
        for (int i = 1; i < words.Length; i++)
        {
            string prev = words[i - 1].ToLowerInvariant();
            if (lang.IsIndefiniteArticle(prev) || lang.IsRatePreposition(prev) || lang.IsDistributiveQuantifier(prev))
            {
                string cand = words[i].ToLowerInvariant();
                if (lang.IsTemporalNoun(cand))
                {
                    return cand;
                }
            }
        }
        return null;
    }
}
