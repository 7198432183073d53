/*
 * Answers a fixed set of trick riddles by spotting cue words in the tokenized prompt. TryMatch
 * runs the detectors in a fixed order and stops at the first that fits, so a prompt tripping two
 * detectors gets the earlier one's answer. Each detector asks the shared English language object
 * whether tokens fall into cue sets. It then stores either finished text (op text) or a bare
 * number (op expr), which Invoke returns with a period added. All answer wording comes from the
 * language object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>Classic trick riddles (months, Moses, Monty) answered from the prompt’s own words.</summary>
public sealed class RiddleCommonsBuiltin : IHostBuiltinTool
{
    /// <summary>
    /// This one English instance serves every cue test and every answer text for all the static
    /// methods below.
    /// </summary>
    private static readonly Language.ILanguage Lang = new Language.English.English();

    public string Name => "riddle_commons";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        var t = BuiltinPromptNormalize.Tokenize(prompt);
        // Prompts under three tokens are rejected before any detector runs.
        if (t.Count < 3) return false;

        return TryMonthsHaveDays(t, match)
            || TryPassPlace(t, match)
            || TryDirtInHole(t, match)
            || TryBurySurvivors(t, match)
            || TryFamilySisters(t, match)
            || TryMosesArk(t, match)
            || TryCowsDrink(t, match)
            || TryWidowMarry(t, match)
            || TryNamedFourthSon(t, match)
            || TryMontyNoReveal(t, match)
            || TryRaceAllTogether(t, match)
            || TryStoriesAboveGround(t, match)
            || TryPolarArithYesNo(t, match);
    }

    /// <summary>
    /// expr answers only gain a trailing period; an unknown op gives the language's can't-answer
    /// text.
    /// </summary>
    public string Invoke(BuiltinMatch match) =>
        match.Get("op", "") switch
        {
            "text" => match.Get("text", ""),
            "expr" => match.Get("left", "") + ".",
            _ => Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.CantAnswer)
        };

    private static bool Cue(Language.HostBuiltinCue c, string tok) =>
        Lang.IsHostBuiltinCue(c, tok);

    /// <summary>
    /// True when any single token belongs to the cue set, wherever it sits. Most detectors check
    /// only which cue sets are present, not their order.
    /// </summary>
    private static bool Any(List<string> t, Language.HostBuiltinCue c) =>
        t.Exists(w => Cue(c, w));

    private static bool TryMonthsHaveDays(List<string> t, BuiltinMatch match)
    {
        // All of the MonthNoun, HaveWith, FullMonthDayCount, How and Many sets must appear; the
        // answer is the constant 12, shown as '12.'.
        if (!Any(t, Language.HostBuiltinCue.MonthNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.HaveWith)) return false;
        if (!Any(t, Language.HostBuiltinCue.FullMonthDayCount)) return false;
        if (!Any(t, Language.HostBuiltinCue.How) || !Any(t, Language.HostBuiltinCue.Many)) return false;
        match.Set("op", "expr");
        match.Set("left", "12");
        return true;
    }

    /// <summary>Generic “position in line” — answer is the place they named.</summary>
    private static bool TryPassPlace(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.PassVerb)) return false;
        if (!Any(t, Language.HostBuiltinCue.PlaceNoun)) return false;

        string? place = null;
        // An ordinal that is followed by a place noun, or that comes after a token the language
        // classifies as a preposition, wins at once. Otherwise the first ordinal seen is kept as
        // the fallback.
        for (var i = 0; i < t.Count; i++)
        {
            var p = Lang.NormalizeOrdinalPlace(t[i]);
            if (p is null) continue;

            var nextNoun = i + 1 < t.Count && Cue(Language.HostBuiltinCue.PlaceNoun, t[i + 1]);
            var afterPrep = i > 0 && Lang.Classify(t[i - 1]) == Brabevex.Engine.Tokens.OpClass.Prep;
            if (nextNoun || afterPrep) { place = p; break; }
            place ??= p;
        }

        if (place is null) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.PlaceYouAreIn, place));
        return true;
    }

    private static bool TryDirtInHole(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.HoleNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.DirtMaterial)) return false;
        if (!Any(t, Language.HostBuiltinCue.QuantityAsk)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.DirtInHoleNone));
        return true;
    }

    private static bool TryBurySurvivors(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.SurvivorNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.BuryVerb)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.DontBurySurvivors));
        return true;
    }

    private static bool TryFamilySisters(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.SisterNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.BrotherNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.How) || !Any(t, Language.HostBuiltinCue.Many)) return false;

        var k = -1;
        // Looks for an each/every cue, then within the next five tokens a has/have cue, a number
        // and a sister noun in a row; 'each brother has 3 sisters' gives k 3.
        for (var i = 0; i + 2 < t.Count; i++)
        {
            if (!Cue(Language.HostBuiltinCue.EachEvery, t[i])) continue;
            for (var j = i + 1; j + 1 < t.Count && j < i + 6; j++)
            {
                if (!Cue(Language.HostBuiltinCue.HasHave, t[j])) continue;
                if (!TryInt(t[j + 1], out var n) || j + 2 >= t.Count) continue;
                if (!Cue(Language.HostBuiltinCue.SisterNoun, t[j + 2])) continue;
                k = (int)n;
                break;
            }
            if (k >= 0) break;
        }
        // k stays -1 when no pattern is found, and 0 is refused as well. The answer subtracts one,
        // so k 3 gives '2.'.
        if (k < 1) return false;
        match.Set("op", "expr");
        match.Set("left", (k - 1).ToString());
        return true;
    }

    private static bool TryMosesArk(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.FalseArkAgent)) return false;
        if (!Any(t, Language.HostBuiltinCue.ArkNoun)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.MosesNotArk));
        return true;
    }

    private static bool TryCowsDrink(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.CattleNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.DrinkVerb)) return false;
        if (!Any(t, Language.HostBuiltinCue.WhichWhat)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.CowsDrinkWater));
        return true;
    }

    private static bool TryWidowMarry(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.WidowNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.MarryVerb)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.WidowMarryNo));
        return true;
    }

    /// <summary>“X’s mother had … children; … the fourth son?” The name is the possessive one.</summary>
    private static bool TryNamedFourthSon(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.ChildNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.NameAsk)) return false;

        string? suspect = null;
        for (var i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            // Takes the first token longer than 's that ends in 's and has a parent-kin cue within
            // the next three tokens, so 'tom's mother' gives tom. This needs the tokenizer to
            // leave the possessive attached.
            if (!tok.EndsWith("'s", StringComparison.Ordinal) || tok.Length <= 2) continue;
            var name = tok[..^2];
            var hasParentKin = false;
            for (var j = i + 1; j < Math.Min(t.Count, i + 4); j++)
                if (Cue(Language.HostBuiltinCue.ParentKin, t[j])) { hasParentKin = true; break; }
            if (!hasParentKin) continue;
            suspect = name;
            break;
        }
        if (string.IsNullOrEmpty(suspect)) return false;

        // Only the first letter is upper-cased, giving Tom; the rest keeps the token's case.
        var pretty = char.ToUpperInvariant(suspect[0]) + suspect[1..];
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.FourthSonIs, pretty));
        return true;
    }

    private static bool TryMontyNoReveal(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.DoorNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.SwitchAsk)) return false;
        // A host-reveal cue vetoes the match, so only phrasings without a reveal get the
        // no-advantage answer.
        if (Any(t, Language.HostBuiltinCue.HostReveal)) return false;
        if (!Any(t, Language.HostBuiltinCue.Three)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.MontyNoAdvantage));
        return true;
    }

    /// <summary>Generic "N runners race" → 1 (all start/finish together). Decline forced-lane-asymmetric phrasings.</summary>
    private static bool TryRaceAllTogether(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.RaceAnimal)) return false;
        if (!Any(t, Language.HostBuiltinCue.RaceVerb)) return false;
        // A lane-constraint cue vetoes the match, leaving such prompts unanswered by this
        // detector.
        if (Any(t, Language.HostBuiltinCue.LaneConstraint)) return false;
        if (!Any(t, Language.HostBuiltinCue.HowBestWay)) return false;
        match.Set("op", "text");
        match.Set("text", Lang.FormatHostBuiltinAnswer(Language.HostBuiltinAnswer.RaceAllTogether));
        return true;
    }

    private static bool TryStoriesAboveGround(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.FloorNoun)) return false;
        if (!Any(t, Language.HostBuiltinCue.TopAdj)) return false;
        string? left = null;
        // Scans left to right and stops at the first hit. A hit is either an ordinal floor word
        // the language converts to a count, or a number 1..200 directly followed by a floor noun;
        // '10 floors' gives '10.'.
        for (var i = 0; i < t.Count; i++)
        {
            var c = Lang.FloorOrdinalToCount(t[i]);
            if (c is not null) { left = c; break; }
            if (TryInt(t[i], out var n) && n >= 1 && n <= 200 && i + 1 < t.Count &&
                Cue(Language.HostBuiltinCue.FloorNoun, t[i + 1]))
            {
                left = ((int)n).ToString();
                break;
            }
        }
        if (left is null) return false;
        match.Set("op", "expr");
        match.Set("left", left);
        return true;
    }

    /// <summary>“Is a + b equal to c?” answered yes or no.</summary>
    private static bool TryPolarArithYesNo(List<string> t, BuiltinMatch match)
    {
        if (!Any(t, Language.HostBuiltinCue.IsCopula)) return false;
        if (!Any(t, Language.HostBuiltinCue.EqualWord)) return false;
        if (!Any(t, Language.HostBuiltinCue.PlusOp) && !Any(t, Language.HostBuiltinCue.MinusOp)) return false;

        // Needs seven tokens from the copula on, as in 'is 2 plus 2 equal to 4': copula, number,
        // plus or minus, number, then an equal cue within the next four tokens.
        for (var i = 0; i + 6 < t.Count; i++)
        {
            if (!Cue(Language.HostBuiltinCue.IsCopula, t[i])) continue;
            if (!TryInt(t[i + 1], out var lhs)) continue;
            var plus = Cue(Language.HostBuiltinCue.PlusOp, t[i + 2]);
            var minus = Cue(Language.HostBuiltinCue.MinusOp, t[i + 2]);
            if (!plus && !minus) continue;
            if (!TryInt(t[i + 3], out var rhsMag)) continue;

            // Find EqualWord within i+4..i+7, then the next numeral after any ToPrep.
            int eqAt = -1;
            for (var j = i + 4; j < Math.Min(t.Count, i + 8); j++)
                if (Cue(Language.HostBuiltinCue.EqualWord, t[j])) { eqAt = j; break; }
            if (eqAt < 0) continue;
            double target = 0; var hasTarget = false;
            // Up to three tokens after the equal cue are searched. To-prepositions and any other
            // non-numbers are skipped, and the first number becomes the target.
            for (var j = eqAt + 1; j < Math.Min(t.Count, eqAt + 4); j++)
            {
                if (Cue(Language.HostBuiltinCue.ToPrep, t[j])) continue;
                if (!TryInt(t[j], out target)) continue;
                hasTarget = true;
                break;
            }
            if (!hasTarget) continue;

            // The sum or difference is compared with a small tolerance, so '2 plus 2 equal to 4'
            // gives the yes answer and 'equal to 5' gives no.
            var value = plus ? lhs + rhsMag : lhs - rhsMag;
            const double epsilon = 1e-9;
            var answer = Math.Abs(value - target) < epsilon ? Language.HostBuiltinAnswer.PolarYes : Language.HostBuiltinAnswer.PolarNo;
            match.Set("op", "text");
            match.Set("text", Lang.FormatHostBuiltinAnswer(answer));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Digit strings parse first, and other tokens go to BuiltinNumberParse. The result is a
    /// double, and callers that need an int cast it.
    /// </summary>
    private static bool TryInt(string tok, out double n)
    {
        if (double.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return true;
        if (BuiltinNumberParse.TryParseToken(tok, out var v)) { n = v; return true; }
        n = 0;
        return false;
    }
}
