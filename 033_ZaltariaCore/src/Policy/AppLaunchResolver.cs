/*
 * Turns an app policy entry into a concrete launch target for a platform, and separately checks
 * caller-supplied launch arguments. Resolve dispatches by platform. Windows and Linux build
 * candidate executable paths from the entry's match rules and the installed-app list. They keep a
 * candidate only if it passes Matches, which is the policy engine's own match plus the platform's
 * path rules, and if it exists according to the fileExists probe. macOS needs only a bundle id.
 * The first candidate that passes wins, so candidate order sets priority. ValidateArguments does
 * not depend on Resolve and returns either an error message or null.
 */
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Abstractions.Policy;

namespace Zaltaria.Core.Policy;

public static class AppLaunchResolver
{
    public static AppLaunchTarget? Resolve(
        AppEntry app,
        PolicyEngine.PlatformKind platform,
        IReadOnlyList<InstalledAppInfo>? installed = null,
        Func<string, bool>? fileExists = null)
    {
        // The probe can be injected so resolution need not touch the real file system; otherwise
        // File.Exists is used.
        fileExists ??= File.Exists;

        // Unknown platforms resolve to null, as does any entry that has no match section for the
        // requested platform.
        return platform switch
        {
            PolicyEngine.PlatformKind.Windows => ResolveWindows(
                app, installed ?? Array.Empty<InstalledAppInfo>(), fileExists, platform),
            PolicyEngine.PlatformKind.Linux => ResolveLinux(
                app, installed ?? Array.Empty<InstalledAppInfo>(), fileExists, platform),
            // macOS launches by bundle identifier.
            PolicyEngine.PlatformKind.MacOS => string.IsNullOrWhiteSpace(app.Match.Macos?.BundleId)
                ? null
                : new AppLaunchTarget(null, null, app.Match.Macos.BundleId),
            _ => null
        };
    }

    // Caps keep `args`/`file` bodies bounded.
    public const int MaxArguments = 32;
    /// <summary>
    /// Length is string.Length, so the limit counts UTF-16 code units, not bytes.
    /// </summary>
    public const int MaxArgumentLength = 4096;

    /// <summary>
    /// Returns null on success or the first error message found. The arguments list is assigned
    /// before any check, so after a failure it holds whatever had been collected up to that point.
    /// </summary>
    public static string? ValidateArguments(IReadOnlyList<string>? args, string? file,
        out IReadOnlyList<string> arguments)
    {
        var passed = new List<string>();
        arguments = passed;

        foreach (var a in args ?? Array.Empty<string>())
        {
            // A single null element rejects the whole set rather than being skipped.
            if (a is null) return "Launch arguments can't be null.";
            passed.Add(a);
        }

        // A blank or whitespace-only file is ignored, not treated as an error.
        if (!string.IsNullOrWhiteSpace(file))
        {
            if (!IsAbsolutePath(file)) return "file must be an absolute path on the target host.";
            passed.Add(file);
        }

        // The file is appended before this count, so it counts toward the cap: 32 args plus a file
        // gives 33 and fails.
        if (passed.Count > MaxArguments)
            return $"At most {MaxArguments} launch arguments are allowed.";
        foreach (var a in passed)
        {
            if (a.Length > MaxArgumentLength)
                return $"Each launch argument must be at most {MaxArgumentLength} characters.";
            // Rejecting NUL, CR and LF stops one argument from being split or cut short when it is
            // passed on.
            if (a.Any(c => c is '\0' or '\n' or '\r'))
                return "Launch arguments can't contain NUL or line breaks.";
        }

        return null;
    }

    /// <summary>
    /// Accepts three textual forms regardless of host OS: a leading "/", a drive letter such as
    /// "C:\x" or "C:/x", and a UNC prefix "\\". A drive-relative "C:x" fails because the third
    /// character must be a slash.
    /// </summary>
    private static bool IsAbsolutePath(string p) =>
        p.StartsWith('/') || (p.Length >= 3 && char.IsAsciiLetter(p[0]) && p[1] == ':'
                              && (p[2] == '\\' || p[2] == '/')) || p.StartsWith("\\\\", StringComparison.Ordinal);

    /// <summary>
    /// Returns null on any other OS, leaving the caller to decide what no platform means.
    /// </summary>
    public static PolicyEngine.PlatformKind? CurrentPlatform()
    {
        if (OperatingSystem.IsWindows()) return PolicyEngine.PlatformKind.Windows;
        if (OperatingSystem.IsLinux()) return PolicyEngine.PlatformKind.Linux;
        if (OperatingSystem.IsMacOS()) return PolicyEngine.PlatformKind.MacOS;
        return null;
    }

    /// <summary>
    /// Candidates are the configured prefix plus name first, then installed paths in list order.
    /// </summary>
    private static AppLaunchTarget? ResolveWindows(
        AppEntry app, IReadOnlyList<InstalledAppInfo> installed, Func<string, bool> fileExists,
        PolicyEngine.PlatformKind platform)
    {
        var windows = app.Match.Windows;
        if (windows is null) return null;

        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(windows.ExecutablePathPrefix)
            && !string.IsNullOrWhiteSpace(windows.ExecutableName))
        {
            // Trailing separators are trimmed so "C:\Apps\" plus "tool.exe" gives
            // "C:\Apps\tool.exe" without a doubled backslash; the join always uses a backslash.
            candidates.Add(windows.ExecutablePathPrefix.TrimEnd('\\', '/') + "\\" + windows.ExecutableName);
        }

        candidates.AddRange(installed.Where(i => !string.IsNullOrWhiteSpace(i.ExecutablePath))
            .Select(i => i.ExecutablePath!));

        foreach (var candidate in candidates)
        {
            // The policy match is checked first, so the disk is probed only for paths the entry
            // would allow.
            if (!Matches(app, candidate, desktopId: null, platform)) continue;
            if (!fileExists(candidate)) continue;
            return new AppLaunchTarget(candidate);
        }

        return null;
    }

    private static AppLaunchTarget? ResolveLinux(
        AppEntry app, IReadOnlyList<InstalledAppInfo> installed, Func<string, bool> fileExists,
        PolicyEngine.PlatformKind platform)
    {
        var linux = app.Match.Linux;
        if (linux is null) return null;

        // An exact configured path takes priority over anything in the installed list.
        if (!string.IsNullOrWhiteSpace(linux.ExecutablePathExact)
            && Matches(app, linux.ExecutablePathExact!, desktopId: null, platform)
            && fileExists(linux.ExecutablePathExact!))
        {
            return new AppLaunchTarget(linux.ExecutablePathExact);
        }

        foreach (var candidate in installed.Where(i => !string.IsNullOrWhiteSpace(i.ExecutablePath))
            .Select(i => i.ExecutablePath!))
        {
            if (!Matches(app, candidate, desktopId: null, platform)) continue;
            if (!fileExists(candidate)) continue;
            return new AppLaunchTarget(candidate);
        }

        // The desktop id is a last resort, used only when no executable path both matched and
        // existed.
        if (!string.IsNullOrWhiteSpace(linux.DesktopId))
        {
            // A .desktop id has no absolute executable path to probe.
            return new AppLaunchTarget(null, linux.DesktopId);
        }

        return null;
    }

    /// <summary>
    /// Builds a synthetic ProcessIdentity with pid 0 from the path so the policy engine's process
    /// matching can be reused for an app that isn't running. It then adds the stricter platform
    /// path rules on top. Callers here always pass a null desktopId.
    /// </summary>
    private static bool Matches(AppEntry app, string path, string? desktopId, PolicyEngine.PlatformKind platform)
    {
        // Splits on both separators, so "C:\Apps\tool.exe" gives "tool.exe"; a path ending in a
        // separator yields an empty name.
        var exe = path.Split(['\\', '/']).LastOrDefault();
        var identity = new ProcessIdentity(0, path, exe, null, null, desktopId, null);
        if (!PolicyEngine.TryMatchForPlatform(app, identity, platform, out _)) return false;

        if (platform == PolicyEngine.PlatformKind.Windows)
        {
            var w = app.Match.Windows;
            if (w is not null)
            {
                // Windows checks ignore case, so "c:\apps\TOOL.EXE" passes prefix "C:\Apps" and
                // name "tool.exe".
                if (!string.IsNullOrWhiteSpace(w.ExecutablePathPrefix)
                    && !path.StartsWith(w.ExecutablePathPrefix, StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.IsNullOrWhiteSpace(w.ExecutableName)
                    && !string.Equals(exe, w.ExecutableName, StringComparison.OrdinalIgnoreCase)) return false;
            }
        }

        if (platform == PolicyEngine.PlatformKind.Linux)
        {
            var l = app.Match.Linux;
            if (l is not null)
            {
                // Linux checks are ordinal and case-sensitive; both the exact and the contains
                // rule must hold when both are set.
                if (!string.IsNullOrWhiteSpace(l.ExecutablePathExact)
                    && !string.Equals(path, l.ExecutablePathExact, StringComparison.Ordinal)) return false;
                if (!string.IsNullOrWhiteSpace(l.ExecutablePathContains)
                    && !path.Contains(l.ExecutablePathContains, StringComparison.Ordinal)) return false;
            }
        }

        return true;
    }
}
