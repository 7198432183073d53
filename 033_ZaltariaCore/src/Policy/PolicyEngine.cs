/*
 * Decides whether an agent may act on an app. AuthenticateAgent finds the agent whose salted token
 * hash verifies against the bearer token. AuthorizeApp and AuthorizeLaunch then check the target
 * app, the agent's allowed app list and the app's flag for the requested category. Each call reads
 * a fresh copy of the policy from the store, so edits apply to the next call. A process is mapped
 * to an app by scoring it against each enabled app's rule for the host platform, and the highest
 * score wins.
 */
using Zaltaria.Abstractions.Auth;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Auth;

namespace Zaltaria.Core.Policy;

public sealed class PolicyEngine : IPolicyEngine
{
    public enum PlatformKind
    {
        Windows,
        MacOS,
        Linux
    }

    private readonly IPolicyStore _store;

    public PolicyEngine(IPolicyStore store)
    {
        _store = store;
    }

    public PolicyDecision AuthenticateAgent(string? bearerToken)
    {
        var doc = _store.Current;
        if (!doc.Settings.RequireApprovedAgent)
            return PolicyDecision.Deny("unauthorized", "Agent approval is required.");

        if (string.IsNullOrWhiteSpace(bearerToken))
            return PolicyDecision.Deny("unauthorized", "Missing bearer token.");

        // Agents are scanned in document order and the first hash that verifies is used. If two
        // entries share a token, the earlier one decides, even when it is disabled.
        AgentEntry? matched = null;
        foreach (var a in doc.Agents)
        {
            if (TokenHasher.Verify(bearerToken, a.TokenSalt, a.TokenHash))
            {
                matched = a;
                break;
            }
        }

        if (matched is null)
            return PolicyDecision.Deny("unauthorized", "Unknown or invalid agent token.");
        if (!matched.Enabled)
            return PolicyDecision.Deny("agent_disabled", "Agent is disabled.");

        // Contexts built here have IsRemotePeer false, so HasFullControl returns false for them
        // and the per-app flags always apply. The allowed ids are copied into a new array.
        return PolicyDecision.Ok(new AgentContext(
            matched.Id,
            matched.Name,
            matched.AllowedAppIds.ToArray(),
            matched.RateLimitPerMinute,
            IsRemotePeer: false), null);
    }

    public PolicyDecision AuthorizeApp(AgentContext agent, ProcessIdentity process, ToolPermissionCategory category)
    {
        var doc = _store.Current;
        // With app approval turned off, any process passes and the decision carries no app.
        if (!doc.Settings.RequireApprovedApp)
            return PolicyDecision.Ok(agent, null);

        var app = TryMatchApp(process);
        if (app is null || !app.Enabled)
            return PolicyDecision.Deny("app_not_approved", "No approved app matches this process.");

        if (!AgentMayUseApp(agent, app.Id))
            return PolicyDecision.Deny("app_not_approved", "Agent is not allowed to control this app.");

        if (!HasPermission(agent, app.Permissions, category))
            return PolicyDecision.Deny("permission_denied", $"App does not allow {category}.");

        return PolicyDecision.Ok(agent, app);
    }

    public PolicyDecision AuthorizeLaunch(AgentContext agent, string appId)
    {
        var doc = _store.Current;
        // The id lookup is ordinal and case-sensitive, and the first entry with that id is taken.
        // Unlike AuthorizeApp, this path does not consult RequireApprovedApp.
        var app = doc.Apps.FirstOrDefault(a => string.Equals(a.Id, appId, StringComparison.Ordinal));
        if (app is null || !app.Enabled)
            return PolicyDecision.Deny("app_not_approved", "No approved app has this id.");

        if (!AgentMayUseApp(agent, app.Id))
            return PolicyDecision.Deny("app_not_approved", "Agent is not allowed to control this app.");

        if (!HasPermission(agent, app.Permissions, ToolPermissionCategory.Launch))
            return PolicyDecision.Deny("permission_denied", "App does not allow Launch.");

        return PolicyDecision.Ok(agent, app);
    }

    /// <summary>
    /// Only enabled apps are scored. For example, if one app scores 321 from a path prefix and
    /// another scores 100 from an executable name, the first is returned. On equal scores the
    /// stable sort keeps the earlier app in the list.
    /// </summary>
    public AppEntry? TryMatchApp(ProcessIdentity process)
    {
        if (process is null)
            return null;
        var doc = _store.Current;
        var candidates = new List<(AppEntry App, int Score)>();
        foreach (var app in doc.Apps.Where(a => a.Enabled))
        {
            if (TryScoreMatch(app, process, out var score))
                candidates.Add((app, score));
        }

        return candidates.Count == 0
            ? null
            : candidates.OrderByDescending(c => c.Score).First().App;
    }

    /// <summary>
    /// An empty list denies every app, and a "*" entry allows any app. Otherwise the id must match
    /// exactly by ordinal comparison.
    /// </summary>
    private static bool AgentMayUseApp(AgentContext agent, string appId)
    {
        if (agent.AllowedAppIds.Count == 0)
            return false;
        if (agent.AllowedAppIds.Any(id => id == "*"))
            return true;
        return agent.AllowedAppIds.Contains(appId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Full control overrides the app's flag, so a remote peer with full control passes even when
    /// the category is switched off for the app.
    /// </summary>
    private bool HasPermission(AgentContext agent, AppPermissions permissions, ToolPermissionCategory category)
    {
        return HasFullControl(agent) || HasPermission(permissions, category);
    }

    /// <summary>When the desktop operator has enabled <c>agentFullControl</c>, remote agents bypass per-app permission flags.</summary>
    public bool HasFullControl(AgentContext agent)
    {
        // Only remote-peer contexts can get full control, and a missing DesktopRemote section
        // counts as off.
        if (!agent.IsRemotePeer)
            return false;
        var dr = _store.Current.DesktopRemote;
        return dr?.AgentFullControl ?? false;
    }

    /// <summary>
    /// Categories not listed here fall to false, so any new category is denied until it is mapped.
    /// </summary>
    private static bool HasPermission(AppPermissions permissions, ToolPermissionCategory category) => category switch
    {
        ToolPermissionCategory.Launch => permissions.Launch,
        ToolPermissionCategory.Screenshot => permissions.Screenshot,
        ToolPermissionCategory.Mouse => permissions.Mouse,
        ToolPermissionCategory.Keyboard => permissions.Keyboard,
        ToolPermissionCategory.WindowMoveResize => permissions.WindowMoveResize,
        _ => false
    };

    /// <summary>
    /// Score ranges: on Windows a path prefix gives 300 plus its length, an executable name gives
    /// 100, and a publisher adds 50. On macOS a bundle id gives 400. On Linux an exact path gives
    /// 400, a substring gives 200 plus its length, and a desktop id gives 150 or adds 50.
    /// </summary>
    private static bool TryScoreMatch(AppEntry app, ProcessIdentity process, out int specificity)
    {
        specificity = 0;
        // On a known OS only that platform's rule is tried, so an app with no rule for the host OS
        // never matches.
        if (OperatingSystem.IsWindows())
            return TryScoreWindows(app.Match.Windows, process, out specificity);
        if (OperatingSystem.IsMacOS())
            return TryScoreMacos(app.Match.Macos, process, out specificity);
        if (OperatingSystem.IsLinux())
            return TryScoreLinux(app.Match.Linux, process, out specificity);

        // Fallback on other platforms: try each in turn, first match wins.
        if (TryScoreWindows(app.Match.Windows, process, out specificity)) return true;
        if (TryScoreMacos(app.Match.Macos, process, out specificity)) return true;
        return TryScoreLinux(app.Match.Linux, process, out specificity);
    }

    /// <summary>Exposed for tests so platform branches can be exercised without the host OS.</summary>
    public static bool TryMatchForPlatform(AppEntry app, ProcessIdentity process, PlatformKind platform, out int specificity)
    {
        specificity = 0;
        // Same scoring as TryScoreMatch, but the platform is chosen by the caller rather than the
        // running OS.
        return platform switch
        {
            PlatformKind.Windows => TryScoreWindows(app.Match.Windows, process, out specificity),
            PlatformKind.MacOS => TryScoreMacos(app.Match.Macos, process, out specificity),
            PlatformKind.Linux => TryScoreLinux(app.Match.Linux, process, out specificity),
            _ => false
        };
    }

    private static bool TryScoreWindows(WindowsAppMatch? match, ProcessIdentity process, out int specificity)
    {
        specificity = 0;
        if (match is null) return false;

        var ok = false;
        // Prefix matching ignores case. For example, a prefix of 21 characters that matches scores
        // 321, and a longer prefix scores higher, so the most specific install path wins.
        if (!string.IsNullOrWhiteSpace(match.ExecutablePathPrefix) &&
            !string.IsNullOrWhiteSpace(process.ExecutablePath) &&
            process.ExecutablePath.StartsWith(match.ExecutablePathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            specificity = Math.Max(specificity, 300 + match.ExecutablePathPrefix.Length);
            ok = true;
        }

        if (!string.IsNullOrWhiteSpace(match.ExecutableName) &&
            !string.IsNullOrWhiteSpace(process.ExecutableName) &&
            string.Equals(process.ExecutableName, match.ExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            // Math.Max keeps a larger path-prefix score, so a path match of 321 plus a name match
            // stays 321.
            specificity = Math.Max(specificity, 100);
            ok = true;
        }

        if (!string.IsNullOrWhiteSpace(match.Publisher) &&
            !string.IsNullOrWhiteSpace(process.Publisher) &&
            string.Equals(process.Publisher, match.Publisher, StringComparison.OrdinalIgnoreCase))
        {
            // A publisher match adds 50 to an earlier match, so a name match becomes 150 and a 321
            // prefix match becomes 371. A publisher alone scores 50 but is rejected by the check
            // below.
            specificity = Math.Max(specificity, ok ? specificity + 50 : 50);
            ok = true;
        }

        // A publisher alone is not enough; an executable name or path prefix must be configured.
        if (ok && string.IsNullOrWhiteSpace(match.ExecutableName) && string.IsNullOrWhiteSpace(match.ExecutablePathPrefix))
            return false;

        return ok;
    }

    private static bool TryScoreMacos(MacOsAppMatch? match, ProcessIdentity process, out int specificity)
    {
        specificity = 0;
        // A rule with a blank bundle id never matches. Otherwise the comparison is ordinal and
        // case-sensitive, and a match scores a fixed 400.
        if (match is null || string.IsNullOrWhiteSpace(match.BundleId)) return false;
        if (string.Equals(process.BundleId, match.BundleId, StringComparison.Ordinal))
        {
            specificity = 400;
            return true;
        }
        return false;
    }

    private static bool TryScoreLinux(LinuxAppMatch? match, ProcessIdentity process, out int specificity)
    {
        specificity = 0;
        if (match is null) return false;

        var ok = false;
        // The exact path scores 400. A substring such as "/opt/foo" (8 characters) scores 208, and
        // a substring longer than 200 characters would outscore an exact path.
        if (!string.IsNullOrWhiteSpace(match.ExecutablePathExact) &&
            !string.IsNullOrWhiteSpace(process.ExecutablePath) &&
            string.Equals(process.ExecutablePath, match.ExecutablePathExact, StringComparison.Ordinal))
        {
            specificity = Math.Max(specificity, 400);
            ok = true;
        }

        if (!string.IsNullOrWhiteSpace(match.ExecutablePathContains) &&
            !string.IsNullOrWhiteSpace(process.ExecutablePath) &&
            process.ExecutablePath.Contains(match.ExecutablePathContains, StringComparison.Ordinal))
        {
            specificity = Math.Max(specificity, 200 + match.ExecutablePathContains.Length);
            ok = true;
        }

        if (!string.IsNullOrWhiteSpace(match.DesktopId) &&
            !string.IsNullOrWhiteSpace(process.DesktopId) &&
            string.Equals(process.DesktopId, match.DesktopId, StringComparison.Ordinal))
        {
            // A desktop id alone scores 150. Alongside another match it adds 50, so an exact path
            // plus a desktop id gives 450.
            specificity = Math.Max(specificity, ok ? specificity + 50 : 150);
            ok = true;
        }

        return ok;
    }
}
