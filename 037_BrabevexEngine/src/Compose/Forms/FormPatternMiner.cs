using System.Globalization;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Forms;

/// <summary>A verse structure learned from evidence: where it came from and how many observations agree.</summary>
public sealed record MinedVerse(VerseStructure Verse, string Source, int Corroboration);

/// <summary>
/// Learns the structure of a written form (Ω7) from evidence instead of templates: a verse's
/// syllables per line, or a document's headed sections. Two sources: the form's compositional
/// definition in the grammar substrate ("a haiku has lines of 5, 7 and 5 syllables", "a resume
/// includes education, experience and skills"), and raw specimen lines (stanzas; heading lines
/// with the body under them). Language words (syllable nouns, composition verbs, function words,
/// number words) come from the <see cref="ILanguage"/>.
/// </summary>
public static class FormPatternMiner
{
    /// <summary>Longest line, in words, still read as a verse line.</summary>
    private const int MaxVerseLineWords = 12;
    /// <summary>Longest line, in words, still read as a heading.</summary>
    private const int MaxHeadingWords = 6;
    private const int MaxTermsPerSection = 8;

    /// <summary>A word without the punctuation around it ("(word)," → "word"); inner apostrophes and hyphens stay.</summary>
    public static string TrimWordPunctuation(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        int start = 0, end = word.Length;
        while (start < end && !char.IsLetterOrDigit(word[start])) start++;
        while (end > start && !char.IsLetterOrDigit(word[end - 1])) end--;
        return word[start..end];
    }

    /// <summary>The syllables of a line: the language's count for each word, punctuation ignored.</summary>
    public static int CountLineSyllables(string line, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(lang);
        int total = 0;
        foreach (var raw in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = TrimWordPunctuation(raw);
            if (w.Length > 0) total += lang.CountSyllables(w);
        }
        return total;
    }

    // ---------------------------------------------------------------
    // From the grammar substrate
    // ---------------------------------------------------------------

    /// <summary>
    /// Syllables per line from the form's definition: a stored fact about a form key whose object
    /// or modifiers name a syllable noun after a run of two or more numbers. The sequence stated by
    /// the most facts wins; null when no fact states one.
    /// </summary>
    public static MinedVerse? MineVerseFromStore(GrammarTriples.Store store, IReadOnlyList<string> formKeys, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(formKeys);
        ArgumentNullException.ThrowIfNull(lang);
        if (lang.SyllableNouns.Count == 0) return null;
        var votes = new Dictionary<string, (List<int> Counts, int Votes)>(StringComparer.Ordinal);
        foreach (var record in FormRecords(store, formKeys))
        {
            var text = RecordText(record);
            if (SyllableSequence(text, lang) is not { Count: >= 2 } counts) continue;
            var key = string.Join(",", counts);
            votes[key] = votes.TryGetValue(key, out var v) ? (v.Counts, v.Votes + 1) : (counts, 1);
        }
        if (votes.Count == 0) return null;
        var best = votes.Values.OrderByDescending(v => v.Votes).First();
        return new MinedVerse(new VerseStructure(best.Counts), "compositional definition", best.Votes);
    }

    /// <summary>
    /// Sections from the form's definition: facts about a form key whose verb is a composition verb
    /// ("includes", "consists of"), their object list split into one section each, in the order
    /// first stated. Null below two sections. Corroboration counts the facts that contributed.
    /// </summary>
    public static (IReadOnlyList<DocumentSection> Sections, int Corroboration)? MineSections(
        GrammarTriples.Store store, IReadOnlyList<string> formKeys, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(formKeys);
        ArgumentNullException.ThrowIfNull(lang);
        var sections = new List<DocumentSection>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int contributing = 0;
        foreach (var record in FormRecords(store, formKeys))
        {
            if (record.Obj is null || !IsCompositionVerb(record.Verb, lang)) continue;
            var text = RecordText(record);
            // A verse definition ("lines of 5, 7, 5 syllables") is no section list.
            if (SyllableSequence(text, lang) is not null) continue;
            bool added = false;
            foreach (var item in SplitList(record.Obj.Surface, lang))
            {
                var terms = ContentWords(item, lang);
                if (terms.Count == 0 || !seen.Add(string.Join(' ', terms))) continue;
                sections.Add(new DocumentSection(TitleCase(string.Join(' ', terms)), terms));
                added = true;
            }
            if (added) contributing++;
        }
        return sections.Count >= 2 ? (sections, contributing) : null;
    }

    // ---------------------------------------------------------------
    // From specimens
    // ---------------------------------------------------------------

    /// <summary>
    /// Syllables per line from specimen stanzas: runs of two or more short lines, split at blank or
    /// long lines. Stanzas are grouped by line count; the largest group gives the per-line syllable
    /// counts (the most frequent count at each line) and its corroboration is the number of
    /// stanzas within one syllable of that on every line. Null below two agreeing stanzas.
    /// </summary>
    public static MinedVerse? MineVerse(IReadOnlyList<string> blocks, ILanguage lang, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(lang);
        var stanzas = new List<List<int>>();
        var current = new List<int>();
        void Close()
        {
            if (current.Count >= 2) stanzas.Add(current);
            current = new List<int>();
        }
        foreach (var raw in blocks)
        {
            var line = raw.Trim();
            int words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            if (words == 0 || words > MaxVerseLineWords || IsHeadingLine(line, out _))
            {
                Close();
                continue;
            }
            current.Add(CountLineSyllables(line, lang));
        }
        Close();
        if (stanzas.Count < 2) return null;

        var group = stanzas.GroupBy(s => s.Count).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().ToList();
        var shape = new List<int>(group[0].Count);
        for (int i = 0; i < group[0].Count; i++)
            shape.Add(group.GroupBy(s => s[i]).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key);
        int agreeing = group.Count(s => s.Select((c, i) => Math.Abs(c - shape[i]) <= 1).All(ok => ok));
        return agreeing >= 2 ? new MinedVerse(new VerseStructure(shape), "specimens", agreeing) : null;
    }

    /// <summary>
    /// The headed sections of one run of specimen lines, in order, each with the most frequent
    /// content words of the lines under it. Null below two headings; corroboration is one (a
    /// single run is its own only witness).
    /// </summary>
    public static (IReadOnlyList<DocumentSection> Sections, int Corroboration)? MineSectionHeadings(
        IReadOnlyList<string> blocks, string form, ILanguage lang, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(lang);
        var sections = Sections(blocks, form, lang);
        return sections.Count >= 2 ? (sections, 1) : null;
    }

    /// <summary>
    /// Each specimen's own section list (two or more headings) as an uncorroborated candidate, in
    /// pool order, repeats of the same heading sequence left out.
    /// </summary>
    public static IEnumerable<IReadOnlyList<DocumentSection>> MineCandidateStructures(
        IReadOnlyList<IReadOnlyList<string>> pool, string form, ILanguage lang, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(lang);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var specimen in pool)
        {
            var sections = Sections(specimen, form, lang);
            if (sections.Count < 2) continue;
            if (seen.Add(string.Join("|", sections.Select(s => s.Heading.ToLowerInvariant()))))
                yield return sections;
        }
    }

    /// <summary>
    /// The sections the specimens agree on: headings found in two or more specimens, ordered by
    /// their mean position, with the specimens' terms merged. Corroboration is the number of
    /// specimens holding at least half of those headings; null below two shared headings or two
    /// corroborating specimens.
    /// </summary>
    public static (IReadOnlyList<DocumentSection> Sections, int Corroboration)? MineSectionSpecimens(
        IReadOnlyList<IReadOnlyList<string>> pool, string form, ILanguage lang, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(lang);
        var perSpecimen = pool.Select(p => Sections(p, form, lang)).Where(s => s.Count > 0).ToList();
        var stats = new Dictionary<string, (string Heading, int Specimens, double PositionSum, Dictionary<string, int> Terms)>(StringComparer.Ordinal);
        foreach (var sections in perSpecimen)
        {
            var inThis = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < sections.Count; i++)
            {
                var key = sections[i].Heading.ToLowerInvariant();
                if (!inThis.Add(key)) continue;
                (string Heading, int Specimens, double PositionSum, Dictionary<string, int> Terms) s = stats.TryGetValue(key, out var found) ? found : (sections[i].Heading, 0, 0.0, new Dictionary<string, int>(StringComparer.Ordinal));
                foreach (var t in sections[i].Terms) s.Terms[t] = s.Terms.GetValueOrDefault(t) + 1;
                stats[key] = (s.Heading, s.Specimens + 1, s.PositionSum + (double)i / sections.Count, s.Terms);
            }
        }
        var shared = stats.Where(kv => kv.Value.Specimens >= 2)
            .OrderBy(kv => kv.Value.PositionSum / kv.Value.Specimens).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();
        if (shared.Count < 2) return null;
        var sharedKeys = shared.Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        int corroboration = perSpecimen.Count(s =>
            s.Count(x => sharedKeys.Contains(x.Heading.ToLowerInvariant())) * 2 >= shared.Count);
        if (corroboration < 2) return null;
        IReadOnlyList<DocumentSection> result = shared
            .Select(kv => new DocumentSection(kv.Value.Heading,
                kv.Value.Terms.OrderByDescending(t => t.Value).ThenBy(t => t.Key, StringComparer.Ordinal)
                    .Select(t => t.Key).Take(MaxTermsPerSection).ToList()))
            .ToList();
        return (result, corroboration);
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    private static IEnumerable<GrammarTriples.Record> FormRecords(GrammarTriples.Store store, IReadOnlyList<string> formKeys)
    {
        foreach (var key in formKeys)
            foreach (var record in store.Query(key))
                yield return record;
    }

    private static string RecordText(GrammarTriples.Record record)
        => ((record.Obj?.Surface ?? string.Empty) + " " + record.ModifiersJoined).Trim();

    private static bool IsCompositionVerb(string verb, ILanguage lang)
    {
        var v = verb.Trim().ToLowerInvariant();
        if (v.Length == 0) return false;
        var lemma = lang.LemmatizeVerb(v, _ => false) ?? v;
        foreach (var c in lang.CompositionVerbs)
            if (string.Equals(c, lemma, StringComparison.Ordinal) || v.StartsWith(c, StringComparison.Ordinal))
                return true;
        return false;
    }

    // The numbers stated right before a syllable noun ("5, 7 and 5 syllables" → [5, 7, 5]);
    // null when no syllable noun follows a number.
    private static List<int>? SyllableSequence(string text, ILanguage lang)
    {
        var numbers = new List<int>();
        foreach (var raw in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = TrimWordPunctuation(raw).ToLowerInvariant();
            if (w.Length == 0) continue;
            if (NumberOf(w, lang) is int n)
            {
                numbers.Add(n);
                continue;
            }
            if (lang.SyllableNouns.Contains(w, StringComparer.OrdinalIgnoreCase))
                return numbers.Count > 0 ? numbers : null;
            // Joining words between the numbers ("and", "then") keep the run; a content word ends it.
            if (!lang.Classify(w).IsFunction()) numbers.Clear();
        }
        return null;
    }

    private static int? NumberOf(string w, ILanguage lang)
    {
        if (int.TryParse(w, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return n;
        return lang.NumberWordValue(w) is double d && d >= 1 && d == Math.Floor(d) ? (int)d : null;
    }

    // An object list split into its items: "education, work experience and skills" → three.
    private static IEnumerable<string> SplitList(string surface, ILanguage lang)
    {
        var and = lang.CoordinatingConjunction;
        foreach (var part in surface.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Trim();
            if (and.Length > 0 && p.StartsWith(and + " ", StringComparison.OrdinalIgnoreCase))
                p = p[(and.Length + 1)..];
            var pieces = and.Length > 0
                ? p.Split(" " + and + " ", StringSplitOptions.RemoveEmptyEntries)
                : new[] { p };
            foreach (var piece in pieces)
                if (piece.Trim().Length > 0) yield return piece.Trim();
        }
    }

    private static List<string> ContentWords(string text, ILanguage lang)
    {
        var words = new List<string>();
        foreach (var raw in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = TrimWordPunctuation(raw).ToLowerInvariant();
            if (w.Length < 2 || lang.Classify(w).IsFunction()) continue;
            words.Add(w);
        }
        return words;
    }

    // Markdown ("## Skills") and wiki ("== Skills ==") headings, or a short line ending in a colon.
    private static bool IsHeadingLine(string line, out string heading)
    {
        heading = string.Empty;
        var t = line.Trim();
        if (t.StartsWith('#') && t.TrimStart('#').StartsWith(' '))
            heading = t.TrimStart('#').Trim();
        else if (t.Length > 4 && t.StartsWith("==", StringComparison.Ordinal) && t.EndsWith("==", StringComparison.Ordinal))
            heading = t.Trim('=').Trim();
        else if (t.EndsWith(':') && t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= MaxHeadingWords)
            heading = t.TrimEnd(':').Trim();
        else
            return false;
        return heading.Length > 0 && heading.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= MaxHeadingWords;
    }

    // The heading lines of one specimen in order, each with the top content words of its body;
    // a heading naming the form itself is the title, not a section.
    private static List<DocumentSection> Sections(IReadOnlyList<string> lines, string form, ILanguage lang)
    {
        var result = new List<DocumentSection>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? heading = null;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        void Flush()
        {
            if (heading is not null && seen.Add(heading))
            {
                var terms = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => kv.Key).Take(MaxTermsPerSection).ToList();
                if (terms.Count == 0) terms = ContentWords(heading, lang);
                result.Add(new DocumentSection(TitleCase(heading), terms));
            }
            counts.Clear();
        }
        foreach (var line in lines)
        {
            if (IsHeadingLine(line, out var h))
            {
                Flush();
                heading = string.Equals(h, form, StringComparison.OrdinalIgnoreCase) ? null : h;
                continue;
            }
            if (heading is null) continue;
            foreach (var w in ContentWords(line, lang))
                counts[w] = counts.GetValueOrDefault(w) + 1;
        }
        Flush();
        return result;
    }

    private static string TitleCase(string text)
        => string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
}
