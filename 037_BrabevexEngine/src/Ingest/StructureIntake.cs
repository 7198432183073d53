namespace Brabevex.Engine.Ingest;

/// <summary>
/// Decline-to-invent gate for fetched content: binary containers (zip/pdf/office/image headers)
/// and text that is mostly control characters have no structure the ingester can read, so they
/// must be declined rather than parsed into invented table facts.
/// </summary>
public static class StructureIntake
{
    private static readonly string[] BinaryHeaders = { "PK\u0003\u0004", "%PDF", "\u007FELF", "GIF8", "\u0089PNG", "\u00FF\u00D8\u00FF", "\u00D0\u00CF\u0011\u00E0" };

    /// <summary>Share of non-whitespace control characters above which text counts as binary.</summary>
    private const double MaxControlShare = 0.1;

    public static bool MustDecline(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var head = content.TrimStart();
        foreach (var magic in BinaryHeaders)
            if (head.StartsWith(magic, StringComparison.Ordinal)) return true;
        if (content.Length == 0) return false;
        int control = 0;
        foreach (var c in content)
            if (c == '\0' || c == '\uFFFD' || (char.IsControl(c) && !char.IsWhiteSpace(c))) control++;
        return control > content.Length * MaxControlShare;
    }
}
