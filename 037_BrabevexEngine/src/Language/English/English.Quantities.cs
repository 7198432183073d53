/*
 * Turns SI quantities and durations into rounded English phrases such as "about 36.0 km/h", and
 * builds the fixed English sentences the quantitative reasoner answers with. It also parses "how
 * far…" and "distance between…" prompts into a RelationalAttributeShape, normalizes unit, clock
 * and rate words, and counts subunits by walking containment edge tables. A bracket- and
 * numeral-aware tokenizer closes the file. Most members are pure functions of their arguments,
 * plus the class's word sets and edge tables. SubunitClosure is the shared engine behind both
 * UnitSubunitCount and TemporalSubunitCount, and HumanQuantity hands time values to HumanDuration.
 */
using System.Globalization;
using System.Text;
using Brabevex.Engine.Reason.Quantities;

namespace Brabevex.Engine.Language.English;

public sealed partial class English : ILanguage
{
    public string HumanQuantity(Dimension dim, double siValue)
    {
        // Every number is formatted with the invariant culture, so grouping is always "," and the
        // decimal mark always ".", whatever the host culture.
        var inv = CultureInfo.InvariantCulture;
        if (dim == Dimension.TimeDim)
        {
            return HumanDuration(siValue);
        }

        if (dim == Dimension.Speed)
        {
            // Metres per second times 3.6 gives km/h. At 100 km/h or more the value is shown as a
            // whole number, below that with one decimal: 10 m/s becomes 36, giving "about 36.0
            // km/h".
            var kmh = siValue * 3.6;
            return string.Format(inv, kmh >= 100 ? "about {0:N0} km/h" : "about {0:N1} km/h", kmh);
        }

        if (dim == Dimension.LengthDim)
        {
            // Lengths stay in metres below 10,000 and switch to whole kilometres from there: 9,500
            // gives "about 9,500 m", and 12,400 gives "about 12 km".
            return siValue < 10_000
                ? string.Format(inv, "about {0:N0} m", siValue)
                : string.Format(inv, "about {0:N0} km", siValue / 1000);
        }

        if (dim == Dimension.MassDim)
        {
            return string.Format(inv, "about {0:N0} kg", siValue);
        }

        // Any other dimension comes back as a bare invariant number with no unit and no "about".
        return siValue.ToString(inv);
    }

    public string GerundOf(string verb)
    {
        static bool IsVowel(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u';
        static bool IsConsonant(char c) => char.IsAsciiLetter(c) && !IsVowel(c);

        // A null verb throws. Whitespace is trimmed and the result is always lowercase, whatever
        // the input casing.
        ArgumentNullException.ThrowIfNull(verb);
        var v = verb.Trim().ToLowerInvariant();
        if (v.Length < 2)
        {
            return v + "ing";
        }

        // A final 'e' is dropped unless the letter before it is 'e' or 'y': "make" gives "making",
        // while "see" gives "seeing" and "dye" gives "dyeing".
        if (v[^1] == 'e' && v[^2] != 'e' && v[^2] != 'y')
        {
            return v[..^1] + "ing";
        }

        // When a word ends consonant-vowel-consonant, the final consonant is doubled: "run" gives
        // "running" and "swim" gives "swimming". A final w, x or y is never doubled, so "fix"
        // gives "fixing". 'y' counts as a consonant in the third-from-last position.
        if (v.Length >= 3 && IsConsonant(v[^1]) && v[^1] is not ('w' or 'x' or 'y') && IsVowel(v[^2]) && IsConsonant(v[^3]))
        {
            return v + v[^1] + "ing";
        }

        return v + "ing";
    }

    public string DistanceNoun => "distance";
    public string SpeedNoun => "speed";

    /// <summary>
    /// Matches exact lowercase words only. An unlisted word, or a capitalized one, returns null
    /// rather than a default dimension.
    /// </summary>
    public Dimension? DegreeDimension(string degreeWord) =>
        degreeWord switch
        {
            "fast" or "slow" or "quick" => Dimension.Speed,
            "tall" or "high" or "deep" or "long" or "wide" or "thick" or "far" => Dimension.LengthDim,
            "heavy" or "light" or "massive" => Dimension.MassDim,
            "young" or "old" => Dimension.TimeDim,
            _ => null,
        };

    /// <summary>
    /// Across maps to "width" and Around to "circumference". Every other kind, including FromTo,
    /// falls back to "distance".
    /// </summary>
    public string TravelAxisNoun(TravelGoalKind kind) =>
        kind == TravelGoalKind.Across ? "width" :
        kind == TravelGoalKind.Around ? "circumference" : "distance";

    public string RateSelfQuestionTemplate => "What is the average {0} speed of a {1}?";
    public string RateSelfQuestionNoAgentTemplate => "What is the average {0} speed?";

    /// <summary>
    /// originPhrase is read only for FromTo. Any kind not listed produces the "average distance to"
    /// question.
    /// </summary>
    public string LengthSelfQuestion(TravelGoalKind kind, string targetPhrase, string originPhrase) =>
        kind switch
        {
            TravelGoalKind.Across => $"What is the width of {targetPhrase}?",
            TravelGoalKind.Around => $"What is the circumference of {targetPhrase}?",
            TravelGoalKind.FromTo => $"What is the distance from {originPhrase} " +
                                     $"to {targetPhrase}?",
            _ => $"What is the average distance to {targetPhrase}?",
        };

    public string TravelGoalPhrase(TravelGoalKind kind, string targetPhrase, string originPhrase) =>
        kind switch
        {
            TravelGoalKind.Across => $"across {targetPhrase}",
            TravelGoalKind.Around => $"around {targetPhrase}",
            TravelGoalKind.FromTo => $"from {originPhrase} to {targetPhrase}",
            _ => $"to {targetPhrase}",
        };

    // a word that multiplies: "2 thousand", "1.5 million"
    public double? NumberWordMultiplier(string word) =>
        word switch
        {
            "thousand" => 1e3,
            "million" => 1e6,
            "billion" => 1e9,
            "trillion" => 1e12,
            _ => null,
        };

    // steps are (question, answer) pairs
    public string RenderQuantitativeAnswer(
        IReadOnlyList<(string Question, string Answer)> steps,
        string mathLabel,
        string operands,
        string result,
        string suffix)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var sb = new StringBuilder("I asked myself: ");
        var n = 1;
        foreach (var (question, answer) in steps)
        {
            sb.Append(CultureInfo.InvariantCulture, $"({n}) {question} About {answer}. ");
            n++;
        }

        // The math step takes the number after the last step and is omitted when mathLabel is
        // empty. In that case TrimEnd removes the trailing space left by the last step.
        if (mathLabel.Length > 0)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $"({n}) What does the math look like? {mathLabel} = {operands} ≈ {result}{suffix}.");
        }

        return sb.ToString().TrimEnd();
    }

    // "of nonstop <gerund> — assuming it were possible to <verb> the whole way <goal>"
    public string TravelAssumptionSuffix(string gerund, string verb, string goalPhrase) =>
        $" of nonstop {gerund} — assuming it were possible to {verb} the whole way {goalPhrase}";

    // admitted stop where the math stopped: what I worked out, what's missing,
    // how to finish
    public string RenderQuantitativeGap(string haveQuestion, string haveAnswer, string missing) =>
        $"I worked out part of it — {haveQuestion} About {haveAnswer}. But I "
        + $"couldn't determine the {missing}. Tell me one (for example, "
        + "\"assume 5 km/h\") and I'll finish the calculation.";

    // "Assuming <assumption>, <gerund> <goal> would take <result>."
    public string RenderQuantitativeAssumption(
        string assumption, string gerund, string goalPhrase, string result) =>
        $"Assuming {assumption}, {gerund} {goalPhrase} would take {result}.";

    public string DegreeFactTemplate => "{0} is {1}.";

    public string HumanDuration(double seconds)
    {
        // The unit is chosen on the magnitude, and a unit is used only from two of it upward. The
        // year is 31,557,600 s (365.25 days), the month a twelfth of that, and each threshold is
        // twice its unit. So 90,000 s stays in hours ("about 25.0 hours"), and 4,000,000 s becomes
        // "about 46.3 days".
        var (v, unit) = System.Math.Abs(seconds) switch
        {
            >= 63_115_200d => (seconds / 31_557_600d, "years"),
            >= 5_259_600d => (seconds / 2_629_800d, "months"),
            >= 172_800d => (seconds / 86_400d, "days"),
            >= 7_200d => (seconds / 3_600d, "hours"),
            >= 120d => (seconds / 60d, "minutes"),
            _ => (seconds, "seconds"),
        };
        var inv = CultureInfo.InvariantCulture;
        // Only the unit choice ignores the sign; the value keeps it. A negative value is always
        // below 100, so it always gets one decimal.
        return string.Format(inv, v >= 100 ? "about {0:N0} {1}" : "about {0:N1} {1}", v, unit);
    }

    // head of an NP: before a postposition ("a lot OF water") the head is the
    // last word BEFORE it; otherwise the last word ("young BATS")
    public string HeadWordOf(string phrase)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        var p = phrase.Trim();
        // Only the first " of " counts, matched in any case, so "a lot of cups of water" is cut to
        // "a lot" and gives "lot".
        var ofIndex = p.IndexOf(" of ", StringComparison.OrdinalIgnoreCase);
        if (ofIndex > 0)
        {
            p = p[..ofIndex].TrimEnd();
        }

        var last = p.LastIndexOf(' ');
        // A phrase with no space, including an empty one, is returned whole after trimming.
        return last >= 0 ? p[(last + 1)..] : p;
    }

    // "how far is it from X to Y" / "how far is X from Y" → (axis, X phrase,
    // Y phrase); lowercased
    public RelationalAttributeShape? ParseRelationalAttribute(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Sentence terminators are trimmed through the interface member before lowercasing, so
        // every later comparison here is ordinal on lowercase text.
        var p = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim()).ToLowerInvariant();
        string? rest = null;

        // A prompt starting with "how " is decided by ParseDegreeRelational alone and never falls
        // back to the lead list, even when that returns null.
        if (p.StartsWith("how ", StringComparison.Ordinal))
        {
            return ParseDegreeRelational(p["how ".Length..]);
        }

        foreach (var lead in RelationalAttributeLeads)
        {
            if (p.StartsWith(lead, StringComparison.Ordinal))
            {
                rest = p[lead.Length..];
                break;
            }
        }

        if (rest is null)
        {
            return null;
        }

        // The " between … and " reading is tried before " from … to ", so a prompt holding both is
        // split on "between".
        return SplitRelational(rest, " between ", " and ")
            ?? SplitRelational(rest, " from ", " to ");
    }

    // "how far/high/deep is it from X to Y" / "how far is X from Y": the axis
    // is the degree word, and the degree phrase ("how far") rides along
    private RelationalAttributeShape? ParseDegreeRelational(string rest)
    {
        // Fewer than four words cannot hold degree word, copula and both ends. Trace of "far is it
        // from paris to rome": the degree word is "far", then the copula, then "it" is skipped.
        // The tail "from paris to rome" is split on " to " into the ends, with axis "far" and
        // degree phrase "how far".
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 4)
        {
            return null;
        }

        var degreeWord = words[0];
        var i = 1;
        if (i < words.Length && words[i] == "away")
        {
            i++;
        }

        // The word after the degree word, or after "away", must be in CopulaVerbs, or the prompt
        // is rejected.
        if (i >= words.Length || !CopulaVerbs.Contains(words[i]))
        {
            return null;
        }

        i++;
        if (i < words.Length && words[i] == "it")
        {
            i++;
        }

        var tail = string.Join(' ', words[i..]);
        var degree = "how " + degreeWord;
        if (tail.StartsWith("from ", StringComparison.Ordinal))
        {
            return PairShape(degreeWord, tail["from ".Length..], " to ", degree);
        }

        if (tail.StartsWith("between ", StringComparison.Ordinal))
        {
            return PairShape(degreeWord, tail["between ".Length..], " and ", degree);
        }

        // With no "from" or "between" lead, the tail is read as "X from Y", with X before " from
        // ".
        return PairShape(degreeWord, tail, " from ", degree);
    }

    private static RelationalAttributeShape? PairShape(
        string axis, string remainder, string pair, string? degreePhrase = null)
    {
        // A separator at index 0 or absent gives null, so a pair with nothing before the separator
        // is rejected. Only the first occurrence splits, and everything after it becomes the
        // second end.
        var sep = remainder.IndexOf(pair, StringComparison.Ordinal);
        if (sep <= 0)
        {
            return null;
        }

        var a = StripLeadingDeterminers(remainder[..sep].Trim());
        var b = StripLeadingDeterminers(remainder[(sep + pair.Length)..].Trim());
        // Both ends must be non-empty after StripLeadingDeterminers; otherwise there is no shape.
        return a.Length > 0 && b.Length > 0 ? new RelationalAttributeShape(axis, a, b, degreePhrase) : null;
    }

    private static RelationalAttributeShape? SplitRelational(string rest, string opener, string pair)
    {
        var sep = rest.IndexOf(opener, StringComparison.Ordinal);
        if (sep <= 0)
        {
            return null;
        }

        var axis = StripLeadingDeterminers(rest[..sep].Trim());
        // The text before the opener is the axis and may hold at most three words.
        if (axis.Length == 0 || axis.Split(' ', StringSplitOptions.None).Length > 3)
        {
            return null; // a long "axis" is a different clause shape ("how far from the sun are they")
        }

        return PairShape(axis, rest[(sep + opener.Length)..], pair);
    }

    public string PossessiveMarker => "'s ";

    public bool IsPolarYesNoAux(string word) =>
        word is "is" or "am" or "be" or "do" or "are" or "was" or "did"
        or "has" or "had" or "were" or "been" or "does" or "have";

    public bool IsSpatialPrep(string word) =>
        word is "at" or "in" or "on" or "to" or "inside" or "beside" or "within" or "toward"
            or "across" or "around" or "behind" or "before" or "near"
            or "into" or "onto" or "over" or "from" or "past" or "towards" or "outside" or "through"
            or "beneath" or "between" or "out" or "via" or "along" or "above" or "below" or "under" or "among"
            or "after";

    public bool IsOrderingPreposition(string word) => word is "before" or "after";
    public bool IsPathBoundaryNoun(string word) => word is "end" or "start" or "beginning" or "finish";
    public string? DimensionAxisOf(string word) =>
        word switch
        {
            "wide" or "width" => "width",
            "long" or "length" => "length",
            "tall" or "high" or "height" => "height",
            "deep" or "depth" => "depth",
            "thick" or "thickness" => "thickness",
            _ => null,
        };

    public string AssumingYouMeanTemplate => "Assuming you mean {0}: ";
    public string DidYouMeanTemplate => " Did you mean {0}?";
    public bool IsAverageGoalMarker(string word) => word == "average";

    // closed class
    public bool IsContainmentPreposition(string word) => word is "in" or "on" or "inside" or "within";

    public bool IsSpecificityMarker(string word) =>
        word is "certain" or "particular" or "specific" or "given";

    // transitive subunit containment over authored edges: how many `span` does
    // `sub` carry down its subunit edges (closure edge-product)? Depth bounded.
    private static double SubunitClosure(
        (string Whole, string Part, double N)[] edges, string sub, string span)
    {
        // A unit asked about itself counts as 0, the same value used for "no answer".
        if (string.Equals(sub, span, StringComparison.Ordinal))
        {
            return 0;
        }

        // Breadth-first walk from sub, each entry carrying how many of that unit one sub holds.
        // Every edge multiplies the weight by its N. With edges (yard, foot, 3) and (foot, inch,
        // 12), yard to inch gives foot 3 and then inch 36.
        var frontier = new Dictionary<string, double>(StringComparer.Ordinal) { [sub] = 1 };
        var visited = new HashSet<string>(StringComparer.Ordinal) { sub };
        // At most six levels of edges are followed, so a chain longer than six yields 0.
        for (var depth = 0; depth < 6 && frontier.Count > 0; depth++)
        {
            var next = new Dictionary<string, double>(StringComparer.Ordinal);
            var conflict = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (t, w) in frontier)
            {
                foreach (var (whole, part, n) in edges)
                {
                    // Only edges leaving a unit in the current frontier count, and parts already
                    // reached on an earlier level are skipped. This also stops cycles.
                    if (!string.Equals(whole, t, StringComparison.Ordinal) || visited.Contains(part))
                    {
                        continue;
                    }

                    var p = w * n;
                    // Two paths on the same level that reach one part with products differing by
                    // more than 1e-9 mark it conflicting. The first value stays in next until the
                    // removal below; equal products simply agree.
                    if (next.TryGetValue(part, out var prev) && System.Math.Abs(prev - p) > 1e-9)
                    {
                        // two paths disagree: ambiguous
                        conflict.Add(part);
                    }
                    else
                    {
                        next[part] = p;
                    }
                }
            }

            // The goal is checked after each whole level, so the shortest path wins, unless that
            // level itself conflicts at the goal.
            if (next.TryGetValue(span, out var found))
            {
                // a conflict exactly at the goal means no single number exists
                return conflict.Contains(span) ? 0 : found;
            }

            // Conflicting parts are dropped from the next frontier and not marked visited, so no
            // deeper count is built on an ambiguous value.
            foreach (var c in conflict)
            {
                next.Remove(c);
            }

            foreach (var k in next.Keys)
            {
                visited.Add(k);
            }

            frontier = next;
        }

        return 0;
    }

    // measure-word canonical (spellings and irreducible irregular pairs; the
    // broad singular stays the floor underneath)
    private static string MeasureCanon(string w) =>
        w switch
        {
            "foot" or "feet" or "ft" => "foot",
            "inch" or "inches" => "inch",
            "yard" or "yards" => "yard",
            "ounce" or "ounces" or "oz" => "ounce",
            "pound" or "pounds" or "lb" or "lbs" => "pound",
            "ton" or "tons" => "ton",
            "cent" or "cents" or "penny" or "pennies" => "cent",
            "dollar" or "dollars" => "dollar",
            "millimeter" or "millimeters" or "millimetre" or "millimetres" => "millimeter",
            "centimeter" or "centimeters" or "centimetre" or "centimetres" => "centimeter",
            "meter" or "meters" or "metre" or "metres" => "meter",
            "kilometer" or "kilometers" or "kilometre" or "kilometres" => "kilometer",
            "milliliter" or "milliliters" or "millilitre" or "millilitres" => "milliliter",
            "liter" or "liters" or "litre" or "litres" => "liter",
            "gram" or "grams" => "gram",
            "kilogram" or "kilograms" => "kilogram",
            _ => w,
        };

    public string CanonicalUnitName(string word)
    {
        // Trailing punctuation is stripped and the word lowercased before lookup: "Feet." becomes
        // "feet" and then "foot", and "lbs" becomes "pound".
        var w = word.Trim().TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
        var m = MeasureCanon(w);
        if (!string.Equals(m, w, StringComparison.Ordinal))
        {
            return m;
        }

        // Words MeasureCanon leaves alone lose one trailing 's' when longer than one letter:
        // "hours" gives "hour", and "gross" gives "gros", which is why CollectiveNumeralCount
        // lists both.
        return w.Length > 1 && w.EndsWith('s') ? w[..^1] : w;
    }

    public bool IsMeridiemMarker(string word)
    {
        // The period is not trimmed here, so "p.m." keeps its dots and matches as written.
        var w = word.Trim().TrimEnd(',', ';', ':', '?', '!').ToLowerInvariant();
        return w is "am" or "pm" or "a.m." or "p.m." or "a.m" or "p.m";
    }

    public bool IsDimensionSeparator(string word) => word == "by";

    public string? DaypartPeriodOf(string word)
    {
        var c = CanonicalUnitName(word);
        // Passes through CanonicalUnitName, so a plural such as "mornings" still maps to "day".
        return c is "morning" or "afternoon" or "evening" or "night" ? "day" : null;
    }

    public (string Numerator, string Denominator)? RateAbbreviation(string word)
    {
        // Recognized only after the same trim and lowercase, so "MPH," and "km/h." both match.
        // Each result is a (numerator, denominator) unit pair.
        return word.Trim().TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant() switch
        {
            "mph" => ("mile", "hour"),
            "kph" or "km/h" => ("kilometer", "hour"),
            "mps" or "m/s" => ("meter", "second"),
            _ => null,
        };
    }

    public double CollectiveNumeralCount(string word)
    {
        // A return of 0 means the word is not a collective numeral. Because CanonicalUnitName
        // strips plurals, "dozens" still gives 12.
        return CanonicalUnitName(word) switch
        {
            "dozen" => 12,
            "pair" => 2,
            "score" => 20,
            "gros" or "gross" => 144,
            _ => 0,
        };
    }

    public bool IsSpanSourcePreposition(string word) => word == "from";

    public bool IsSpanGoalPreposition(string word) => word is "to" or "until" or "till";

    public double ClockHourOfDay(string surface, string meridiem)
    {
        // Returns -1 for any meridiem other than the am/pm forms, and for any unparsable or
        // out-of-range time. Callers must treat -1 as "not a clock time".
        var m = meridiem.Trim().TrimEnd(',', ';', '?', '!').ToLowerInvariant();
        var pm = m is "pm" or "p.m." or "p.m";
        var am = m is "am" or "a.m." or "a.m";
        if (!pm && !am)
        {
            return -1;
        }

        var s = surface.Trim().TrimEnd('.', ',', ';', ':', '?', '!');
        int h, mi = 0;
        var colon = s.IndexOf(':');
        if (colon >= 0)
        {
            // NumberStyles.None accepts bare digits only, so signs, spaces and decimals inside the
            // time fail the parse.
            if (!int.TryParse(s[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                || !int.TryParse(s[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out mi))
            {
                return -1;
            }
        }
        else if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out h))
        {
            return -1;
        }

        // Hours must be 1 to 12 and minutes 0 to 59, as on a twelve-hour clock.
        if (h is < 1 or > 12 || mi is < 0 or > 59)
        {
            return -1;
        }

        // h % 12 maps 12 to 0, so "12:30" am gives 0.5 and pm gives 12.5. "7:45" pm gives 7.75 +
        // 12 = 19.75.
        var hour = (h % 12) + mi / 60.0;
        return pm ? hour + 12 : hour;
    }

    public double UnitSubunitCount(string subunit, string span)
    {
        // Only MeasureCanon normalizes here, with no plural stripping, so a plural it does not
        // list stays plural and will not match the edge names.
        static string Canon(string w) => MeasureCanon(w.Trim().TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant());
        return SubunitClosure(MeasureContainments, Canon(subunit), Canon(span));
    }

    // temporal containment: plural-only normalize, then the same closure over
    // the temporal edges
    public double TemporalSubunitCount(string subunit, string span)
    {
        // Only trim, lowercase and one trailing 's' are applied: "Hours?" becomes "hour".
        // MeasureCanon is not consulted.
        static string Norm(string w)
        {
            var x = w.Trim().TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
            return x.Length > 1 && x.EndsWith('s') ? x[..^1] : x;
        }

        return SubunitClosure(TemporalContainments, Norm(subunit), Norm(span));
    }

    public bool IsInterrogativePron(string word) =>
        word is "who" or "why" or "how" or "whom" or "what" or "when" or "whose" or "which" or "where";

    // identity-interrogative: "what X" / "which X"
    public bool IsIdentityInterrogative(string word) => word is "what" or "which";

    // place-interrogative
    public bool IsPlaceInterrogative(string word) => word == "where";

    // reason-interrogative
    public bool IsReasonInterrogative(string word) => word == "why";

    // origin vocabulary (closed class)
    public bool IsOriginVerb(string word)
    {
        // Like the lookups below it, this throws on a null word instead of returning false.
        ArgumentNullException.ThrowIfNull(word);
        return OriginVerbs.Contains(word);
    }

    // changing-event vocabulary (closed class)
    public bool IsChangingVerb(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return ChangingVerbs.Contains(word);
    }

    // ability modals (closed class)
    public bool IsAbilityModal(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return AbilityModals.Contains(word);
    }

    // wrongness/correctness vocabulary (closed class)
    public bool IsWrongnessWord(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return WrongnessWords.Contains(word);
    }

    public bool IsCorrectnessWord(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return CorrectnessWords.Contains(word);
    }

    // mean-class (closed): the verb of "what does X mean"
    public bool IsMeaningVerb(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return MeaningVerbs.Contains(word);
    }

    // requesting-class (closed): "need a warning", "demand an apology"
    public bool IsRequestingVerb(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return RequestingVerbs.Contains(word);
    }

    // first-person pronouns (closed class)
    public bool IsFirstPersonPronoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return FirstPersonPronouns.Contains(word);
    }

    // ownership-class (closed): the verbs of possession
    public bool IsProprietorshipVerb(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return ProprietorshipVerbs.Contains(word);
    }

    // screen vocabulary (closed class)
    public bool IsScreenWord(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return ScreenWords.Contains(word);
    }

    // anaphoric third-person class (closed): he/she/it/they/him/them/her (+possessives)
    public bool IsAnaphoricThirdPersonPron(string word) =>
        word is "he" or "it" or "she" or "him" or "his" or "her" or "its" or "they" or "them"
            or "hers" or "theirs";

    // proform-noun class (closed): 'one'/'ones'
    public bool IsProFormNoun(string word) => word is "one" or "ones" or "One" or "Ones";

    // expletive-pronoun class (closed): it/there — semantically empty, so not a referent
    public bool IsExpletivePronoun(string word) =>
        word is "it" or "there" or "It" or "There";

    // third-person plural class (closed): they/them/their/theirs
    public bool IsThirdPersonPluralPron(string word) =>
        word is "they" or "Them" or "They" or "them"
            or "their" or "Their" or "theirs" or "Theirs";

    // plan-response headers
    public string PlanIntro => "Here's what I've got so far.";
    public string PlanContextHeader => "Your context:";
    public string PlanGoalsHeader => "Your goals:";
    public string PlanTopicHeader => "What I know about";
    public string PlanResearchHeader => "Still researching:";
    public string PlanResearchClose => "Once I've read more on this, I can elaborate.";
    public string PlanNoSubstrate =>
        "I don't have much in my memory on this yet — I'm looking into it.";

    // flat topic framing: the opening word and the separator between topics
    public string FlatTopicIntro => "On";
    public string FlatTopicSeparator => " Also, ";

    /// <summary>
    /// Splits text into word and punctuation tokens. Whitespace and other unlisted characters end
    /// the current word without emitting anything. Text inside brackets is skipped entirely, and
    /// the finished list passes through GluePossessives before it is returned.
    /// </summary>
    public IReadOnlyList<string> SplitWords(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var chars = text.ToCharArray();
        // The capacity is only a size guess (about one token per six characters) and does not
        // limit the result.
        var tokens = new List<string>(chars.Length / 6 + 8);
        var buf = new StringBuilder();
        var depth = 0;
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // An opener ends the current word and raises the nesting depth. Nothing is kept until
            // the depth returns to zero, so in "ran (very fast) home" only "ran" and "home"
            // survive.
            if (c is '(' or '[' or '{')
            {
                Flush(tokens, buf);
                depth++;
                continue;
            }

            // A closer with no open bracket is ignored and does not end the current word.
            if (c is ')' or ']' or '}')
            {
                if (depth > 0)
                {
                    depth--;
                }

                continue;
            }

            if (depth > 0)
            {
                continue;
            }

            // Apostrophes are accepted anywhere inside a word here; Flush later trims them only at
            // the ends.
            if (IsWordChar(c) || c == '\'')
            {
                buf.Append(c);
                continue;
            }

            // internal hyphen: keep "so-called", "self-aware", "laser-guided" as one token;
            // hyphen still terminates surrounding tokens (won't merge across spaces)
            if (c == '-' && i > 0 && i + 1 < chars.Length
                && IsWordChar(chars[i - 1]) && IsWordChar(chars[i + 1]) && buf.Length > 0)
            {
                // The hyphen must sit between two word characters with a word already started, so
                // a hyphen that starts a token, or one that is spaced, never joins.
                buf.Append('-');
                continue;
            }

            // internal number separator: keep "1.5", "3.14159", "1,000,000" as one token.
            // A comma or period after a digit continues the numeral only when a digit group
            // follows; otherwise it's sentence punctuation ("5, 8", "...5,555. You know?").
            if (c is ',' or '.' && buf.Length > 0 && char.IsAsciiDigit(chars[i - 1])
                && IsNumeralGroupTail(chars, i, c))
            {
                buf.Append(c);
                continue;
            }

            if (c is '!' or '.' or '?')
            {
                // A period after a known abbreviation or a name initial folds into the word
                // token ("John F. Kennedy" keeps "F." as ONE token); otherwise it is a
                // sentence terminator.
                if (c == '.' && buf.Length > 0
                    && (IsAbbreviationWord(buf.ToString()) || IsNameInitial(buf, tokens, chars, i)))
                {
                    // The dotted token is emitted at once, so the period can never be taken again
                    // as a terminator.
                    buf.Append('.');
                    tokens.Add(buf.ToString());
                    buf.Clear();
                    continue;
                }

                Flush(tokens, buf);
                // Each of "!", "." and "?" becomes its own token after the pending word is
                // emitted.
                tokens.Add(c.ToString());
                continue;
            }

            if (c is ',' or ':' or ';')
            {
                Flush(tokens, buf);
                tokens.Add(c.ToString());
                continue;
            }

            Flush(tokens, buf);
        }

        Flush(tokens, buf);
        // Emits any word still pending at the end of the text before possessives are glued.
        return GluePossessives(tokens);
    }

    // does the numeral separator at index i continue a digit group rather than
    // terminate it? decimal → a digit follows; thousands → exactly three digits.
    private static bool IsNumeralGroupTail(char[] chars, int i, char sep)
    {
        // "1.5" continues because any digit follows a '.'. For ",", exactly three digits must
        // follow: at the first comma of "1,000,000" the next three are "000", followed by ',', so
        // it continues. "1,50" and "1,5000" both end the numeral at the comma.
        if (i + 1 >= chars.Length || !char.IsAsciiDigit(chars[i + 1]))
        {
            return false;
        }

        if (sep == '.')
        {
            return true; // decimal: 1.5, 3.14159
        }

        if (i + 3 >= chars.Length)
        {
            return false; // thousands needs three full digits: 1,000
        }

        return char.IsAsciiDigit(chars[i + 2])
            && char.IsAsciiDigit(chars[i + 3])
            && (i + 4 >= chars.Length || !char.IsAsciiDigit(chars[i + 4]));
    }

    private static void Flush(List<string> tokens, StringBuilder buf)
    {
        // An empty buffer adds nothing, so Flush can be called after every delimiter without
        // producing empty tokens.
        if (buf.Length == 0)
        {
            return;
        }

        var raw = buf.ToString();
        buf.Clear();
        // Strip leading/trailing apostrophes; internal apostrophes are preserved (t'was stays t'was).
        var stripped = raw.Trim('\'');
        if (stripped.Length == 0)
        {
            return;
        }

        // A token with no letter or digit at all carries no content and no role in any clause,
        // so it is dropped.
        if (!ContainsAlphaNumeric(stripped))
        {
            return;
        }

        // Only a token that survived both the apostrophe trim and the content check is added.
        tokens.Add(stripped);
    }
}
