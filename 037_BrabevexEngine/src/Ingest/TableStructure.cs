/*
 * Parses Markdown pipe tables out of a text and turns each table row into Triple facts. Extract
 * splits the text into lines and looks for a line starting with '|' that has at least two cells,
 * followed, possibly after blank lines, by a hyphen separator row. It then collects pipe rows
 * until a blank or non-pipe line, padding or cutting ragged rows to the header width. ToTriples
 * picks one entity column per table, lower-cases and whitespace-collapses headers and cells, and
 * sends every other filled cell to CellToTriple, which chooses a relation from the static header
 * sets. ExtractTriples simply chains the two calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Deterministic structure runtime for Markdown pipe tables — the table dual to
/// <c>DefinitionStructure</c>. Detects header rows and a <c>|---|</c> separator,
/// recognises ragged rows, and emits header/row cross-product interpretations as
/// <see cref="Triple"/> atoms. No LLM; plain .NET only.
/// </summary>
public static class TableStructure
{
    /// <summary>
    /// One Markdown pipe table.
    /// <see cref="Headers"/> are column labels; each <see cref="Rows"/> entry is one logical fact row.
    /// </summary>
    public sealed record TableBlock(
        IReadOnlyList<string> Headers,
        IReadOnlyList<IReadOnlyList<string>> Rows,
        int RaggedRowCount = 0);

    /// <summary>
    /// Extract every Markdown pipe table from <paramref name="markdown"/>.
    /// </summary>
    public static IReadOnlyList<TableBlock> Extract(string markdown)
    {
        // A null argument throws; an input that FormatSniffer reports as Unknown yields an empty
        // list before any line is scanned.
        ArgumentNullException.ThrowIfNull(markdown);
        if (FormatSniffer.Detect(markdown) == IngestContentFormat.Unknown)
            return Array.Empty<TableBlock>();

        // SplitLines keeps blank lines as empty entries, which is what lets a blank line end a
        // table below.
        var lines = SplitLines(markdown);
        var blocks = new List<TableBlock>();
        // i is the candidate header line; after a table is read it jumps to j, so data rows are
        // never re-tried as headers.
        var i = 0;
        while (i < lines.Count)
        {
            if (!LooksLikeTableStart(lines, i, out var headerCells))
            {
                i++;
                continue;
            }

            // Blank lines between header and separator are skipped here, so data rows start right
            // after the separator's own index.
            var sepIndex = NextNonEmpty(lines, i + 1);
            // When the separator is missing or invalid, only one line is skipped, so the very next
            // line can still be tried as a header.
            if (sepIndex < 0 || !IsSeparatorRow(lines[sepIndex], headerCells.Count))
            {
                i++;
                continue;
            }

            if (headerCells.Count < 2)
            {
                i = sepIndex + 1;
                continue;
            }

            var rows = new List<IReadOnlyList<string>>();
            var ragged = 0;
            var j = sepIndex + 1;
            while (j < lines.Count)
            {
                var line = lines[j];
                // A blank line ends the current table; the next table needs its own header and
                // separator.
                if (string.IsNullOrWhiteSpace(line))
                    break;
                // A row whose first non-space character is not '|' ends the table, so continuation
                // rows written without a leading pipe are not collected.
                if (!IsPipeRow(line))
                    break;

                var cells = SplitPipeCells(line);
                // A line holding only a single '|' splits to zero cells and is stepped over
                // without ending the table.
                if (cells.Count == 0) { j++; continue; }

                // Ragged rows are counted and forced to the header width: with 3 headers,
                // ["a","b"] becomes ["a","b",""] and ["a","b","c","d"] keeps only the first three.
                if (cells.Count != headerCells.Count)
                {
                    ragged++;
                    var keep = Math.Min(cells.Count, headerCells.Count);
                    var padded = new string[headerCells.Count];
                    for (var c = 0; c < headerCells.Count; c++)
                        padded[c] = c < keep ? cells[c] : string.Empty;
                    rows.Add(padded);
                }
                else
                {
                    rows.Add(cells);
                }

                j++;
            }

            // A header and separator with no data rows produce no block, but i still moves past
            // them.
            if (rows.Count > 0)
                blocks.Add(new TableBlock(headerCells, rows, ragged));

            i = j;
        }

        return blocks;
    }

    /// <summary>
    /// Emit one logical fact per (subject cell, non-subject cell) pair — the header cross-product.
    /// Preferred entity column: <c>Name</c> / <c>Element</c> / <c>Title</c> family (else first non-empty header).
    /// </summary>
    public static IReadOnlyList<Triple> ToTriples(
        IReadOnlyList<TableBlock> tables,
        int sentenceBase = 0,
        Vocab.Vocab? vocab = null)
    {
        ArgumentNullException.ThrowIfNull(tables);
        var outTriples = new List<Triple>();
        // sentenceIndex counts rows across all tables in the call, offset by sentenceBase: with
        // base 10 and tables of 2 and 3 rows, rows get 10 to 14. Rows later skipped for an empty
        // subject still use up an index; skipped tables do not.
        var sentenceIndex = 0;

        foreach (var block in tables)
        {
            // Tables with fewer than two headers or no rows are passed over without using any
            // sentence index.
            if (block.Headers.Count < 2 || block.Rows.Count == 0)
                continue;

            // One subject column per table; every triple from a row shares that row's cell in this
            // column as its subject.
            var entityCol = ResolveEntityColumn(block.Headers);
            // Headers are lower-cased and whitespace-collapsed once per table, because the header
            // sets below hold only lower-case forms.
            var headerNorm = block.Headers.Select(NormalizeHeader).ToArray();

            foreach (var row in block.Rows)
            {
                var si = sentenceBase + sentenceIndex;
                sentenceIndex++;

                // Extract pads every row to header width, but blocks built by callers may have
                // shorter rows, so the index is checked.
                if (entityCol >= row.Count)
                    continue;
                var subj = NormalizeSurface(row[entityCol]);
                if (subj.Length == 0)
                    continue;

                // Each remaining cell with both a non-empty header and a non-empty value gives at
                // most one triple; with headers Name|Type|City and row Rex|Dog|Oslo that is (rex
                // is-a dog) and (rex in oslo).
                for (var c = 0; c < headerNorm.Length; c++)
                {
                    if (c == entityCol) continue;
                    if (c >= row.Count) continue;
                    var value = NormalizeSurface(row[c]);
                    if (value.Length == 0) continue;
                    var header = headerNorm[c];
                    if (header.Length == 0) continue;

                    var triple = CellToTriple(subj, header, value, si, vocab);
                    if (triple != null)
                        outTriples.Add(triple);
                }
            }
        }

        return outTriples;
    }

    /// <summary>
    /// Single-call bridge: extract + interpret into a fresh triple stream.
    /// </summary>
    public static IReadOnlyList<Triple> ExtractTriples(
        string markdown,
        int sentenceBase = 0,
        Vocab.Vocab? vocab = null)
        => ToTriples(Extract(markdown), sentenceBase, vocab);

    /// <summary>
    /// Picks the relation by checking, in this order, the type, location, time, quality and
    /// fallback rules; the first match wins. For example, header "city" with value "1,200" fails
    /// the location rule because the value is numeric and, barring the vocabulary check, ends as a
    /// Has triple with modifier "city".
    /// </summary>
    private static Triple? CellToTriple(
        string subject,
        string header,
        string value,
        int sentenceIndex,
        Vocab.Vocab? vocab)
    {
        // Plural headers such as "types" also match, because IsTypeHeader strips one trailing 's'.
        if (IsTypeHeader(header))
        {
            // Type / kind column → the subject is an instance of that kind.
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.IsA,
                Verb = "be",
                Object = new TripleEntity(value),
                Level = GeneralizationLevel.Instance,
                ObjectIndefinite = true,
                SentenceIndex = sentenceIndex,
        Tense = FactTense.Unknown,
            };
        }

        // A numeric value under a place header, such as "1,200", is not read as a location and
        // falls through to the later rules.
        if (IsLocHeader(header) && !IsPurelyNumeric(value))
        {
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.AtLoc,
                Verb = "in",
                Object = new TripleEntity(value),
                Level = GeneralizationLevel.Instance,
                SentenceIndex = sentenceIndex,
        Tense = FactTense.Unknown,
            };
        }

        // when, date, year, born and died take any value, while founded, opened and closed count
        // only for a bare 3–4 digit value; "founded" with "june 1234" falls through.
        if (IsWhenHeader(header) || (IsDateishHeader(header) && IsBareYear(value)))
        {
            // Only "born" and "died" survive as a modifier; other time headers leave the modifiers
            // empty.
            var mods = WhenCueModifiers(header);
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.When,
                Verb = "in",
                Object = new TripleEntity(value),
                Modifiers = mods,
                Level = GeneralizationLevel.Instance,
                SentenceIndex = sentenceIndex,
        Tense = FactTense.Unknown,
            };
        }

        // A cell counts as a quality either by its header or, under any header, when the value is
        // one word the vocabulary classes as an adjective.
        if (IsQualityHeader(header) || IsAdjectiveQuality(value, vocab))
        {
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.Attr,
                Verb = "be",
                Object = new TripleEntity(value),
                Level = GeneralizationLevel.Instance,
                SentenceIndex = sentenceIndex,
        Tense = FactTense.Unknown,
            };
        }

        // Generic predicate fallback: the header becomes the modifier.
        return new Triple
        {
            Subject = new TripleEntity(subject),
            Relation = TripleRelation.Has,
            Verb = "have",
            Object = new TripleEntity(value),
            Modifiers = [header],
            Level = GeneralizationLevel.Instance,
            SentenceIndex = sentenceIndex,
        Tense = FactTense.Unknown,
        };
    }

    /// <summary>
    /// The first pass matches a header or its one-'s'-stripped form against EntityKeyHeaders, so
    /// "Names" resolves to "name". The second pass takes the first non-empty header, and 0 is
    /// returned only when every header is empty.
    /// </summary>
    private static int ResolveEntityColumn(IReadOnlyList<string> headers)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            var h = NormalizeHeader(headers[i]);
            var stripped = StripTrailingS(h);
            if (EntityKeyHeaders.Contains(h) || EntityKeyHeaders.Contains(stripped))
                return i;
        }

        for (var i = 0; i < headers.Count; i++)
        {
            if (NormalizeHeader(headers[i]).Length > 0)
                return i;
        }

        return 0;
    }

    private static bool IsTypeHeader(string h) =>
        TypeHeaders.Contains(h) || TypeHeaders.Contains(StripTrailingS(h));

    private static bool IsLocHeader(string h) =>
        LocHeaders.Contains(h) || LocHeaders.Contains(StripTrailingS(h));

    /// <summary>
    /// Time headers match exactly, with no plural stripping, so "dates" is not a time header.
    /// </summary>
    private static bool IsWhenHeader(string h) => WhenHeaders.Contains(h);

    private static bool IsDateishHeader(string h) => DateishHeaders.Contains(h);

    private static bool IsQualityHeader(string h) =>
        QualityHeaders.Contains(h) || QualityHeaders.Contains(StripTrailingS(h));

    private static IReadOnlyList<string> WhenCueModifiers(string header) =>
        header is "born" or "died" ? [header] : Array.Empty<string>();

    /// <summary>
    /// Multi-word values are rejected first, and a null vocabulary or an unknown word also gives
    /// false, so without a vocab this check never applies.
    /// </summary>
    private static bool IsAdjectiveQuality(string value, Vocab.Vocab? vocab)
    {
        if (value.Contains(' ', StringComparison.Ordinal))
            return false;
        if (vocab == null)
            return false;
        if (!vocab.TryGetId(value, out var id))
            return false;
        return vocab.Class(id) == Brabevex.Engine.Tokens.OpClass.Adjective;
    }

    /// <summary>
    /// Commas are removed before parsing with the invariant culture, so "1,200" and "3.5e2" both
    /// count as numeric, while an empty or blank value does not.
    /// </summary>
    private static bool IsPurelyNumeric(string value)
    {
        var t = value.Replace(",", "", StringComparison.Ordinal).Trim();
        if (t.Length == 0) return false;
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Only 3 or 4 ASCII digits pass: "987" and "1234" do, "12", "10000" and "-123" do not.
    /// </summary>
    private static bool IsBareYear(string value) =>
        value.Length is >= 3 and <= 4 && value.All(char.IsAsciiDigit);

    private static string NormalizeHeader(string h) => CollapseWs(h).ToLowerInvariant();

    private static string NormalizeSurface(string s) => CollapseWs(s).ToLowerInvariant();

    /// <summary>
    /// Trims the text and turns each run of whitespace into one space, so "  New\t\tYork " becomes
    /// "New York"; null or all-whitespace input gives an empty string.
    /// </summary>
    private static string CollapseWs(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        var lastWasSpace = false;
        var t = s.Trim();
        foreach (var ch in t)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Drops one final 's' unless the word ends in "ss" or is only "s": "types" becomes "type",
    /// while "class" and "s" stay the same. Callers also test the unstripped form, so "species"
    /// still matches.
    /// </summary>
    private static string StripTrailingS(string s)
    {
        if (s.Length > 1 && s[^1] == 's' && s[^2] != 's')
        {
            return s[..^1];
        }

        return s;
    }

    /// <summary>Strip light inline emphasis / code / md links from one pipe cell (deterministic).</summary>
    private static string StripCellEmphasis(string cell)
    {
        // A whole-cell link "[Paris](x)" becomes "Paris"; close > 1 requires at least one
        // character of link text.
        var t = cell.Trim();
        if (t.Length == 0)
            return t;

        // [text](url) → text
        if (t.StartsWith('[') && t.Contains("](", StringComparison.Ordinal) && t.EndsWith(')'))
        {
            var close = t.IndexOf(']');
            if (close > 1)
                t = t[1..close];
        }

        // These markers are removed wherever they occur in the cell, not only as matched pairs.
        t = t.Replace("**", "", StringComparison.Ordinal)
             .Replace("__", "", StringComparison.Ordinal)
             .Replace("~~", "", StringComparison.Ordinal)
             .Replace("`", "", StringComparison.Ordinal);

        // single-char emphasis pairs already cleared by doubles above; catch stray *x* / _x_
        if (t.Length >= 2)
        {
            // A single '*' or '_' is removed only when it both opens and closes the cell, so "*x*"
            // becomes "x" but "*x" is kept.
            if (t[0] == '*' && t[^1] == '*' || t[0] == '_' && t[^1] == '_')
                t = t[1..^1];
        }

        return t.Trim();
    }

    /// <summary>
    /// Empty pieces from the outer pipes are dropped while inner empty cells are kept: "| a | | b
    /// |" gives ["a","","b"], and "a | b" gives ["a","b"]. Every cell passes through
    /// StripCellEmphasis first.
    /// </summary>
    internal static List<string> SplitPipeCells(string line)
    {
        var inner = line.Trim().Split('|');
        var cells = new List<string>(inner.Length);
        for (var i = 0; i < inner.Length; i++)
        {
            var cell = StripCellEmphasis(inner[i]);
            if (i == 0 && cell.Length == 0)
                continue;
            if (i == inner.Length - 1 && cell.Length == 0)
                continue;
            cells.Add(cell);
        }

        return cells;
    }

    private static bool IsPipeRow(string line)
    {
        var t = line.TrimStart();
        return t.Length > 0 && t[0] == '|';
    }

    /// <summary>
    /// headerCells is always assigned an empty list first, so the out value is defined on every
    /// false return.
    /// </summary>
    private static bool LooksLikeTableStart(IReadOnlyList<string> lines, int i, out List<string> headerCells)
    {
        headerCells = new List<string>();
        var line = lines[i];
        if (string.IsNullOrWhiteSpace(line)) return false;
        var t = line.TrimStart();
        if (t.Length == 0 || t[0] != '|') return false;
        headerCells = SplitPipeCells(line);
        return headerCells.Count >= 2;
    }

    /// <summary>
    /// The opening guard rejects only lines containing neither '|' nor '-'. After that, every split
    /// cell must be a separator cell. Rows of two or more cells are accepted without comparing
    /// their count to the header's, and single-cell rows are rejected.
    /// </summary>
    private static bool IsSeparatorRow(string line, int expectedCols)
    {
        if (!IsPipeRow(line) && !line.TrimStart().Contains('|') && !line.Contains('|', StringComparison.Ordinal) && !line.Contains('-', StringComparison.Ordinal))
            return false;

        var cells = SplitPipeCells(line);
        if (cells.Count == 0) return false;
        foreach (var c in cells)
        {
            if (!IsSeparatorCell(c))
                return false;
        }

        if (cells.Count < 2)
            return expectedCols >= 2 && cells.Count == expectedCols;
        return true;
    }

    /// <summary>
    /// All sets use ordinal lower-case entries because lookups receive normalized headers. "city"
    /// and "country" are also location headers, but the entity column itself is never turned into a
    /// triple.
    /// </summary>
    private static readonly HashSet<string> EntityKeyHeaders = new(StringComparer.Ordinal)
    {
        "name", "element", "entity", "item", "subject", "species", "country", "city", "person", "title",
    };

    /// <summary>
    /// The multi-word entry "is a" matches because CollapseWs turns "Is  A" into "is a".
    /// </summary>
    private static readonly HashSet<string> TypeHeaders = new(StringComparer.Ordinal)
    {
        "type", "kind", "class", "category", "role", "is a", "isa",
    };

    private static readonly HashSet<string> LocHeaders = new(StringComparer.Ordinal)
    {
        "city", "country", "place", "location", "region", "at",
    };

    private static readonly HashSet<string> WhenHeaders = new(StringComparer.Ordinal)
    {
        "when", "date", "year", "born", "died",
    };

    /// <summary>
    /// The first five entries are already taken by the time rule through WhenHeaders; only the last
    /// three depend on the bare-year test.
    /// </summary>
    private static readonly HashSet<string> DateishHeaders = new(StringComparer.Ordinal)
    {
        "when", "date", "year", "born", "died", "founded", "opened", "closed",
    };

    private static readonly HashSet<string> QualityHeaders = new(StringComparer.Ordinal)
    {
        "color", "colour", "texture", "shape", "size", "appearance", "quality",
    };

    /// <summary>GFM separator cell: <c>---</c>, <c>:---</c>, <c>:---:</c>, <c>---:</c> (at least three hyphens).</summary>
    private static readonly Regex SeparatorCell = new(@"^:?-{3,}:?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Spaces are removed before matching, so ": --- :" becomes ":---:" and passes, while "--"
    /// fails for having fewer than three hyphens.
    /// </summary>
    private static bool IsSeparatorCell(string cell)
    {
        var t = cell.Replace(" ", "", StringComparison.Ordinal);
        if (t.Length == 0) return false;
        return SeparatorCell.IsMatch(t);
    }

    /// <summary>
    /// Returns -1 when no later line holds any non-whitespace text.
    /// </summary>
    private static int NextNonEmpty(IReadOnlyList<string> lines, int from)
    {
        for (var i = from; i < lines.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Splits only on '\n' and drops one '\r' just before it, so "a\r\nb\n" gives ["a","b"], a
    /// trailing newline adds no empty entry, "a\n\nb" keeps the empty middle line, and an empty
    /// string gives an empty list.
    /// </summary>
    private static List<string> SplitLines(string s)
    {
        var lines = new List<string>();
        var start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != '\n') continue;
            var end = i;
            if (end > start && s[end - 1] == '\r') end--;
            lines.Add(s[start..end]);
            start = i + 1;
        }
        if (start < s.Length)
        {
            var end = s.Length;
            if (end > start && s[end - 1] == '\r') end--;
            lines.Add(s[start..end]);
        }

        return lines;
    }
}
