using System;
using System.Collections.Generic;

namespace Zaltaria.Abstractions.Policy;

/// <summary>
/// Root of the persisted policy. New documents start at schema 1 while CurrentSchemaVersion is 5,
/// so a fresh instance does not claim the current schema until something sets it.
/// </summary>
public sealed class PolicyDocument
{
    public const int CurrentSchemaVersion = 5;
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Stamped at construction time, so a document built in code carries the moment it was created
    /// rather than a fixed value.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public PolicySettings Settings { get; set; } = new();
    public List<AgentEntry> Agents { get; set; } = [];
    public List<AppEntry> Apps { get; set; } = [];
    public DesktopRemoteSettings DesktopRemote { get; set; } = new();

    /// <summary>
    /// File sharing has its own switch and area list, separate from the app allow-list and from
    /// remote desktop.
    /// </summary>
    public FileShareSettings FileShare { get; set; } = new();
    public List<FileAreaEntry> FileAreas { get; set; } = [];
}

/// <summary>Remote desktop (screen + pointer + keys) — a capability alongside apps (file share is separate).</summary>
public sealed class DesktopRemoteSettings
{
    /// <summary>When false: no token-auth <c>desktop.*</c> control and no machine screen on the tunnel —
    /// even if <see cref="AllowAgents"/> is still true.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Desktop capabilities for approved agents.</summary>
    public bool AllowAgents { get; set; }

    /// <summary>Include privileged agents that may drive any visible window without an app allow‑list.</summary>
    public bool AgentFullControl { get; set; }

    /// <summary>Approval gate — no remote desktop for agents while true.</summary>
    public bool Paused { get; set; } = true;
}

public sealed class FileShareSettings
{
    public bool Enabled { get; set; } = true;
    public bool AllowAgents { get; set; }
}

public sealed class FileAreaEntry
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Root { get; set; } = "";
    public bool AllowRead { get; set; } = true;
    public bool AllowWrite { get; set; } = true;
    public bool AllowDelete { get; set; }
    /// <summary>
    /// Default per-file cap is 50 MiB, i.e. 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    public long MaxFileBytes { get; set; } = 50L * 1024 * 1024;
    public List<string> AllowedExtensions { get; set; } = [];
}

public sealed class PolicySettings
{
    /// <summary>Global default for <c>screenshot.capture</c> JPEG max edge; 0 = native pixels.</summary>
    public int DefaultScreenshotMaxEdgePx { get; set; }

    /// <summary>
    /// Both approval requirements default to on, so an empty policy admits no agent and no app
    /// until entries are added.
    /// </summary>
    public bool RequireApprovedAgent { get; set; } = true;
    public bool RequireApprovedApp { get; set; } = true;

    /// <summary>Desktop *input* must be explicitly turned on — a fresh install can just see, not drive, the PC.</summary>
    public bool AllowClickOutsideWindow { get; set; }
    public int MaxConcurrentSessions { get; set; } = 4;
    public int SessionIdleTimeoutMinutes { get; set; } = 60;
    /// <summary>
    /// Milliseconds; the default of 5000 is five seconds.
    /// </summary>
    public int InputLockTimeoutMs { get; set; } = 5000;
    /// <summary>
    /// Failures are counted over this window: by default up to 30 attempts in 60 seconds.
    /// </summary>
    public int AuthFailureWindowSeconds { get; set; } = 60;
    public int AuthFailureMaxAttempts { get; set; } = 30;
    public bool RedactTypedTextInHistory { get; set; } = true;
    public int HistoryRetentionDays { get; set; } = 30;
}

public sealed class AgentEntry
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Hash and salt are stored in place of the token itself; both are nullable and no check here
    /// enforces that they are set.
    /// </summary>
    public string? TokenHash { get; set; }
    public string? TokenSalt { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Nullable list: null and an empty list are distinct states, and this type gives neither a
    /// meaning.
    /// </summary>
    public List<string>? AllowedAppIds { get; set; }
    public int RateLimitPerMinute { get; set; }
}

public sealed class AppEntry
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public AppMatch Match { get; set; } = new();
    public AppPermissions Permissions { get; set; } = new();
}

/// <summary>
/// One optional matcher per platform; a null entry leaves the app with no match rule on that OS.
/// </summary>
public sealed class AppMatch
{
    public WindowsAppMatch? Windows { get; set; }
    public MacOsAppMatch? Macos { get; set; }
    public LinuxAppMatch? Linux { get; set; }
}

public sealed class WindowsAppMatch
{
    public string? ExecutableName { get; set; }
    public string? ExecutablePathPrefix { get; set; }
    public string? Publisher { get; set; }
}

public sealed class MacOsAppMatch
{
    public string? BundleId { get; set; }
}

public sealed class LinuxAppMatch
{
    public string? ExecutablePathContains { get; set; }
    public string? ExecutablePathExact { get; set; }
    public string? DesktopId { get; set; }
}

public sealed class AppPermissions
{
    /// <summary>
    /// Launching is off by default, while the viewing and input permissions default to on.
    /// </summary>
    public bool Launch { get; set; }
    public bool Screenshot { get; set; } = true;
    public bool Mouse { get; set; } = true;
    public bool Keyboard { get; set; } = true;
    public bool WindowMoveResize { get; set; } = true;
}
