namespace Zaltaria.Abstractions.Desktop;

/// <summary>One launchable native application found by a platform's app-list source (Windows Start Menu
/// shortcut, macOS .app bundle, Linux .desktop entry). The catalog assigns <c>CanonicalKey</c> (a stable
/// identity hash of <c>Source</c> + <c>ExecutablePath</c>) and <c>Aliases</c> — derived from
/// <c>DisplayName</c>, <c>ExecutableName</c>, and the file stem — when it caches the scan result.</summary>
public sealed record InstalledAppInfo(string DisplayName, string? ExecutableName, string? ExecutablePath, string Source);
