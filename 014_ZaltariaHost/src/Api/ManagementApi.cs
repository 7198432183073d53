/*
 * Registers the admin HTTP API: one localhost-only route outside any filter, and a /api/v1 group
 * whose routes all pass through AdminAuthFilter first. Handlers read the current policy document
 * from IPolicyStore, change it in place and call Save. Agent handlers also set or remove the raw
 * token in the token vault after saving. Validation and lookup errors go through ManagementError,
 * which maps each error code to an HTTP status.
 */
using System.Net;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Auth;
using Zaltaria.Core.Config;
using Zaltaria.Core.History;
using Zaltaria.Core.Policy;
using Zaltaria.Host.Orc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Zaltaria.Host.Ui;

namespace Zaltaria.Host.Api;

/// <summary>
/// Admin API: status, agents, apps, history, policy, and log management.
/// </summary>
public static class ManagementApi
{
    /// <summary>
    /// The reset route is mapped on the outer builder rather than the group, so the admin filter
    /// does not apply and a locked-out operator can still reach it from this machine.
    /// </summary>
    public static IEndpointRouteBuilder MapManagementApi(this IEndpointRouteBuilder app)
    {
        // Unprotected: only honored when the request is from localhost.
        app.MapPost("/api/v1/local/reset-auth-limiter", ResetAuthLimiter);

        var api = app.MapGroup("/api/v1");
        // The filter added to the group applies to every route mapped on api below.
        api.AddEndpointFilter(AdminAuthFilter.Instance);

        api.MapGet("/status", GetStatus);
        api.MapGet("/sessions", ListSessions);
        api.MapGet("/agents", ListAgents);
        api.MapPost("/agents", CreateAgent);
        api.MapDelete("/agents/{id}", RevokeAgent);
        api.MapPost("/agents/{id}/rotate", RotateAgent);
        api.MapGet("/apps", ListApps);
        api.MapGet("/apps/installed", ListInstalledApps);
        api.MapGet("/apps/running", ListRunningApps);
        api.MapPost("/apps", UpsertApp);
        api.MapDelete("/apps/{id}", RemoveApp);
        api.MapGet("/history", ListHistory);
        api.MapGet("/policy", GetPolicy);
        api.MapPost("/policy/reload", ReloadPolicy);

        return app;
    }

    /// <summary>
    /// Clears the admin and MCP auth lockouts only when the caller proves it is
    /// this machine (TCP loopback).
    /// </summary>
    private static IResult ResetAuthLimiter(HttpContext http, AuthFailureLimiter limiter)
    {
        if (!IsLoopback(http))
        {
            return Results.Json(new { error = new ErrorDto("forbidden", "Only available from localhost.") }, statusCode: 403);
        }

        limiter.Reset(AuthFailureLimiter.Plane.Admin);
        limiter.Reset(AuthFailureLimiter.Plane.Agent);
        return Results.Ok(new { cleared = true });
    }

    internal static bool IsLoopback(HttpContext http)
    {
        var ip = http.Connection.RemoteIpAddress;
        // A connection with no remote address is treated as not local.
        if (ip is null)
        {
            return false;
        }

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        return IPAddress.IsLoopback(ip);
    }

    internal static string ReadAdminToken(string path)
    {
        // Trim runs before and after the byte-order mark is removed because Trim does not treat
        // U+FEFF as whitespace. For example, a mark, a space, tok and a newline becomes a mark
        // plus " tok", then " tok", then tok.
        var raw = File.ReadAllText(path);
        return raw.Trim().TrimStart('\uFEFF').Trim();
    }

    private static IResult GetStatus(
        IPolicyStore policyStore,
        ZaltariaPaths paths,
        HostRuntimeState runtime,
        Zaltaria.Core.Bootstrap.IHostBootstrap bootstrap)
    {
        var policy = policyStore.Current;
        // Uptime is whole seconds since start, truncated by the cast, and the agent and app counts
        // include only enabled entries.
        return Results.Ok(new StatusResponse(
            "ZALTARIA",
            runtime.Version,
            runtime.ListenUrl,
            paths.Root,
            (long)(DateTimeOffset.UtcNow - runtime.StartedAtUtc).TotalSeconds,
            policy.Agents.Count(a => a.Enabled),
            policy.Apps.Count(a => a.Enabled),
            false,
            new PermissionHealth(null, null, "Desktop permission health reported after desktop backends land (I-06+).")));
    }

    private static IResult ListSessions(Host.Sessions.AgentSessionRegistry sessions)
    {
        return Results.Ok(sessions.ListLive());
    }

    private static IResult ListAgents(IPolicyStore policyStore)
    {
        // Only summary fields are projected, so the token hash and salt stay out of the response.
        var agents = policyStore.Current.Agents
            .Select(a => new AgentSummary(a.Id, a.Name, a.Enabled, a.CreatedAtUtc, a.AllowedAppIds, a.RateLimitPerMinute));
        return Results.Ok(agents);
    }

    private static IResult CreateAgent(CreateAgentRequest request, IPolicyStore policyStore, IAgentTokenVault tokenVault, OperatorConsole console)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return ManagementError("validation_error", "Name is required.");
        }

        // The plaintext token goes to the vault and the response, while the policy entry keeps
        // only the salt and hash.
        var token = TokenHasher.GenerateAgentToken();
        var (salt, hash) = TokenHasher.HashToken(token);
        var doc = policyStore.Current;
        // Null or empty AllowedAppIds become the single wildcard entry "*", and a missing rate
        // limit defaults to 120 per minute.
        var agent = new AgentEntry
        {
            Id = TokenHasher.GenerateId("agt_"),
            Name = request.Name.Trim(),
            TokenHash = hash,
            TokenSalt = salt,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Enabled = true,
            AllowedAppIds = request.AllowedAppIds is { Count: > 0 }
                ? [.. request.AllowedAppIds]
                : ["*"],
            RateLimitPerMinute = request.RateLimitPerMinute ?? 120
        };
        doc.Agents.Add(agent);
        // The new entry is saved first, and its raw token is then stored in the vault under the
        // generated id.
        policyStore.Save(doc);
        tokenVault.Set(agent.Id, token);

        return Results.Ok(new CreateAgentResponse(
            agent.Id,
            agent.Name,
            token,
            console.HttpMcpSnippet(token)));
    }

    private static IResult RevokeAgent(string id, IPolicyStore policyStore, IAgentTokenVault tokenVault)
    {
        var doc = policyStore.Current;
        var agent = doc.Agents.FirstOrDefault(a => a.Id == id);
        if (agent is null)
        {
            return ManagementError("not_found", "Agent not found.");
        }

        // Revocation disables the entry rather than deleting it, so the id stays in policy and
        // RotateAgent can re-enable it.
        agent.Enabled = false;
        policyStore.Save(doc);
        tokenVault.Remove(id);
        return Results.Ok(new { id, enabled = false });
    }

    private static IResult RotateAgent(string id, IPolicyStore policyStore, IAgentTokenVault tokenVault)
    {
        var doc = policyStore.Current;
        var agent = doc.Agents.FirstOrDefault(a => a.Id == id);
        if (agent is null)
        {
            return ManagementError("not_found", "Agent not found.");
        }

        // Rotation replaces the stored salt and hash, re-enables the agent, and returns the new
        // token, which is also written to the vault.
        var token = TokenHasher.GenerateAgentToken();
        var (salt, hash) = TokenHasher.HashToken(token);
        agent.TokenSalt = salt;
        agent.TokenHash = hash;
        agent.Enabled = true;
        policyStore.Save(doc);
        tokenVault.Set(id, token);
        return Results.Ok(new { id, bearerToken = token });
    }

    private static IResult ListApps(IPolicyStore policyStore)
    {
        return Results.Ok(policyStore.Current.Apps);
    }

    /// <summary>
    /// Locally installed apps from the installed-app catalog.
    /// </summary>
    private static async System.Threading.Tasks.Task<IResult> ListInstalledApps(
        Zaltaria.Abstractions.Desktop.IInstalledAppCatalog catalog,
        System.Threading.CancellationToken ct)
    {
        var apps = await catalog.ListAsync(ct).ConfigureAwait(false);
        return Results.Ok(apps);
    }

    /// <summary>
    /// Running windows grouped by process so the UI can pick a concrete executable.
    /// </summary>
    private static async System.Threading.Tasks.Task<IResult> ListRunningApps(
        Zaltaria.Abstractions.Desktop.IDesktopController desktop,
        System.Threading.CancellationToken ct)
    {
        var windows = await desktop.ListWindowsAsync(ct).ConfigureAwait(false);
        // The group key is the executable name, else the path, else the pid text, paired with the
        // pid. Two instances of one program stay separate rows. Two windows of notepad.exe in one
        // process give one row with windowCount 2.
        var grouped = windows
            .Select(w => w.Process)
            .GroupBy(p => (exe: p.ExecutableName ?? p.ExecutablePath ?? p.Pid.ToString(), pid: p.Pid))
            .Select(g =>
            {
                var first = g.First();
                // The display name drops the extension, so notepad.exe becomes notepad; with no
                // name it falls back to the path or "process".
                var display = !string.IsNullOrWhiteSpace(first.ExecutableName)
                    ? Path.GetFileNameWithoutExtension(first.ExecutableName)
                    : first.ExecutablePath ?? "process";
                return new
                {
                    first.Pid,
                    displayName = display,
                    first.ExecutableName,
                    first.ExecutablePath,
                    windowCount = g.Count()
                };
            })
            .OrderBy(x => x.displayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Results.Ok(grouped);
    }

    private static IResult UpsertApp(AppEntry app, IPolicyStore policyStore)
    {
        if (string.IsNullOrWhiteSpace(app.DisplayName))
        {
            return ManagementError("validation_error", "displayName is required.");
        }

        app.DisplayName = app.DisplayName.Trim();

        // A blank id marks a new app and gets a generated one.
        if (string.IsNullOrWhiteSpace(app.Id))
        {
            app.Id = TokenHasher.GenerateId("app_");
        }

        var doc = policyStore.Current;
        // A matching id replaces that entry at its existing position.
        var index = doc.Apps.FindIndex(a => a.Id == app.Id);
        if (index >= 0)
        {
            doc.Apps[index] = app;
        }
        else
        {
            // Merge by executable so repeated saves for the same program
            // replace the existing entry instead of accumulating identical ones.
            var exe = app.Match.Windows?.ExecutableName;
            // This also runs when a supplied id matched nothing. Posting Notepad.exe while an
            // entry with notepad.exe exists takes that entry's id and replaces it, because the
            // compare ignores case.
            if (!string.IsNullOrWhiteSpace(exe))
            {
                var sameExe = doc.Apps.FindIndex(a =>
                    string.Equals(a.Match.Windows?.ExecutableName, exe, StringComparison.OrdinalIgnoreCase));
                if (sameExe >= 0)
                {
                    app.Id = doc.Apps[sameExe].Id;
                    doc.Apps[sameExe] = app;
                    // This branch saves and returns on its own, so the save below is not repeated.
                    policyStore.Save(doc);
                    return Results.Ok(app);
                }
            }

            doc.Apps.Add(app);
        }

        policyStore.Save(doc);
        return Results.Ok(app);
    }

    private static IResult RemoveApp(string id, IPolicyStore policyStore)
    {
        var doc = policyStore.Current;
        // Every entry with the id is removed; zero matches returns 404 and nothing is saved.
        var removed = doc.Apps.RemoveAll(a => a.Id == id);
        if (removed == 0)
        {
            return ManagementError("not_found", "App not found.");
        }

        policyStore.Save(doc);
        return Results.Ok(new { id, removed = true });
    }

    private static async System.Threading.Tasks.Task<IResult> ListHistory(int? take, IHistoryStore history)
    {
        // A missing take value defaults to 50 rows, and a default cancellation token is passed.
        var rows = await history.ListRecentAsync(take ?? 50, default);
        return Results.Ok(rows);
    }

    private static IResult GetPolicy(IPolicyStore policyStore)
    {
        return Results.Ok(policyStore.Current);
    }

    private static IResult ReloadPolicy(IPolicyStore policyStore)
    {
        var doc = policyStore.Reload();
        return Results.Ok(doc);
    }

    private static IResult ManagementError(string code, string message)
    {
        // Codes without their own case, such as validation_error, map to 400.
        var status = code switch
        {
            "not_found" => 404,
            "unauthorized" => 401,
            "rate_limited" => 429,
            _ => 400
        };
        return Results.Json(new { error = new ErrorDto(code, message) }, statusCode: status);
    }
}
