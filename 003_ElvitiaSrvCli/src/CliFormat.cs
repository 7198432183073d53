using System.Globalization;

namespace Elvitia.Srv.Cli;

/// <summary>Plain-text output: aligned tables and fields on stdout, errors and hints on stderr.</summary>
public static class CliFormat
{
    public static void Table(string[] headers, IEnumerable<string?[]> rows)
    {
        // Rows are materialised once because they are walked twice: once for widths, once for
        // printing. Null cells print as empty.
        var all = rows.Select(r => r.Select(c => c ?? string.Empty).ToArray()).ToList();
        // Each column is as wide as its header or its longest cell. Cells past the last header get
        // no width and are dropped by Line.
        var widths = headers.Select((h, i) => all.Select(r => i < r.Length ? r[i].Length : 0).Prepend(h.Length).Max()).ToArray();
        Console.WriteLine(Line(headers.Select(h => h.ToUpperInvariant()).ToArray(), widths));
        foreach (var row in all)
        {
            Console.WriteLine(Line(row, widths));
        }
    }

    public static void Fields(params (string Label, string? Value)[] fields)
    {
        // The +1 makes room for the colon. With labels "Id" and "Server" the width is 7, so "Id:"
        // pads to 7, then one space and the value.
        var width = fields.Length == 0 ? 0 : fields.Max(f => f.Label.Length) + 1;
        foreach (var (label, value) in fields)
        {
            Console.WriteLine($"{(label + ":").PadRight(width)} {value}");
        }
    }

    public static void Error(string message) => Console.Error.WriteLine("error: " + message);

    public static void Hint(string message) => Console.Error.WriteLine("hint: " + message);

    public static string Ago(DateTimeOffset? when)
    {
        // A null time renders as "never", not as an age.
        if (when is null) return "never";
        var span = DateTimeOffset.UtcNow - when.Value;
        // Each unit is truncated, not rounded: 90 minutes gives "1h ago", and 47 hours gives "1d
        // ago". A future time yields a negative span and so reads "just now".
        return span.TotalSeconds < 60 ? "just now"
            : span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes}m ago"
            : span.TotalHours < 24 ? $"{(int)span.TotalHours}h ago"
            : $"{(int)span.TotalDays}d ago";
    }

    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is under 1024 or the largest unit is reached. Abs keeps
        // negative sizes scaling too. Example: 1536 becomes "1.5 KiB", 1023 stays "1023 B", and
        // 2^50 bytes prints as "1024.0 TiB".
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Whole bytes print without a decimal. Invariant culture keeps the dot as the separator in
        // every locale.
        return unit == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// Examples: 999 gives "999µs", 1500 gives "1.5ms", 2_500_000 gives "2.50s". Negative values
    /// fall into the µs branch.
    /// </summary>
    public static string Micros(long micros) => micros switch
    {
        < 1_000 => micros.ToString(CultureInfo.InvariantCulture) + "µs",
        < 1_000_000 => (micros / 1_000.0).ToString("0.0", CultureInfo.InvariantCulture) + "ms",
        _ => (micros / 1_000_000.0).ToString("0.00", CultureInfo.InvariantCulture) + "s",
    };

    private static string Line(string[] cells, int[] widths)
        => string.Join("  ", widths.Select((w, i) => (i < cells.Length ? cells[i] : string.Empty).PadRight(w))).TrimEnd();
}
