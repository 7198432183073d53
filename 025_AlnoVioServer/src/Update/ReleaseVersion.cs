using System.Text.RegularExpressions;

namespace AlnoVio.Server.Update;

/// <summary>Release version identifier helpers.</summary>
public static partial class ReleaseVersion
{
    /// <summary>True when <paramref name="value"/> is a nightly release stamp.</summary>
    public static bool IsStamp(string? value) => value is not null && StampRegex().IsMatch(value);

    /// <summary>
    /// Compares release versions. Stamps sort above legacy version strings;
    /// non-stamp pairs keep ordinal compatibility.
    /// </summary>
    public static int Compare(string left, string right)
    {
        bool leftStamp = IsStamp(left), rightStamp = IsStamp(right);
        if (!leftStamp && !rightStamp)
            return string.CompareOrdinal(left, right);
        // Only the right side is a stamp here, so it wins.
        if (!leftStamp)
            return -1;
        if (!rightStamp)
            return 1;
        // Groups are fixed-width, so ordinal order equals numeric order: 0001.0010.0000.0000 beats
        // 0001.0009.0000.0000.
        return string.CompareOrdinal(left, right);
    }

    /// <summary>True when <paramref name="candidate"/> is greater than <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;

    /// <summary>Four dot-separated groups of four digits.</summary>
    [GeneratedRegex(@"^\d{4}\.\d{4}\.\d{4}\.\d{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex StampRegex();
}
