using System.Text;
using Brabevex.Engine.Ingest;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// Reads a tabular sample embedded in a request after a lead-in line and gist-summarises it in
/// rows-and-columns terms: its row count, its header, each row as column=value pairs, and flagged ragged
/// lines. The delimiter is inferred from the lines themselves; the sample is data the caller supplied,
/// never an authored domain rule.
/// </summary>
public static partial class SampleFormatReader
{
    /// <summary>Try to read an embedded sample; null if the request carries none (no lead-in line, or no tabular block).</summary>
    public static string? TryRead(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        if (!TryExtractPayload(prompt, out string payload))
        {
            return null;
        }

        // The sniffer check runs before any splitting, so payloads it cannot classify are rejected
        // without being read further.
        if (FormatSniffer.Detect(payload) == IngestContentFormat.Unknown)
        {
            return null;
        }

        // Blank lines are removed, so reported ragged line numbers count only non-empty lines, not
        // lines of the original text.
        List<string> lines = payload
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(static l => l.Trim())
            .Where(static l => l.Length > 0)
            .ToList();
        // A header alone is not a table; at least one data line must follow it.
        if (lines.Count < 2)
        {
            return null;
        }

        char? delim = InferDelimiter(lines);
        if (delim is null)
        {
            return null;
        }

        List<string> header = SplitRow(lines[0], delim.Value);
        // SplitRow always returns at least one cell, so this check never triggers; a one-column
        // header still passes.
        if (header.Count == 0) { return null; }
        int cols = header.Count;

        var rows = new List<IReadOnlyList<string>>();
        var raggedLines = new List<int>(); // 1-based line numbers counting the header row
        for (int i = 1; i < lines.Count; i++)
        {
            List<string> cells = SplitRow(lines[i], delim.Value);
            if (cells.Count == cols)
            {
                rows.Add(cells);
            }
            else
            {
                // Ragged: keep its cells when any is non-empty, and flag the line instead of force-filling
                // ("" or "col#") a value that was never in the source.
                if (cells.Count > 0 && cells.Any(static c => c.Length > 0)) { rows.Add(cells); }
                // i + 1 makes the header line 1, so the first data line reports as 2.
                raggedLines.Add(i + 1);
            }
        }
        // Null when every data line is ragged and empty, so a header with only blank separators
        // reads as no sample.
        if (rows.Count == 0)
        {
            return null;
        }

        var sb = new StringBuilder();
        sb.Append("Read ").Append(rows.Count).Append(rows.Count == 1 ? " row" : " rows");
        sb.Append(" (columns: ").Append(string.Join(", ", header)).Append(").");
        foreach (IReadOnlyList<string> row in rows)
        {
            sb.Append(' ');
            for (int c = 0; c < row.Count; c++)
            {
                if (c > 0) { sb.Append(", "); }
                // Ragged rows longer than the header get synthesized names: a fourth cell under a
                // three-column header prints as "col4".
                string name = c < header.Count ? header[c] : "col" + (c + 1);
                sb.Append(name).Append('=').Append(row[c]);
            }
            sb.Append('.');
        }
        if (raggedLines.Count > 0)
        {
            sb.Append(" Flagged ragged line");
            sb.Append(raggedLines.Count == 1 ? " " : "s ");
            sb.Append(string.Join(", ", raggedLines));
            sb.Append(" (column count mismatch; salvageable cells kept).");
        }
        return sb.ToString();
    }

    /// <summary>Locate the embedded payload: the text after a table/csv/data/rows or read/parse/ingest/load lead-in line.</summary>
    private static bool TryExtractPayload(string prompt, out string payload)
    {
        payload = string.Empty;

        string lower = prompt.ToLowerInvariant();

        // Only the first line is inspected for a lead-in, and a prompt without any newline never
        // carries a sample.
        int newline = prompt.IndexOf('\n');
        if (newline < 0)
        {
            return false;
        }
        // Keywords are substrings, so "database" or "download" also match as a tabular or reader
        // lead-in.
        string lead = lower[..newline];
        bool tabular = lead.Contains("table", StringComparison.Ordinal)
            || lead.Contains("csv", StringComparison.Ordinal)
            || lead.Contains("data", StringComparison.Ordinal)
            || lead.Contains("rows", StringComparison.Ordinal);
        bool reader = lead.Contains("read", StringComparison.Ordinal)
            || lead.Contains("parse", StringComparison.Ordinal)
            || lead.Contains("ingest", StringComparison.Ordinal)
            || lead.Contains("load", StringComparison.Ordinal);
        if (!tabular && !reader)
        {
            return false;
        }
        payload = prompt[(newline + 1)..].Trim();
        if (payload.Length == 0)
        {
            return false;
        }
        // A table lead-in ("then the rows are A,B / A,D") carries its data <i>inline</i>;
        // a reader lead-in ("Please ingest doc-7 … here is a sized sample") may hand over a
        // pointer whose punctuation forms no grid -- with no table lead-in, demand genuine
        // tabular shape rather than riding the sniffer's fallback for any terminated text.
        return tabular || LooksTabular(payload);
    }

    /// <summary>The delimiter whose most frequent column count (2+ cells), times how often it occurs, scores highest.</summary>
    private static char? InferDelimiter(IReadOnlyList<string> lines)
    {
        char? best = null;
        int bestScore = 0;
        foreach (char d in new[] { ',', '\t', ';', '|' })
        {
            List<int> counts = lines.Select(l => SplitRow(l, d).Count).Where(c => c >= 2).ToList();
            if (counts.Count == 0) { continue; }
            // Ties on frequency go to the larger column count. For example, counts [3,3,2,2] pick
            // 3 and score 2×3 = 6.
            var group = counts.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First();
            int score = group.Count() * group.Key;
            // Strict greater-than means an equal score keeps the earlier delimiter, in the order
            // comma, tab, semicolon, pipe.
            if (score > bestScore)
            {
                bestScore = score;
                best = d;
            }
        }
        return best;
    }

    /// <summary>RFC-4180-lite row split (handles "" escaping and quoted delimiters); trims cells.</summary>
    private static List<string> SplitRow(string line, char delim)
    {
        var cells = new List<string>();
        var buf = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes a doubled quote becomes one literal quote; any other quote toggles
                // quoting, so quotes mid-cell are dropped instead of kept.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { buf.Append('"'); i++; }
                else { quoted = !quoted; }
            }
            else if (ch == delim && !quoted)
            {
                cells.Add(buf.ToString().Trim());
                buf.Clear();
            }
            else
            {
                buf.Append(ch);
            }
        }
        // The trailing cell is always added, so "a,b," yields three cells, the last empty, and an
        // empty line yields one empty cell.
        cells.Add(buf.ToString().Trim());
        return cells;
    }
}
