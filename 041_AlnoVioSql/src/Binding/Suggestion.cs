using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Picks a probable intended word for a name that failed to resolve, so an unresolved
/// identifier can carry a ' — did you mean 'X'?' fix.
/// </summary>
/// <remarks>
/// The distance is Damerau-Levenshtein's optimal-string-alignment form — insertion,
/// deletion, substitution and adjacent transposition each one edit. The bound
/// <c>max(1, min(length / 3, 3))</c> keeps short names from suggesting distant words.
/// Distances above the bound are reported as unreachable.
/// </remarks>
public static class Suggestion
{
    /// <summary>The nearest candidate, or null when none lies within the bound for the written name.</summary>
    public static string? Nearest(string written, IEnumerable<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(written);
        ArgumentNullException.ThrowIfNull(candidates);
        // Worked bound: length 2 gives 0, raised to 1; length 9 gives 3; length 20 gives 6, capped
        // at 3.
        int bound = Math.Clamp(written.Length / 3, 1, 3);
        int best = int.MaxValue;
        string? found = null;
        foreach (var candidate in candidates)
        {
            int distance = Distance(written, candidate, bound);
            // The strict less-than keeps the earlier candidate on a tie. An unreachable
            // int.MaxValue never replaces the starting best, so found stays null.
            if (distance < best) { best = distance; found = candidate; }
        }
        // Distance can return a finite value above the bound, since its early exit only looks at
        // row minima, so the bound is checked again here.
        return best <= bound ? found : null;
    }

    /// <summary>
    /// The ' — did you mean 'X'?' phrase for an unresolved name, or the empty string when
    /// there is no candidate close enough to be worth suggesting.
    /// </summary>
    public static string Phrase(string written, IEnumerable<string> candidates)
    {
        string? suggestion = Nearest(written, candidates);
        return suggestion is null ? string.Empty : " — did you mean '" + suggestion + "'?";
    }

    private static int Distance(string left, string right, int limit)
    {
        // Identifiers compare ignoring case, so case alone costs nothing, and a length
        // gap beyond the bound already exceeds it.
        if (Math.Abs(left.Length - right.Length) > limit) return int.MaxValue;
        if (SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(left, right)) return 0;

        // The three rows hold two rows back for transposition, the previous row and the current
        // row.
        var r2 = new int[right.Length + 1];
        var r1 = new int[right.Length + 1];
        var r0 = new int[right.Length + 1];
        for (int j = 0; j <= right.Length; j++) r1[j] = j;

        for (int i = 1; i <= left.Length; i++)
        {
            r0[0] = i;
            int rowMin = r0[0];
            for (int j = 1; j <= right.Length; j++)
            {
                bool equal = Fold(left[i - 1]) == Fold(right[j - 1]);
                int cost = equal ? 0 : 1;
                int distance = Math.Min(Math.Min(r0[j - 1] + 1, r1[j] + 1), r1[j - 1] + cost);
                // An adjacent swap costs one edit: "ab" against "ba" is 1, not 2.
                if (i > 1 && j > 1 && Fold(left[i - 1]) == Fold(right[j - 2]) && Fold(left[i - 2]) == Fold(right[j - 1]))
                    distance = Math.Min(distance, r2[j - 2] + 1);
                r0[j] = distance;
                rowMin = Math.Min(rowMin, distance);
            }
            // A row in which every cell exceeds the bound ends the scan as unreachable.
            if (rowMin > limit) return int.MaxValue;
            (r2, r1, r0) = (r1, r0, r2);
        }
        // The swap has already moved the last computed row into r1. With an empty left string the
        // loop never runs and this is right.Length.
        return r1[right.Length];
    }

    private static char Fold(char c) => char.ToUpperInvariant(c);
}
