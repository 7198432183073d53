/*
 * Pulls a single answer span out of sentences already ranked by relevance. ExtractWhen looks for
 * dates (month name plus year, else bare years) and prefers those tied to the relation verb with
 * no other verb in between. ExtractWhere takes a capitalised place after a location preposition.
 * ExtractQuantity takes a number followed by a known unit. ExtractWho takes the first capitalised
 * run inside a sentence that does not start with a month. Each returns null when nothing fits, and
 * BestOverlapSentence picks the sentence sharing most prompt words. Sentences are walked in rank
 * order, and matching uses the language's word lists with ordinal comparisons.
 */
using System.Globalization;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason;

public static partial class BriefExtractor
{
    // --- identify & extract ----------------------------------------------

    private static string? ExtractWhen(IReadOnlyList<string> ranked, string? relationVerb, ILanguage language)
    {
        // Only the eight best-ranked sentences are searched for dates.
        var limit = Math.Min(ranked.Count, 8);
        var anchored = new System.Collections.Generic.List<(int Score, string Text)>();
        var loose = new System.Collections.Generic.List<(int Rank, string Text)>();
        for (var rank = 0; rank < limit; rank++)
        {
            var sentence = ranked[rank];
            var dates = FindAllDates(sentence, language);
            if (dates.Count == 0)
            {
                continue;
            }

            var verbPos = VerbPosition(sentence, relationVerb, language);
            foreach (var (pos, text) in dates)
            {
                if (verbPos is int vp && !VerbIntervenes(sentence, vp, pos, relationVerb, language))
                {
                    // The score is rank × 50 plus the character distance from verb to date. For
                    // example, rank 0 at distance 20 scores 20 and beats rank 1 at distance 5,
                    // which scores 55.
                    anchored.Add((rank * 50 + Math.Abs(pos - vp), text));
                    continue;
                }

                // Dates with no verb in the sentence, or with another verb between, are kept as
                // loose candidates, which are used only when no anchored date exists.
                loose.Add((rank, text));
            }
        }

        if (anchored.Count > 0)
        {
            // OrderBy is stable, so among equal scores the date added first wins, which is the
            // earlier one in the higher-ranked sentence.
            return anchored.OrderBy(x => x.Score).First().Text;
        }

        if (loose.Count > 0)
        {
            return loose.OrderBy(x => x.Rank).First().Text;
        }

        return null;
    }

    private static bool VerbIntervenes(string sentence, int verbPos, int candidatePos, string? relationVerb, ILanguage language)
    {
        var from = Math.Min(verbPos, candidatePos);
        var to = Math.Max(verbPos, candidatePos);
        // Equal positions have no text between them, so nothing can intervene.
        if (to <= from)
        {
            return false;
        }

        var between = sentence[from..to].ToLowerInvariant();
        var forms = relationVerb is null
            ? Array.Empty<string>()
            : language.VerbMatchForms(relationVerb).Select(f => f.ToLowerInvariant()).ToArray();
        // Words are stripped to letters and digits. Relation-verb forms and auxiliaries are
        // ignored, and only a word Classify marks as exactly Verb counts as intervening;
        // VerbOrNoun does not.
        foreach (var raw in between.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = AlnumOnly(raw);
            if (word.Length == 0
                || forms.Contains(word)
                || language.IsPolarYesNoAux(word)
                || language.IsModalAux(word)
                || language.CopulaVerbs.Contains(word))
            {
                continue;
            }

            if (language.Classify(word) == OpClass.Verb)
            {
                return true;
            }
        }

        return false;
    }

    private static int? VerbPosition(string sentence, string? relationVerb, ILanguage language)
    {
        if (string.IsNullOrEmpty(relationVerb))
        {
            return null;
        }

        var lo = sentence.ToLowerInvariant();
        // This returns the first whole-word hit of the earliest form in VerbMatchForms order,
        // which is not necessarily the leftmost verb in the sentence.
        foreach (var form in language.VerbMatchForms(relationVerb))
        {
            var searchPos = 0;
            while (true)
            {
                var idx = lo.IndexOf(form, searchPos, StringComparison.Ordinal);
                if (idx < 0)
                {
                    break;
                }

                var boundaryBefore = idx == 0 || !char.IsLetter(lo[idx - 1]);
                var end = idx + form.Length;
                var boundaryAfter = end >= lo.Length || !char.IsLetter(lo[end]);
                if (boundaryBefore && boundaryAfter)
                {
                    return idx;
                }

                searchPos = idx + 1;
            }
        }

        return null;
    }

    private static System.Collections.Generic.List<(int Pos, string Text)> FindAllDates(string sentence, ILanguage language)
    {
        var matches = new System.Collections.Generic.List<(int Pos, string Text)>();
        foreach (var month in language.MonthNamesFull)
        {
            var searchPos = 0;
            while (true)
            {
                var mIdx = sentence.IndexOf(month, searchPos, StringComparison.OrdinalIgnoreCase);
                if (mIdx < 0)
                {
                    break;
                }

                // searchPos moves past the month before the boundary checks, so a rejected hit
                // cannot loop forever.
                searchPos = mIdx + month.Length;
                if (mIdx > 0 && char.IsLetter(sentence[mIdx - 1]))
                {
                    continue;
                }

                var afterMonth = mIdx + month.Length;
                if (afterMonth < sentence.Length && char.IsLetter(sentence[afterMonth]))
                {
                    continue;
                }

                // The year must start within the window from the end of the month name to 30
                // characters after the month's start. For example, "March 3, 1921" yields that
                // whole span.
                if (TryFindYear(sentence[afterMonth..Math.Min(sentence.Length, mIdx + 30)], out var yrStart, out var yrLen))
                {
                    var end = afterMonth + yrStart + yrLen;
                    matches.Add((mIdx, sentence[mIdx..end].TrimEnd(',').Trim()));
                }
            }
        }

        // Any month-based date suppresses the bare-year pass. Sorting restores sentence order,
        // because matches were gathered month by month.
        if (matches.Count > 0)
        {
            matches.Sort((a, b) => a.Pos.CompareTo(b.Pos));
            return matches;
        }

        // In the fallback pass, every bare year in the sentence is collected, each search resuming
        // just past the last year found.
        var pos = 0;
        while (pos < sentence.Length)
        {
            var rest = sentence[pos..];
            if (!TryFindYear(rest, out var ystart, out var ylen))
            {
                break;
            }

            matches.Add((pos + ystart, rest.Substring(ystart, ylen)));
            pos += ystart + ylen;
        }

        return matches;
    }

    private static bool TryFindYear(string text, out int start, out int len)
    {
        // Accepts four digits not flanked by other digits, with a value from 1000 to 2999. For
        // example, "1066" passes, while "12345" and "0999" are rejected.
        for (var j = 0; j <= text.Length - 4; j++)
        {
            if (j > 0 && char.IsDigit(text[j - 1]))
            {
                continue;
            }

            if (!(char.IsDigit(text[j]) && char.IsDigit(text[j + 1]) && char.IsDigit(text[j + 2]) && char.IsDigit(text[j + 3])))
            {
                continue;
            }

            if (j + 4 < text.Length && char.IsDigit(text[j + 4]))
            {
                continue;
            }

            var year = int.Parse(text.AsSpan(j, 4), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (year is < 1000 or > 2999)
            {
                continue;
            }

            start = j;
            len = 4;
            return true;
        }

        start = -1;
        len = 0;
        return false;
    }

    private static string? ExtractWhere(IReadOnlyList<string> sentences, ILanguage language)
    {
        foreach (var sentence in sentences)
        {
            foreach (var prep in language.LocationPrepositions)
            {
                // Spaces on both sides stop a preposition at the very start of a sentence from
                // matching. Prepositions are tried in list order, and the first one that leads to
                // a capitalised place wins.
                var pattern = " " + prep + " ";
                var idx = sentence.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    continue;
                }

                var placeStart = idx + pattern.Length;
                // At most one determiner is skipped before the place name.
                foreach (var det in language.LocationDeterminersToSkip)
                {
                    var detPattern = det + " ";
                    if (placeStart + detPattern.Length <= sentence.Length
                        && sentence.AsSpan(placeStart, detPattern.Length).Equals(detPattern, StringComparison.OrdinalIgnoreCase))
                    {
                        placeStart += detPattern.Length;
                        break;
                    }
                }

                // The place must begin with a capital letter; otherwise the next preposition is
                // tried.
                if (placeStart >= sentence.Length || !char.IsUpper(sentence[placeStart]))
                {
                    continue;
                }

                var nameStart = placeStart;
                var end = nameStart;
                while (end < sentence.Length && char.IsLetter(sentence[end]))
                {
                    end++;
                }

                var finalEnd = end;
                // The name extends by at most one more capitalised word, either after ", " or
                // after a space. For example, "in Paris, France" gives "Paris, France", and "in
                // New York City" gives "New York".
                if (end + 2 <= sentence.Length && sentence[end] == ',' && sentence[end + 1] == ' ' && end + 2 < sentence.Length && char.IsUpper(sentence[end + 2]))
                {
                    var commaStart = end + 2;
                    var commaEnd = commaStart;
                    while (commaEnd < sentence.Length && char.IsLetter(sentence[commaEnd]))
                    {
                        commaEnd++;
                    }

                    if (commaEnd > commaStart)
                    {
                        finalEnd = commaEnd;
                    }
                }
                else if (end + 1 < sentence.Length && sentence[end] == ' ' && char.IsUpper(sentence[end + 1]))
                {
                    var multiStart = end + 1;
                    var multiEnd = multiStart;
                    while (multiEnd < sentence.Length && char.IsLetter(sentence[multiEnd]))
                    {
                        multiEnd++;
                    }

                    if (multiEnd > multiStart)
                    {
                        finalEnd = multiEnd;
                    }
                }

                return sentence[nameStart..finalEnd];
            }
        }

        return null;
    }

    private static string? ExtractQuantity(IReadOnlyList<string> sentences, ILanguage language)
    {
        foreach (var sentence in sentences)
        {
            for (var i = 0; i < sentence.Length; i++)
            {
                if (!char.IsDigit(sentence[i]))
                {
                    continue;
                }

                var numStart = i;
                // The number run includes commas and dots, and trailing ones are trimmed. For
                // example, "1,200." becomes "1,200".
                while (i < sentence.Length && (char.IsDigit(sentence[i]) || sentence[i] == ',' || sentence[i] == '.'))
                {
                    i++;
                }

                var numEnd = i;
                while (numEnd > numStart && (sentence[numEnd - 1] == ',' || sentence[numEnd - 1] == '.'))
                {
                    numEnd--;
                }

                var unitStart = numEnd;
                while (unitStart < sentence.Length && sentence[unitStart] == ' ')
                {
                    unitStart++;
                }

                var unitEnd = unitStart;
                // Unit characters are letters or '/', so "km/h" is read as one unit.
                while (unitEnd < sentence.Length && (char.IsLetter(sentence[unitEnd]) || sentence[unitEnd] == '/'))
                {
                    unitEnd++;
                }

                if (unitEnd <= unitStart)
                {
                    continue;
                }

                var candidate = sentence[unitStart..unitEnd];
                // A known unit returns, for example, "1,200 km". Otherwise scanning continues
                // after the number.
                if (IsKnownUnit(candidate, language))
                {
                    return sentence[numStart..numEnd] + " " + candidate;
                }
            }
        }

        return null;
    }

    private static bool IsKnownUnit(string candidate, ILanguage language)
    {
        foreach (var u in language.MeasurementUnits)
        {
            if (u.Equals(candidate, StringComparison.Ordinal))
            {
                return true;
            }

            if (u.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? ExtractWho(IReadOnlyList<string> sentences, ILanguage language)
    {
        // Month names are collected so that capitalised dates such as "March 1921" are not taken
        // as a person.
        var monthSet = language.MonthNamesFull.Select(m => m.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        foreach (var sentence in sentences)
        {
            // atWordStart is true at the start and after a sentence terminator, so the capital of
            // a sentence's first word is not taken as a name.
            var atWordStart = true;
            for (var i = 0; i < sentence.Length; i++)
            {
                var c = sentence[i];
                if (char.IsUpper(c) && !atWordStart)
                {
                    // Span from a capitalised, sentence-internal word forward
                    // through its space-joined Title-Case tail, so a multi-word
                    // name is returned whole.
                    var start = i;
                    while (i < sentence.Length && char.IsLetter(sentence[i]))
                    {
                        i++;
                    }

                    var end = i;
                    while (end + 1 < sentence.Length
                        && sentence[end] == ' '
                        && char.IsUpper(sentence[end + 1]))
                    {
                        end++;
                        while (end < sentence.Length && char.IsLetter(sentence[end]))
                        {
                            end++;
                        }
                    }

                    var candidate = sentence[start..end];
                    var firstWord = candidate.Split(' ', 2)[0].ToLowerInvariant();
                    if (monthSet.Contains(firstWord))
                    {
                        continue;
                    }

                    // Runs shorter than three characters, such as a lone "I", are skipped and
                    // scanning resumes after them.
                    if (candidate.Length >= 3)
                    {
                        return candidate;
                    }

                    i = end - 1;
                }

                if (char.IsLetterOrDigit(c))
                {
                    atWordStart = false;
                }
                else if (language.IsSentenceTerminatorChar(c))
                {
                    atWordStart = true;
                }
            }
        }

        return null;
    }

    private static string BestOverlapSentence(IReadOnlyList<string> sentences, string promptLower, ILanguage language)
    {
        // Prompt tokens of four or more characters that are not wh-words are used. With no such
        // token, the top-ranked sentence is returned.
        var tokens = promptLower.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 4)
            .Where(t => !language.WhInterrogativeWords.Contains(t))
            .ToList();
        if (tokens.Count == 0)
        {
            return sentences[0];
        }

        var bestIdx = 0;
        var bestScore = -1;
        for (var i = 0; i < sentences.Count; i++)
        {
            var lo = sentences[i].ToLowerInvariant();
            var score = tokens.Count(t => lo.Contains(t));
            // The strict comparison keeps the earliest, higher-ranked sentence on ties. Matching
            // is by substring, not by whole word.
            if (score > bestScore)
            {
                bestScore = score;
                bestIdx = i;
            }
        }

        return sentences[bestIdx];
    }
}
