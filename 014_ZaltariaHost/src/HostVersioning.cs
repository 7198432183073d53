using System.Text.RegularExpressions;

namespace Zaltaria.Host;

/// <summary>
/// Host release versioning — separate app (<c>zaltaria-v*</c>) from the Session Host fleet
/// (<c>zaltaria-session-v*</c>).
/// </summary>
public static class HostVersioning
{
    /// <summary>Release feed used when <c>Zaltaria:UpdateFeed</c> is unset.</summary>
    public const string DefaultUpdateFeed =
        "https://git.vendor.example/api/git/repos/vendor/zaltaria-app/public/assets";

    /// <summary>First-time Windows install zip.</summary>
    public const string PublicInstallerAsset = "ZALTARIA-win-x64.zip";

    /// <summary>
    /// This is built from the default feed even when Zaltaria:UpdateFeed overrides the feed used for
    /// update checks.
    /// </summary>
    public static string PublicInstallerUrl
        => $"{DefaultUpdateFeed}/{PublicInstallerAsset}";

    /// <summary>
    /// Matches a tag ref like <c>zaltaria-v0.1.22-beta</c> or <c>zaltaria-v1.0.0</c>
    /// (with or without a <c>refs/tags/</c> prefix).
    /// The mesh tag uses <c>zaltaria-session-v*</c> — that is a different prefix and must never match here.
    /// </summary>
    private static readonly Regex Tag =
        new(@"^(?:refs/tags/)?zaltaria-v(?<v>\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// On failure the semver output is "" and never null. Example: "refs/tags/zaltaria-v0.1.22-beta"
    /// gives "0.1.22-beta".
    /// </summary>
    public static bool TryParseZaltariaTag(string? gitRef, out string semver)
    {
        semver = "";
        if (string.IsNullOrWhiteSpace(gitRef)) return false;
        // Surrounding whitespace is trimmed because the pattern is anchored at both ends.
        var t = gitRef.Trim();
        // The anchored "zaltaria-v" prefix rejects "zaltaria-session-v1.0.0", since "session-" is not a
        // version.
        var m = Tag.Match(t);
        if (!m.Success) return false;
        semver = m.Groups["v"].Value;
        return true;
    }
}
