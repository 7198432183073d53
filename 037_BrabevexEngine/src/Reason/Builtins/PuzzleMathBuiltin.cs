/*
 * Answers a set of classic trick word puzzles by scanning the tokenized prompt for cue words
 * supplied by the shared English language object. TryMatch tokenizes once and tries each
 * recognizer in turn. The first one that succeeds writes an "op" key plus either a "left" number
 * or finished "text" into the match, and Invoke later turns that match into the reply. The
 * recognizers share only the static language instance and the numeric helpers at the bottom, which
 * accept invariant-culture decimals, a leading dollar sign and whatever BuiltinNumberParse
 * accepts.
 */
using System;
using System.Collections.Generic;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>
/// Classic word puzzles via cue constants and semantic recognition only.
///
/// Scope:
///   - All-but-N       : "All but 3 die, how many are left" → 3
///   - Take-away-first  : "Before you eat 3, how many are there" → trick, answer 3
///   - Which-larger    : "0.4 vs 0.5 which larger"    → the 0.5
///   - Batball         : "bat + ball = 1.10, bat = 1.00, ball cost" → 0.05
///   - Soil/plant      : "5 pounds of soil grow 10 plants and remain" → 5
///   - Pound-compare   : "a pound of x and a pound of y, which weighs
///                        more" → same weight, or the larger measure
/// </summary>
public sealed class PuzzleMathBuiltin : IHostBuiltinTool
{
    /// <summary>
    /// One static English instance serves every cue lookup, unit normalization and answer template
    /// for all instances of this tool.
    /// </summary>
    private static readonly Brabevex.Engine.Language.ILanguage Lang =
        new Brabevex.Engine.Language.English.English();

    public string Name => "puzzle_math";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        var t = BuiltinPromptNormalize.Tokenize(prompt);
        // Prompts of fewer than four tokens are rejected before any recognizer runs, so none of
        // them has to guard very short input itself.
        if (t.Count < 4) return false;

        // Order matters because || stops at the first recognizer that returns true. A prompt
        // holding both a more-than pair and a which-larger cue is therefore answered as a
        // bat-and-ball puzzle. Each recognizer writes to the match only just before returning
        // true, so a failed attempt leaves the match clean for the next one.
        return TryAllButRemain(t, match)
            || TryTakeAwayYouHave(t, match)
            || TryFreeLimbsAfterHoldAndHandshake(t, match)
            || TryBatBall(t, match)
            || TryWhichLarger(t, match)
            || TryEqualPoundCompare(t, match)
            || TrySoilUnchanged(t, match);
    }

    /// <summary>
    /// An "expr" result is reformatted through BuiltinNumberParse and closed with a period. A
    /// "text" result is returned verbatim. Any other or missing op yields the can't-compute
    /// template.
    /// </summary>
    public string Invoke(BuiltinMatch match) => match.Get("op", "") switch
    {
        "expr" => Format(match.Get("left", "")) + ".",
        "text" => match.Get("text", ""),
        _ => Lang.FormatHostBuiltinAnswer(
            Brabevex.Engine.Language.HostBuiltinAnswer.CantCompute)
    };

    // ═════════════════════════════════════════════════════════════
    //  Cue accessors
    // ═════════════════════════════════════════════════════════════

    private static bool Cue(Brabevex.Engine.Language.HostBuiltinCue c, string tok)
        => Lang.IsHostBuiltinCue(c, tok);

    /// <summary>
    /// True when at least one token carries the cue, anywhere in the prompt and regardless of
    /// order.
    /// </summary>
    private static bool AnyCue(List<string> t, Brabevex.Engine.Language.HostBuiltinCue c)
        => t.Exists(w => Cue(c, w));

    // ═════════════════════════════════════════════════════════════
    //  96) "All but N ..." — universal + exceptive + N → N remain
    // ═════════════════════════════════════════════════════════════

    private static bool TryAllButRemain(List<string> t, BuiltinMatch match)
    {
        int butAt = -1;
        // Finds the first adjacent universal-then-exceptive pair; butAt points at the exceptive
        // word, so the count is expected immediately after it.
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.UniversalAll, t[i])
                && Cue(Brabevex.Engine.Language.HostBuiltinCue.ExceptiveBut, t[i + 1]))
            {
                butAt = i + 1;
                break;
            }
        }
        // The token right after the exceptive must parse as a number, whether as digits or through
        // BuiltinNumberParse.
        if (butAt < 0 || butAt + 1 >= t.Count) return false;
        if (!TryNum(t[butAt + 1], out double fixedCount)) return false;

        bool remainderIntent = false;
        // A survivor cue, or an adjacent how-many pair anywhere, confirms that the question asks
        // what remains; without either, the prompt is left for later recognizers.
        for (int i = 0; i < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.RemainderSurvivor, t[i]))
            {
                remainderIntent = true; break;
            }
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.How, t[i])
                && i + 1 < t.Count && Cue(Brabevex.Engine.Language.HostBuiltinCue.Many, t[i + 1]))
            {
                remainderIntent = true; break;
            }
        }
        if (!remainderIntent) return false;

        // The answer is the excepted count itself: in "all but 3 die, how many are left" the
        // answer is 3, whatever the starting total.
        match.Set("op", "expr");
        match.Set("left", fixedCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    // ═════════════════════════════════════════════════════════════
    //  97) "N limbs free, M holding"
    // ═════════════════════════════════════════════════════════════

    private static bool TryFreeLimbsAfterHoldAndHandshake(List<string> t, BuiltinMatch match)
    {
        // All six cue groups must be present before any number is read, which keeps this narrow
        // recognizer from firing on ordinary counting questions.
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.LimbNoun)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.FreeAdj)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.PickHoldVerb)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.HandshakeCue)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.SelfReflexive)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.How)
            || !AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.Many))
            return false;

        // total limbs: number before a limb noun, not "(a) one"
        double? limbTotal = null;
        // The total is the largest number directly before a limb noun. A preceding token that is
        // the one-article cue is skipped, so "a hand" is not read as a count of one.
        for (int i = 0; i < t.Count; i++)
        {
            if (!Cue(Brabevex.Engine.Language.HostBuiltinCue.LimbNoun, t[i])) continue;
            if (i == 0) continue;
            if (TryNum(t[i - 1], out double v)
                && !Cue(Brabevex.Engine.Language.HostBuiltinCue.ArticleOne, t[i - 1]))
            {
                if (!limbTotal.HasValue || v > limbTotal.Value) limbTotal = v;
            }
        }
        if (limbTotal is null || limbTotal < 1) return false;

        double? holding = null;
        // The first choice for the held count is the number directly before the first held-object
        // noun that has one.
        for (int i = 0; i < t.Count; i++)
        {
            if (!Cue(Brabevex.Engine.Language.HostBuiltinCue.HeldObjectNoun, t[i])) continue;
            if (i == 0) continue;
            if (TryNum(t[i - 1], out double v)) { holding = v; break; }
        }
        if (holding is null)
        {
            // Fallback: looks up to seven tokens after each hold verb for a number, skipping any
            // number equal to the limb total so the total is not mistaken for the held count.
            for (int i = 0; i < t.Count; i++)
            {
                if (!Cue(Brabevex.Engine.Language.HostBuiltinCue.PickHoldVerb, t[i])) continue;
                for (int j = i + 1; j < Math.Min(t.Count, i + 8); j++)
                {
                    if (!TryNum(t[j], out double hv)) continue;
                    if (Math.Abs(hv - limbTotal.Value) < 1e-9) continue;
                    holding = hv;
                    break;
                }
                if (holding is not null) break;
            }
        }
        if (holding is null || holding < 0) return false;

        // Two limbs are always deducted on top of the held count, and the result is floored at
        // zero. Example: 4 limbs with 1 held gives 4 - 1 - 2 = 1, while 2 limbs with 1 held gives
        // -1, reported as 0.
        double free = limbTotal.Value - holding.Value - 2;
        if (free < 0) free = 0;

        match.Set("op", "expr");
        match.Set("left", free.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    // ═════════════════════════════════════════════════════════════
    //  98) "Before you take N away, how many are there" — trick
    // ═════════════════════════════════════════════════════════════

    private static bool TryTakeAwayYouHave(List<string> t, BuiltinMatch match)
    {
        int takeAt = -1;
        // Accepts either take-away-N or take-N; the first position where either form begins wins.
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.TakeVerb, t[i])
                && Cue(Brabevex.Engine.Language.HostBuiltinCue.AwayParticle, t[i + 1]))
            { takeAt = i; break; }
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.TakeVerb, t[i])
                && i + 1 < t.Count
                && TryNum(t[i + 1], out _))
            { takeAt = i; break; }
        }
        if (takeAt < 0) return false;

        double n;
        // When the away particle follows the verb, the count is two tokens on, otherwise one; a
        // missing or non-numeric token there rejects the prompt.
        if (takeAt + 1 < t.Count
            && Cue(Brabevex.Engine.Language.HostBuiltinCue.AwayParticle, t[takeAt + 1]))
        {
            if (takeAt + 2 >= t.Count || !TryNum(t[takeAt + 2], out n)) return false;
        }
        else
        {
            if (takeAt + 1 >= t.Count || !TryNum(t[takeAt + 1], out n)) return false;
        }

        bool ask = false;
        // The question must ask what the agent has, through pronoun-have or do-pronoun-have; a
        // generic how-many question does not qualify.
        for (int i = 0; i < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.AgentPronoun, t[i])
                && i + 1 < t.Count
                && Cue(Brabevex.Engine.Language.HostBuiltinCue.HaveVerb, t[i + 1]))
            {
                ask = true; break;
            }
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.DoAux, t[i])
                && i + 1 < t.Count && Cue(Brabevex.Engine.Language.HostBuiltinCue.AgentPronoun, t[i + 1])
                && i + 2 < t.Count && Cue(Brabevex.Engine.Language.HostBuiltinCue.HaveVerb, t[i + 2]))
            {
                ask = true; break;
            }
        }
        if (!ask) return false;

        // The answer is the number taken: having taken 3, you have 3, whatever the starting
        // amount.
        match.Set("op", "expr");
        match.Set("left", n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    // ═════════════════════════════════════════════════════════════
    //  99) "Bat + ball together: X. Bat costs D more than ball" → find ball
    // ═════════════════════════════════════════════════════════════

    private static bool TryBatBall(List<string> t, BuiltinMatch match)
    {
        // The first more-than pair anchors the price difference.
        int moreThan = -1;
        for (int i = 0; i + 1 < t.Count; i++)
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.More, t[i])
                && Cue(Brabevex.Engine.Language.HostBuiltinCue.Than, t[i + 1]))
            { moreThan = i; break; }
        if (moreThan < 0) return false;

        double diff;
        // The difference is the money token just before "more"; failing that, it is the nearest
        // number further left.
        if (moreThan < 1 || !TryMoneyToken(t[moreThan - 1], out diff))
        {
            if (!TryFindMoneyBefore(t, moreThan, out diff)) return false;
        }
        double total;
        if (!TryFindTotal(t, diff, out total)) return false;
        // The total must exceed the difference, otherwise the ball price would be zero or
        // negative.
        if (total <= diff) return false;

        // Follows from ball + (ball + diff) = total. Example: total 1.10 and diff 1.00 give (1.10
        // - 1.00) / 2 = 0.05, not the intuitive 0.10.
        double ball = (total - diff) / 2.0;
        // A question cue is checked only after the arithmetic; without one, the computed value is
        // discarded and the prompt falls through.
        bool accept = AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.CheaperAsk)
            || AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.How)
            || AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.WhichWhat);
        if (!accept) return false;

        match.Set("op", "expr");
        match.Set("left", ball.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    // ═════════════════════════════════════════════════════════════
    //  100) "0.4 vs 0.5 which larger" → answer with the larger token
    // ═════════════════════════════════════════════════════════════

    private static bool TryWhichLarger(List<string> t, BuiltinMatch match)
    {
        // Only the first larger-adjective position matters; numbers are first collected from there
        // to the end.
        int largerIdx = t.FindIndex(w => Cue(Brabevex.Engine.Language.HostBuiltinCue.LargerAdj, w));
        if (largerIdx < 0) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.WhichWhat)) return false;

        // If fewer than two numbers follow the adjective, as in "0.4 or 0.5, which is larger", the
        // whole prompt is scanned instead.
        if (!TryCollectNumbers(t, largerIdx, t.Count, out var nums, out var surfaces)
            || nums.Count < 2)
        {
            if (!TryCollectNumbers(t, 0, t.Count, out nums, out surfaces) || nums.Count < 2)
                return false;
        }
        // The strict comparison keeps the first of equal maxima. The surface token, not the parsed
        // value, goes into the answer, so "0.50" is echoed as written.
        int maxIdx = 0;
        for (int i = 1; i < nums.Count; i++)
            if (nums[i] > nums[maxIdx]) maxIdx = i;

        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(
            Brabevex.Engine.Language.HostBuiltinAnswer.NumberIsLarger, surfaces[maxIdx]));
        return true;
    }

    // ═════════════════════════════════════════════════════════════
    //  101) "Equal-weight measures of X and Y, which weighs more?"
    // ═════════════════════════════════════════════════════════════

    private static bool TryEqualPoundCompare(List<string> t, BuiltinMatch match)
    {
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.WeighVerb)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.WhichWhat)) return false;

        // Each mass-unit token becomes one measure. Its amount is the number right before it, or 1
        // when none precedes it, as with "a pound".
        var measures = new List<(double amount, string unit)>();
        for (int i = 0; i < t.Count; i++)
        {
            if (!Cue(Brabevex.Engine.Language.HostBuiltinCue.MassUnit, t[i])) continue;
            double amt = 1.0;
            if (i > 0 && TryNum(t[i - 1], out double v)) amt = v;
            else if (i > 0 && Cue(Brabevex.Engine.Language.HostBuiltinCue.ArticleOne, t[i - 1]))
                amt = 1.0;
            measures.Add((amt, t[i]));
        }
        if (measures.Count < 2) return false;

        string u0 = Lang.NormalizeMassUnit(measures[0].unit);
        if (string.IsNullOrEmpty(u0)) return false;

        // Identical normalized units and amounts (within 1e-9) give the trick answer that they
        // weigh the same, as with a pound of feathers and a pound of bricks.
        if (measures.TrueForAll(m =>
            Lang.NormalizeMassUnit(m.unit) == u0
            && Math.Abs(m.amount - measures[0].amount) < 1e-9))
        {
            match.Set("op", "text");
            match.Set("text",
                Lang.FormatHostBuiltinAnswer(
                    Brabevex.Engine.Language.HostBuiltinAnswer.TheyWeighSame));
            return true;
        }

        // The heaviest measure is picked by raw amount, first on ties. The following check rejects
        // any prompt whose normalized units differ, so only same-unit amounts are ever compared.
        int heavier = 0;
        for (int i = 1; i < measures.Count; i++)
            if (measures[i].amount > measures[heavier].amount) heavier = i;

        if (!measures.TrueForAll(m =>
            Lang.NormalizeMassUnit(m.unit) == u0)) return false;

        // The answer names the heavier measure with its unit as the prompt wrote it, adding a
        // material when one is found after it.
        string? materialFrom = TryMaterialAfterMeasure(t, measures[heavier]);
        string amtText = Format(measures[heavier].amount);
        string unitText = measures[heavier].unit;

        match.Set("op", "text");
        match.Set("text", materialFrom is null
            ? Lang.FormatHostBuiltinAnswer(
                Brabevex.Engine.Language.HostBuiltinAnswer.NUnitWeighsMore, amtText, unitText)
            : Lang.FormatHostBuiltinAnswer(
                Brabevex.Engine.Language.HostBuiltinAnswer.NUnitOfMaterialWeighsMore,
                amtText, unitText, materialFrom));
        return true;
    }

    private static string? TryMaterialAfterMeasure(
        List<string> t, (double amount, string unit) measure)
    {
        for (int i = 0; i < t.Count; i++)
        {
            // Matches the unit by exact surface text, then requires the preceding number (or a
            // one-article when the amount is 1) to equal the measure's amount. This picks the
            // right occurrence when both measures share a unit.
            if (t[i] != measure.unit) continue;
            bool amtOk = false;
            if (i > 0 && TryNum(t[i - 1], out double v) && Math.Abs(v - measure.amount) < 1e-9)
                amtOk = true;
            else if (i > 0 && Cue(Brabevex.Engine.Language.HostBuiltinCue.ArticleOne, t[i - 1])
                     && Math.Abs(measure.amount - 1.0) < 1e-9)
                amtOk = true;
            if (!amtOk) continue;

            // The material is the token after a preposition that follows the unit, e.g. the word
            // after "of" in "2 pounds of sand". An article in that slot gives no material, and the
            // scan moves on.
            if (i + 1 < t.Count && Lang.Classify(t[i + 1]) == OpClass.Prep)
            {
                if (i + 2 < t.Count
                    && !Cue(Brabevex.Engine.Language.HostBuiltinCue.ArticleOne, t[i + 2]))
                    return t[i + 2];
            }
        }
        return null;
    }

    // ═════════════════════════════════════════════════════════════
    //  102) "5 pounds of soil grow plants which grow 10 plants" → 5 (mass)
    // ═════════════════════════════════════════════════════════════

    private static bool TrySoilUnchanged(List<string> t, BuiltinMatch match)
    {
        // Both a soil cue and a growing-plant cue are required; the answer is the soil mass as
        // stated, so plant counts elsewhere never affect it.
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.SoilMass)) return false;
        if (!AnyCue(t, Brabevex.Engine.Language.HostBuiltinCue.GrowingPlant)) return false;

        double? soilMass = null;
        // The first soil cue with a number within four tokens before it supplies the mass.
        for (int i = 0; i < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.SoilMass, t[i])
                && TryMassBefore(t, i, out double n))
            { soilMass = n; break; }
        }
        if (soilMass is null) return false;

        match.Set("op", "expr");
        match.Set("left", soilMass.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    private static bool TryMassBefore(List<string> t, int at, out double n)
    {
        n = 0;
        // Walks leftward at most four tokens, nearest first, stopping at the prompt start.
        // One-article tokens are passed over, so a count further left can still be used.
        for (int j = at - 1; j >= Math.Max(0, at - 4); j--)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.ArticleOne, t[j])) continue;
            if (TryNum(t[j], out n)) return true;
        }
        return false;
    }

    // ═════════════════════════════════════════════════════════════
    //  Shared helpers
    // ═════════════════════════════════════════════════════════════

    private static bool TryMoneyToken(string tok, out double value)
    {
        // Strips leading dollar signs, as in "$1.10".
        var bare = tok.TrimStart('$');
        return TryNum(bare, out value);
    }

    private static bool TryNum(string tok, out double value)
    {
        value = 0;
        if (string.IsNullOrEmpty(tok)) return false;
        var bare = tok.TrimStart('$');
        // Invariant culture fixes the decimal separator as a period whatever the host locale;
        // Float style allows signs, decimals and exponents.
        if (double.TryParse(bare, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out value))
            return true;
        // Tokens the float parse rejects get a second chance through BuiltinNumberParse as whole
        // numbers.
        if (BuiltinNumberParse.TryParseToken(bare, out long iv))
        { value = iv; return true; }
        return false;
    }

    private static bool TryFindMoneyBefore(List<string> t, int before,
                                            out double value)
    {
        value = 0;
        // Scans leftward from the anchor and returns the nearest token that reads as money; every
        // non-numeric token, money-unit words included, is stepped over.
        for (int i = before - 1; i >= 0; i--)
        {
            if (TryMoneyToken(t[i], out value)) return true;
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.MoneyUnit, t[i]))
                continue;
        }
        return false;
    }

    private static bool TryFindTotal(List<string> t, double diff, out double total)
    {
        total = 0;
        // Three tiers, first hit wins: a compound dollars-and-cents phrase, then a money token
        // near a cost-total cue, then any money token. Each tier rejects a value equal to the
        // difference, so the difference cannot double as the total.
        if (TryFindCompoundMoney(t, out double v) && Math.Abs(v - diff) > 1e-9)
        { total = v; return true; }

        for (int i = 0; i < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.CostTotalCue, t[i]))
            {
                // The window runs from three tokens before the cue to five after it, clipped to
                // the prompt.
                for (int j = Math.Max(0, i - 3); j < Math.Min(t.Count, i + 6); j++)
                {
                    // A number followed by a cent unit is skipped, so "10 cents" is not taken as a
                    // total of 10.
                    if (j + 1 < t.Count
                        && Cue(Brabevex.Engine.Language.HostBuiltinCue.CentUnit, t[j + 1]))
                        continue;
                    if (TryMoneyToken(t[j], out double tv) && Math.Abs(tv - diff) > 1e-9)
                    { total = tv; return true; }
                }
            }
        }
        for (int i = 0; i < t.Count; i++)
        {
            if (i + 1 < t.Count && Cue(Brabevex.Engine.Language.HostBuiltinCue.CentUnit, t[i + 1]))
                continue;
            if (TryMoneyToken(t[i], out double tv) && Math.Abs(tv - diff) > 1e-9)
            { total = tv; return true; }
        }
        return false;
    }

    private static bool TryFindCompoundMoney(List<string> t, out double value)
    {
        value = 0;
        // Needs the five-token shape: number, dollar unit, "and", number, cent unit. Example: "1
        // dollar and 10 cents" gives 1 + 10 / 100 = 1.10.
        for (int i = 0; i + 4 < t.Count; i++)
        {
            if (Cue(Brabevex.Engine.Language.HostBuiltinCue.DollarUnit, t[i + 1])
                && Cue(Brabevex.Engine.Language.HostBuiltinCue.AndConj, t[i + 2])
                && Cue(Brabevex.Engine.Language.HostBuiltinCue.CentUnit, t[i + 4])
                && TryNum(t[i], out double dol) && TryNum(t[i + 3], out double cents))
            {
                value = dol + cents / 100.0;
                return true;
            }
        }
        return false;
    }

    private static bool TryCollectNumbers(List<string> t, int from, int to,
                                          out List<double> nums, out List<string> surfaces)
    {
        nums = new List<double>(); surfaces = new List<string>();
        // The range is inclusive of "from" and exclusive of "to"; parsed values and their original
        // tokens stay index-aligned.
        for (int i = from; i < to; i++)
        {
            if (TryNum(t[i], out double v)) { nums.Add(v); surfaces.Add(t[i]); }
        }
        return nums.Count > 0;
    }

    private static string Format(string raw)
    {
        // Non-numeric text passes through unchanged.
        if (!TryNum(raw, out double v)) return raw;
        return BuiltinNumberParse.FormatNumber(v);
    }

    private static string Format(double n)
        => BuiltinNumberParse.FormatNumber(n);
}
