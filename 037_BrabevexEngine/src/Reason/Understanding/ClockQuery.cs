using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The clock read: recognises a question that asks "what time is it" / "what day is it" of the
/// operator's machine clock, or how many days a year or week has. The reader only routes; the
/// answering code reads a caller-injected clock.
/// </summary>
/// <remarks>Created by <see cref="Read"/>.</remarks>
/// <param name="Kind">Which clock question (<see cref="ClockAsk"/>).</param>
/// <param name="Place">The question's place span, if one was given with an "in" case; null otherwise.</param>
public sealed record ClockQuery(ClockAsk Kind, string? Place = null)
{
    /// <summary>The adposition "in" that marks a scope or place.</summary>
    private static readonly HashSet<string> In = new(StringComparer.Ordinal) { "in" };

    /// <summary>Closed-set interrogative "what" forms.</summary>
    private static readonly HashSet<string> WhatRoots = new(StringComparer.Ordinal) { "what", "what's", "whats" };

    /// <summary>
    /// Read a "What time is it" / "What is today's date?" / "How many days in a year" question,
    /// or <c>null</c> when the text is not one. The read is over the dependency parse with a
    /// closed set of clock nouns ("time", "date", "day", "year", "month"); any other shape is a refusal.
    /// </summary>
    /// <param name="lang">The resolution authority over which grammar tokens exist (surface in, ID out).</param>
    public static ClockQuery? Read(ILanguage lang, string question)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(question);

        var words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        // Fewer than two words cannot form any of the accepted shapes, so the parse is skipped.
        if (words.Count < 2) return null;
        var tree = new DependencyTree(DependencyPipeline.Parse(words));
        // The days-in count is tried first; a question it accepts never reaches the nominal
        // reader.
        return ReadDaysIn(tree) ?? ReadClockNominal(lang, tree);
    }

    /// <summary>
    /// "How many days in a year / week" — the clock-derived count. The counted head must be
    /// "days", with an "in" scope whose head carries a determiner and names a year or a week.
    /// </summary>
    private static ClockQuery? ReadDaysIn(DependencyTree t)
    {
        // How-many head: the counted noun HowManyAsk reads, or a root "days".
        var head = HowManyAsk.Counted(t);
        // Falls back to a root "days" when HowManyAsk finds no counted noun, e.g. a fragment with
        // no "how many".
        if (head is null && Root(t) is { } ri && t.Surface(ri) == "days") head = ri;
        // Only the plural "days" is counted; "how many hours in a day" returns null here.
        if (head is not { } d || t.Surface(d) != "days") return null;

        // The "in" scope under the counted head, which must carry a determiner.
        if (HowManyAsk.CasedScope(t, d, In) is not { } n)
            return null;
        // The determiner requirement means "days in year" without an article is refused.
        if (t.FirstChild(n, "det") is null)
            return null;
        return t.Surface(n) switch
        {
            "year" => new ClockQuery(ClockAsk.DaysInYear),
            "week" => new ClockQuery(ClockAsk.DaysInWeek),
            _ => null,
        };
    }

    /// <summary>
    /// The nominal clock shapes: a clock noun related to the root through one of a closed set of
    /// question shapes (copular "what time is it", a "what" determiner under a pronoun or "today"
    /// root, a copula root with only expletive subjects, a "what" root, or a verb with a pronoun
    /// indirect object and no subject). No fall-through: any other shape stays a refusal.
    /// </summary>
    private static ClockQuery? ReadClockNominal(ILanguage lang, DependencyTree t)
    {
        if (Root(t) is not { } r) return null;
        for (var i = 1; i <= t.Count; i++)
        {
            if (KindOf(t, i) is not { } kind) continue;

            // Copular shapes: the clock noun is the root with an expletive subject, or hangs off a
            // pronoun / "today" / copula root with a "what" determiner.
            var related = (i == r && SubjectIsExpletive(t, i) && (HasWhatDet(t, i) && t.FirstChild(i, "cop") is not null || HasWhatChild(t, i)))
                          || (HasWhatDet(t, i) && t.HeadOf(i) == r && ((t.Upos(r) == "PRON" || IsTodayMarker(t.Surface(r))) && t.FirstChild(r, "cop") is not null))
                          || (HasWhatDet(t, i) && t.HeadOf(i) == r && lang.IsCopulaForm(t.Surface(r)) && OtherSubjectsAreExpletive(t, r, i));

            // A "what" root with the clock noun as its subject, modifier or object, or a verb root
            // ("tell me the time") with the clock noun as its object.
            related = related
                || (WhatRoots.Contains(t.Surface(r)) && t.HeadOf(i) == r
                    && (Base(t.RelationOf(i)) is "nsubj" or "nmod" or "obj"))
                || (t.Upos(r) == "VERB" && t.HeadOf(i) == r && Base(t.RelationOf(i)) == "obj"
                    && HasPronounIobj(t, r) && t.FirstChild(r, "nsubj") is null);

            if (!related) continue;
            // A related noun with a stray modifier is skipped, not fatal; a later clock noun may
            // still match.
            if (!ModifiersAreClean(t, i, out var place)) continue;
            return new ClockQuery(kind, place);
        }
        return null;
    }

    /// <summary>
    /// The clock unit a noun names: "time" → Time; "date" / "day" → Date (Weekday when it carries
    /// a "week" nmod complement); "year" → Year; "month" → Month.
    /// </summary>
    private static ClockAsk? KindOf(DependencyTree t, int i)
    {
        ClockAsk? kind = t.Surface(i) switch
        {
            "time" => ClockAsk.Time,
            "date" => ClockAsk.Date,
            "day" => ClockAsk.Date,
            "year" => ClockAsk.Year,
            "month" => ClockAsk.Month,
            _ => null,
        };
        // "What day of the week" becomes Weekday; a plain "day" or "date" stays Date.
        return kind == ClockAsk.Date && HasWeekComplement(t, i) ? ClockAsk.Weekday : kind;
    }

    /// <summary>
    /// Modifier refusal + place capture: determiners, copulas, adverbial modifiers, punctuation,
    /// case and mark children pass, as do "what" children, expletive subjects, "today" markers as
    /// compound/nmod, an "of week" complement, and an "in" place (captured). Anything else refuses.
    /// </summary>
    private static bool ModifiersAreClean(DependencyTree t, int i, out string? place)
    {
        place = null;
        foreach (var (c, rel) in t.Children(i))
        {
            // "What" children pass regardless of relation, since the parser may attach them as
            // det, nsubj or other labels.
            if (WhatRoots.Contains(t.Surface(c))) continue;
            switch (Base(rel))
            {
                case "det" or "cop" or "advmod" or "punct" or "case" or "mark":
                    continue;
                case "nsubj":
                    // A pronoun subject or a "today" marker is geometry; a NAMED subject refuses.
                    if (t.Upos(c) == "PRON" || IsTodayMarker(t.Surface(c))) continue;
                    return false;
                // The when guard makes this case match only "today" markers; other compound/nmod
                // children fall to the next cases, and a non-today compound refuses by default.
                case "compound" or "nmod" when IsTodayMarker(t.Surface(c)):
                    continue;
                case "nmod" or "obl":
                    // The "of week" complement already chose Weekday in KindOf, so it is passed
                    // here rather than refused.
                    if (t.Surface(c) == "week" && HasCase(t, c, "of"))
                        continue;
                    // Only the last "in" place survives if several are present, since each
                    // overwrites place.
                    if (HowManyAsk.CaseToken(t, c, In) is not null) { place = PlaceSpan(t, c); continue; }
                    return false;
                default:
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The place-span surface: the head plus its flat/compound/amod descendants, in original
    /// order — derived from the parse, never string-sliced.
    /// </summary>
    private static string PlaceSpan(DependencyTree t, int head)
    {
        // SortedSet keeps token indices ascending, so the joined span follows sentence order
        // however the walk reached them.
        var seen = new SortedSet<int> { head };
        var stack = new Stack<int>();
        stack.Push(head);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            foreach (var (c, rel) in t.Children(n))
                if (Base(rel) is "flat" or "compound" or "amod" && seen.Add(c)) stack.Push(c);
        }
        // Uses original casing so a place like "New York" keeps its capitals.
        return string.Join(' ', seen.Select(t.SurfaceOriginal));
    }

    /// <summary>Whether the token has an interrogative "what" determiner.</summary>
    private static bool HasWhatDet(DependencyTree t, int i)
        => t.FirstChild(i, "det") is { } d && t.Surface(d) == "what";

    /// <summary>Whether any child of the token reads as a "what" form.</summary>
    private static bool HasWhatChild(DependencyTree t, int i)
    {
        foreach (var (c, _) in t.Children(i))
            if (WhatRoots.Contains(t.Surface(c))) return true;
        return false;
    }

    /// <summary>
    /// Every nsubj/expl child of the root OTHER than the asked slot is an expletive; a NAMED
    /// subject is a statement about a thing, not a question about time, and refuses.
    /// </summary>
    private static bool OtherSubjectsAreExpletive(DependencyTree t, int r, int asked)
    {
        foreach (var (c, rel) in t.Children(r))
        {
            // The asked clock noun itself may be the nsubj; only the other subjects must be
            // expletive.
            if (c != asked && Base(rel) is "nsubj" or "expl" && !SubjectTokenIsExpletive(t, c)) return false;
        }
        return true;
    }

    /// <summary>
    /// The token has no subject, or its subject is a pronoun or a "today" marker. A NAMED subject
    /// refuses.
    /// </summary>
    private static bool SubjectIsExpletive(DependencyTree t, int i)
        => t.FirstChild(i, "nsubj") is not { } s || SubjectTokenIsExpletive(t, s);

    /// <summary>A pronoun or a "today" marker.</summary>
    private static bool SubjectTokenIsExpletive(DependencyTree t, int s)
        => t.Upos(s) == "PRON" || IsTodayMarker(t.Surface(s));

    /// <summary>
    /// Matches lowercased surface forms only; the apostrophe-less spelling covers typed input.
    /// </summary>
    private static bool IsTodayMarker(string surface)
        => surface is "today" or "today's" or "todays";

    /// <summary>Whether the head has a "week" nmod child ("what day of the week").</summary>
    private static bool HasWeekComplement(DependencyTree t, int i)
    {
        foreach (var (c, rel) in t.Children(i))
            if (Base(rel) == "nmod" && t.Surface(c) == "week") return true;
        return false;
    }

    /// <summary>Whether the head has a case child with surface <paramref name="prep"/>.</summary>
    private static bool HasCase(DependencyTree t, int i, string prep)
    {
        foreach (var c in t.ChildrenWith(i, "case"))
            if (t.Surface(c) == prep) return true;
        return false;
    }

    /// <summary>Root carries a pronoun indirect object ("tell ME").</summary>
    private static bool HasPronounIobj(DependencyTree t, int r)
        => t.FirstChild(r, "iobj") is { } io && t.Upos(io) == "PRON";

    /// <summary>The utterance's root token (no head).</summary>
    private static int? Root(DependencyTree t)
    {
        for (var i = 1; i <= t.Count; i++)
            if (t.HeadOf(i) == 0) return i;
        return null;
    }

    private static string Base(string rel)
    {
        var colon = rel.IndexOf(':');
        return colon >= 0 ? rel[..colon] : rel;
    }
}

/// <summary>Which clock question is asked.</summary>
public enum ClockAsk
{
    /// <summary>What clock time is it.</summary>
    Time,
    /// <summary>What is today's date — day of the month.</summary>
    Date,
    /// <summary>What year is it.</summary>
    Year,
    /// <summary>What month is it.</summary>
    Month,
    /// <summary>How many days in a year — the clock-derived year length.</summary>
    DaysInYear,
    /// <summary>How many days in a week.</summary>
    DaysInWeek,
    /// <summary>What day of the week it is.</summary>
    Weekday,
}
