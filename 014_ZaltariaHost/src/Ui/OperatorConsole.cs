/*
 * OperatorConsole is the host's operator-facing facade over the policy store, token vault, session
 * registry, desktop controller and installed-app catalog. Each mutating method reads the policy
 * document from _policy.Current, edits it, and passes it to Save. Agent credentials are kept in
 * two places: the policy holds only a salted hash, and the vault holds the plaintext token keyed
 * by agent id so it can be shown again. Snippet and credential methods build the MCP endpoint from
 * the runtime listen URL and serialize client configuration JSON for pasting into an MCP client.
 */
using Zaltaria.Abstractions.Policy;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Core.Auth;
using System.Text.Json;
using Zaltaria.Core.Config;
using Zaltaria.Core.History;
using Zaltaria.Core.Policy;
using Zaltaria.Host.Sessions;

namespace Zaltaria.Host.Ui;

public sealed class OperatorConsole
{
    private readonly IPolicyStore _policy;
    private readonly IHistoryStore _history;
    private readonly ZaltariaPaths _paths;
    private readonly HostRuntimeState _runtime;
    private readonly IInstalledAppCatalog _installedApps;
    private readonly IAgentTokenVault _tokens;
    private readonly AgentSessionRegistry _sessions;
    private readonly IDesktopController _desktop;

    public OperatorConsole(
        IPolicyStore policy,
        IHistoryStore history,
        ZaltariaPaths paths,
        HostRuntimeState runtime,
        IInstalledAppCatalog installedApps,
        IAgentTokenVault tokens,
        AgentSessionRegistry sessions,
        IDesktopController desktop)
    {
        _policy = policy;
        _history = history;
        _paths = paths;
        _runtime = runtime;
        _installedApps = installedApps;
        _tokens = tokens;
        _sessions = sessions;
        _desktop = desktop;
    }

    /// <summary>
    /// Only delegates to the registry's ListLive.
    /// </summary>
    public IReadOnlyList<AgentSessionInfo> ListSessions() => _sessions.ListLive();

    /// <summary>
    /// Processes are derived from open windows, so a process with no window is not listed.
    /// </summary>
    public async Task<IReadOnlyList<RunningProcessInfo>> ListRunningProcessesAsync(CancellationToken ct = default)
    {
        var windows = await _desktop.ListWindowsAsync(ct).ConfigureAwait(false);

        // Grouping by pid collapses windows per process: a process owning three windows becomes
        // one entry whose last constructor argument is 3.
        return windows
            .Select(w => w.Process)
            .GroupBy(p => p.Pid)
            .Select(g =>
            {
                // Every window in the group shares the pid, so the first one's process identity
                // stands for the group.
                var id = g.First();
                // Fallback chain: a name such as "code.exe" is used as is; a null name with path
                // "C:\Apps\foo.exe" gives "foo.exe"; with neither, pid 42 gives "pid-42". Only
                // null falls through ??, so an empty name is kept.
                var exe = id.ExecutableName
                    ?? (string.IsNullOrEmpty(id.ExecutablePath) ? null : Path.GetFileName(id.ExecutablePath))
                    ?? $"pid-{id.Pid}";
                // The display name drops the extension: "notepad.exe" becomes "notepad", while
                // "pid-42" stays "pid-42".
                var name = !string.IsNullOrWhiteSpace(id.ExecutableName)
                    ? Path.GetFileNameWithoutExtension(id.ExecutableName) ?? id.ExecutableName
                    : Path.GetFileNameWithoutExtension(exe) ?? exe;
                return new RunningProcessInfo(
                    id.Pid,
                    name,
                    exe,
                    id.ExecutablePath,
                    g.Count());
            })
            .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds a read-only status view. Agents and apps are sorted case-insensitively into new
    /// lists, and uptime is truncated by the cast, so 90.7 seconds reports 90.
    /// </summary>
    public HostSnapshot Snapshot()
    {
        var doc = _policy.Current;
        return new HostSnapshot(
            Product: "ZALTARIA",
            Version: _runtime.Version,
            ListenUrl: _runtime.ListenUrl,
            ConfigRoot: _paths.Root,
            McpUrl: HostApplication.LocalUrl(_runtime.ListenUrl).TrimEnd('/') + "/mcp",
            UptimeSeconds: (long)(DateTimeOffset.UtcNow - _runtime.StartedAtUtc).TotalSeconds,
            Agents: doc.Agents.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            Apps: doc.Apps.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
            EnabledAgentCount: doc.Agents.Count(a => a.Enabled),
            EnabledAppCount: doc.Apps.Count(a => a.Enabled));
    }

    public string AgentSkillUrl() => AgentSkill.UrlFor(HostApplication.LocalUrl(_runtime.ListenUrl));

    public Task<IReadOnlyList<ToolCallRecord>> RecentHistoryAsync(int take = 50, CancellationToken ct = default) =>
        _history.ListRecentAsync(take, ct);

    public Task<IReadOnlyList<InstalledAppInfo>> ListInstalledAppsAsync(CancellationToken ct = default) =>
        _installedApps.ListAsync(ct);

    /// <summary>
    /// New agents start enabled, allowed every app through the "*" entry, and limited to 120 calls
    /// per minute.
    /// </summary>
    public CreatedAgent CreateAgent(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));

        // The token is salted and hashed for the policy, and the plaintext is returned once in the
        // result and also kept in the vault.
        var token = TokenHasher.GenerateAgentToken();
        var (salt, hash) = TokenHasher.HashToken(token);
        var doc = _policy.Current;
        var agent = new AgentEntry
        {
            Id = TokenHasher.GenerateId("agt_"),
            Name = name.Trim(),
            TokenHash = hash,
            TokenSalt = salt,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Enabled = true,
            AllowedAppIds = ["*"],
            RateLimitPerMinute = 120
        };
        doc.Agents.Add(agent);
        // The policy is saved before the vault write, so if Save throws, no orphan token is stored
        // for an agent that was never persisted.
        _policy.Save(doc);
        _tokens.Set(agent.Id, token);
        return BuildAgentCredentials(agent.Id, agent.Name, token);
    }

    /// <summary>Reveal the MCP connection details for an existing agent (re-copy).</summary>
    public CreatedAgent GetAgentCredentials(string id)
    {
        var doc = _policy.Current;
        var agent = doc.Agents.FirstOrDefault(a => a.Id == id)
            ?? throw new KeyNotFoundException("Agent not found.");
        // An empty result also occurs after RevokeAgent, because revocation deletes the vault
        // entry; rotating stores a fresh token and makes re-copy work again.
        var token = _tokens.TryGet(id);
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException(
                "No stored token for this agent (created before re-copy support). Create a new agent, or rotate once to store a copyable token.");
        return BuildAgentCredentials(agent.Id, agent.Name, token);
    }

    public bool HasStoredToken(string id) => _tokens.Has(id);

    /// <summary>
    /// Replaces salt and hash, so the stored hash no longer derives from the previous token. It
    /// also re-enables the agent, which makes rotation the way to restore a revoked agent.
    /// </summary>
    public CreatedAgent RotateAgentToken(string id)
    {
        var doc = _policy.Current;
        var agent = doc.Agents.FirstOrDefault(a => a.Id == id)
            ?? throw new KeyNotFoundException("Agent not found.");
        var token = TokenHasher.GenerateAgentToken();
        var (salt, hash) = TokenHasher.HashToken(token);
        agent.TokenSalt = salt;
        agent.TokenHash = hash;
        agent.Enabled = true;
        _policy.Save(doc);
        _tokens.Set(agent.Id, token);
        return BuildAgentCredentials(agent.Id, agent.Name, token);
    }

    public void SetAppLaunch(string id, bool on)
    {
        var doc = _policy.Current;
        var app = doc.Apps.FirstOrDefault(a => a.Id == id)
            ?? throw new KeyNotFoundException("App not found.");
        app.Permissions.Launch = on;
        // Raises the schema version to at least 5 before saving: a document at 3 becomes 5, and
        // one at 6 stays 6.
        BumpSchema(doc);
        _policy.Save(doc);
    }

    private static void BumpSchema(PolicyDocument doc)
    {
        if (doc.SchemaVersion < 5) doc.SchemaVersion = 5;
    }

    /// <summary>
    /// Revocation keeps the agent entry but disables it, then removes its vault token so its
    /// credentials can no longer be re-copied.
    /// </summary>
    public void RevokeAgent(string id)
    {
        var doc = _policy.Current;
        var agent = doc.Agents.FirstOrDefault(a => a.Id == id)
            ?? throw new KeyNotFoundException("Agent not found.");
        agent.Enabled = false;
        _policy.Save(doc);
        _tokens.Remove(id);
    }

    /// <summary>
    /// Builds the same JSON shape as HttpMcpSnippet, but with the real token in the Bearer header,
    /// for the result of create, re-copy and rotate.
    /// </summary>
    private CreatedAgent BuildAgentCredentials(string id, string name, string token)
    {
        var mcpUrl = HostApplication.LocalUrl(_runtime.ListenUrl).TrimEnd('/') + "/mcp";
        var snippet = new
        {
            mcpServers = new Dictionary<string, object>
            {
                ["zaltaria"] = new
                {
                    url = mcpUrl,
                    headers = new { Authorization = "Bearer " + token }
                }
            }
        };
        return new CreatedAgent(id, name, token, JsonSerializer.Serialize(snippet, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// Three outcomes. A matching Id replaces that entry wholesale, with no field merge. Otherwise
    /// a matching Windows executable name replaces that entry. Otherwise the app is appended. A
    /// blank Id first receives a fresh "app_" id.
    /// </summary>
    public AppEntry UpsertApp(AppEntry app)
    {
        if (string.IsNullOrWhiteSpace(app.DisplayName)) throw new ArgumentException("Display name is required.");
        var doc = _policy.Current;
        if (string.IsNullOrWhiteSpace(app.Id)) app.Id = TokenHasher.GenerateId("app_");
        app.DisplayName = app.DisplayName.Trim();
        var existing = doc.Apps.FindIndex(a => a.Id == app.Id);
        if (existing >= 0)
        {
            doc.Apps[existing] = app;
            _policy.Save(doc);
            return app;
        }

        // Only Windows executable names are deduplicated, and Linux-only entries always append.
        // For example, a new "code.exe" entry replaces an existing "Code.exe" entry app_1 and
        // takes the id app_1.
        var exe = app.Match.Windows?.ExecutableName;
        if (!string.IsNullOrWhiteSpace(exe))
        {
            var dup = doc.Apps.FindIndex(a =>
                string.Equals(a.Match.Windows?.ExecutableName, exe, StringComparison.OrdinalIgnoreCase));
            if (dup >= 0)
            {
                app.Id = doc.Apps[dup].Id;
                doc.Apps[dup] = app;
                _policy.Save(doc);
                return app;
            }
        }

        doc.Apps.Add(app);
        _policy.Save(doc);
        return app;
    }

    public AppEntry ApproveInstalled(InstalledAppInfo installed)
    {
        if (string.IsNullOrWhiteSpace(installed.ExecutableName) && string.IsNullOrWhiteSpace(installed.ExecutablePath))
            throw new ArgumentException("Installed app has no executable identity.");
        // ExecutableName takes precedence. ExecutablePath is used only when the name is null or
        // blank, and the guard above ensures one of the two is present.
        var exe = (string.IsNullOrWhiteSpace(installed.ExecutableName) ? null : installed.ExecutableName)
            ?? Path.GetFileName(installed.ExecutablePath!)
            ?? throw new ArgumentException("Executable name is required.");
        // Because this goes through UpsertApp, approving an executable that is already listed
        // replaces that entry and keeps its id. A missing display name falls back to the
        // executable name without extension, so "foo.exe" becomes "foo".
        return UpsertApp(new AppEntry
        {
            DisplayName = string.IsNullOrWhiteSpace(installed.DisplayName)
                ? Path.GetFileNameWithoutExtension(exe)
                : installed.DisplayName!.Trim(),
            Enabled = true,
            Match = new AppMatch
            {
                Windows = new WindowsAppMatch
                {
                    ExecutableName = exe,
                    ExecutablePathPrefix = PrefixFromPath(installed.ExecutablePath)
                }
            },
            Permissions = FullPermissions()
        });
    }

    /// <summary>
    /// Blank inputs are normalized to null, and at least one matcher is required.
    /// </summary>
    public AppEntry CreateCustomApp(string displayName, string? windowsExe, string? linuxPathContains)
    {
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name is required.");
        windowsExe = string.IsNullOrWhiteSpace(windowsExe) ? null : windowsExe.Trim();
        linuxPathContains = string.IsNullOrWhiteSpace(linuxPathContains) ? null : linuxPathContains.Trim();
        if (windowsExe is null && linuxPathContains is null)
            throw new ArgumentException("Provide a Windows executable name or a Linux path fragment.");
        // The extension is appended unless already present in any case: "notepad" becomes
        // "notepad.exe", and "Notepad.EXE" is unchanged.
        if (windowsExe is not null && !windowsExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            windowsExe += ".exe";
        return UpsertApp(new AppEntry
        {
            DisplayName = displayName.Trim(),
            Enabled = true,
            Match = new AppMatch
            {
                Windows = windowsExe is null ? null : new WindowsAppMatch { ExecutableName = windowsExe },
                Linux = linuxPathContains is null ? null : new LinuxAppMatch { ExecutablePathContains = linuxPathContains }
            },
            Permissions = FullPermissions()
        });
    }

    public void RemoveApp(string id)
    {
        var doc = _policy.Current;
        // RemoveAll deletes every entry with that id, and the throw happens before Save, so a
        // missing id leaves the policy unsaved.
        if (doc.Apps.RemoveAll(a => a.Id == id) == 0) throw new KeyNotFoundException("App not found.");
        _policy.Save(doc);
    }

    /// <summary>
    /// Same JSON as the agent credentials, but with a placeholder token, for showing setup
    /// instructions without revealing a secret.
    /// </summary>
    public string HttpMcpSnippet(string tokenPlaceholder = "zaltaria_YOUR_TOKEN")
    {
        var mcpUrl = HostApplication.LocalUrl(_runtime.ListenUrl).TrimEnd('/') + "/mcp";
        var snippet = new
        {
            mcpServers = new Dictionary<string, object>
            {
                ["zaltaria"] = new
                {
                    url = mcpUrl,
                    headers = new { Authorization = "Bearer " + tokenPlaceholder }
                }
            }
        };
        return JsonSerializer.Serialize(snippet, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// This variant runs a stdio bridge through dotnet. It passes the MCP URL as an argument and
    /// the token through the ZALTARIA_TOKEN environment variable instead of a header.
    /// </summary>
    public string StdioMcpSnippet(string tokenPlaceholder = "zaltaria_YOUR_TOKEN")
    {
        // The bridge project path is relative, so the generated command assumes the client starts
        // dotnet from a directory containing src/Zaltaria.McpBridge.
        var mcpUrl = HostApplication.LocalUrl(_runtime.ListenUrl).TrimEnd('/') + "/mcp";
        var snippet = new
        {
            mcpServers = new Dictionary<string, object>
            {
                ["zaltaria"] = new
                {
                    command = "dotnet",
                    args = new[] { "run", "--project", "src/Zaltaria.McpBridge", "--", "--url", mcpUrl },
                    env = new Dictionary<string, string> { ["ZALTARIA_TOKEN"] = tokenPlaceholder }
                }
            }
        };
        return JsonSerializer.Serialize(snippet, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Grants the four capture and input permissions; Launch is not set here and stays at
    /// AppPermissions' default until SetAppLaunch changes it.
    /// </summary>
    private static AppPermissions FullPermissions() => new()
    {
        Screenshot = true,
        Mouse = true,
        Keyboard = true,
        WindowMoveResize = true
    };

    /// <summary>
    /// Returns the executable's directory, so "C:\Tools\x.exe" gives "C:\Tools". Blank input, a
    /// path with no directory part, or any exception from Path yields null, which leaves the match
    /// without a path prefix.
    /// </summary>
    private static string? PrefixFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var dir = Path.GetDirectoryName(path);
            return string.IsNullOrWhiteSpace(dir) ? null : dir;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Value returned by Snapshot. The enabled counts are computed from the entries' Enabled flags at
/// snapshot time, and the lists are sorted copies.
/// </summary>
public sealed record HostSnapshot(
    string Product,
    string Version,
    string ListenUrl,
    string ConfigRoot,
    string McpUrl,
    long UptimeSeconds,
    IReadOnlyList<AgentEntry> Agents,
    IReadOnlyList<AppEntry> Apps,
    int EnabledAgentCount,
    int EnabledAppCount);
