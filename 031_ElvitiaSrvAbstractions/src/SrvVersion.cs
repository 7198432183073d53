using System.Reflection;

namespace Elvitia.Srv.Abstractions;

/// <summary>
/// Release versions. A build stamp is a dotted numeric version (two to four parts, e.g.
/// <c>1.4.0</c>); only stamps can be ordered, any other string is a hand-set version.
/// </summary>
public static class SrvVersion
{
    /// <summary>The version of this build: the informational version without its "+metadata" suffix.</summary>
    public static string Current { get; } = ReadCurrent();

    /// <summary>Whether <paramref name="version"/> is a build stamp.</summary>
    public static bool IsStamp(string? version) =>
        !string.IsNullOrEmpty(version)
        && version.All(c => char.IsAsciiDigit(c) || c == '.')
        && Version.TryParse(version, out _);

    /// <summary>Orders two stamps: negative when <paramref name="a"/> is older, 0 when equal, positive when newer.</summary>
    public static int Compare(string a, string b) => Parse(a).CompareTo(Parse(b));

    /// <summary>True when both are stamps and <paramref name="candidate"/> is strictly newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(string? candidate, string? current) =>
        IsStamp(candidate) && IsStamp(current) && Compare(candidate!, current!) > 0;

    private static Version Parse(string stamp) =>
        IsStamp(stamp) ? Version.Parse(stamp) : throw new FormatException($"'{stamp}' is not a version stamp.");

    private static string ReadCurrent()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(SrvVersion).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            var plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational[..plus];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
