/*
 * Pulls #N issue references out of text, returning each number once in order of first appearance;
 * ParseMany merges several texts the same way.
 */
using System.Text.RegularExpressions;

namespace FenbeTix.Core;

/// <summary>
/// Extracts implicit #N references from issue text.
/// </summary>
public static partial class IssueReferences
{
    /// <summary>
    /// The number must start with 1-9 and must not touch letters or digits on either side, so "#12"
    /// matches but "a#12", "#012" and "#12b" do not.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Za-z])#([1-9][0-9]*)(?![0-9A-Za-z])")]
    private static partial Regex ReferenceRegex();

    public static IReadOnlyList<int> Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<int>();

        var seen = new HashSet<int>();
        var ordered = new List<int>();

        foreach (Match m in ReferenceRegex().Matches(text))
        {
            if (!int.TryParse(m.Groups[1].Value, out var n)) continue;
            if (!seen.Add(n)) continue;
            ordered.Add(n);
        }

        return ordered;
    }

    public static IReadOnlyList<int> ParseMany(params string?[] texts)
    {
        var seen = new HashSet<int>();
        var ordered = new List<int>();
        foreach (var text in texts)
            foreach (var n in Parse(text))
                if (seen.Add(n))
                    ordered.Add(n);
        return ordered;
    }
}
