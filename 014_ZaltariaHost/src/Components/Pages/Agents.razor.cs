/*
 * A Blazor page, reachable at five routes, where an operator manages agents and approved apps
 * through the injected OperatorConsole, watches live sessions and recent tool-call history, and
 * copies connection snippets. Initialization builds the snippets, reads the console snapshot into
 * the agent and app lists, and loads history. Unless the component was disposed during that await,
 * it then starts a timer that refreshes sessions and history every three seconds. Each action that
 * changes agents or apps calls the console and then re-reads the snapshot, so the lists show the
 * new state. Copy actions go through browser clipboard interop and report the result in a
 * short-lived toast.
 */
using System.Linq;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Host.Sessions;
using Zaltaria.Host.Ui;
using Zaltaria.Core.History;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zaltaria.Host.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/ui/agents")]
[Microsoft.AspNetCore.Components.Route("/ui/apps")]
[Microsoft.AspNetCore.Components.Route("/ui/sessions")]
[Microsoft.AspNetCore.Components.Route("/ui/history")]
[Microsoft.AspNetCore.Components.Route("/ui/connect")]
public partial class Agents : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private OperatorConsole Console { get; set; } = null!;

    /// <summary>
    /// These flags are fixed for each instance. They decide which match field is sent when an app
    /// is approved or saved by hand, and which match fields MatchLabel shows.
    /// </summary>
    private readonly bool _isWindows = OperatingSystem.IsWindows();
    private readonly bool _isLinux = OperatingSystem.IsLinux();

    private List<AgentEntry> _agents = new();
    private List<AppEntry> _apps = new();
    private bool _showCreateAgent;
    private bool _showCreateApp;
    private bool _showOther;
    private List<AgentSessionInfo> _sessions = new();
    private List<ToolCallRecord> _history = new();
    private List<InstalledAppInfo> _installed = new();
    private List<RunningProcessInfo> _running = new();
    /// <summary>
    /// Starts true so the page can show a loading state until the first history load ends.
    /// ReloadHistoryAsync clears it in its finally block, even when the load throws.
    /// </summary>
    private bool _historyLoading = true;
    private bool _loadingInstalled;
    private string _newName = "";
    private string _filter = "";
    private string _display = "";
    private string _exe = "";
    private string _linux = "";
    private string? _agentError;
    private string? _appError;
    private string? _installedError;
    /// <summary>
    /// Holds the token and MCP config of the agent just created. Opening or closing the create
    /// dialog clears it, so these credentials only appear inside that dialog.
    /// </summary>
    private CreatedAgent? _created;
    /// <summary>
    /// Only one toast is shown at a time. ShowToast compares this field with its own message before
    /// clearing, so a newer toast is not removed by an older delay.
    /// </summary>
    private string? _toast;
    private bool _toastOk = true;
    private string _http = "";
    private string _stdio = "";
    private string _skillUrl = "";
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Checked after the awaited history load in initialization. If the component is disposed
    /// during that await, no timer is started that Dispose could no longer stop.
    /// </summary>
    private bool _disposed;

    private List<InstalledAppInfo> FilteredInstalled
    {
        get
        {
            // The filter is trimmed and matched case-insensitively against display name or
            // executable name, and a null name counts as no match. For example, " NOTE " becomes
            // "note" and matches "Notepad.exe". The list is rebuilt on every read and capped at 80
            // rows.
            var q = _filter.Trim();
            IEnumerable<InstalledAppInfo> q2 = _installed;
            if (q.Length > 0)
            {
                q2 = q2.Where(a =>
                    (a.DisplayName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (a.ExecutableName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            return q2.Take(80).ToList();
        }
    }

    private List<RunningProcessInfo> FilteredRunning
    {
        get
        {
            // Same filtering as FilteredInstalled, but both names are read without null checks,
            // and the result is capped at 40 rows.
            var q = _filter.Trim();
            IEnumerable<RunningProcessInfo> q2 = _running;
            if (q.Length > 0)
            {
                q2 = q2.Where(a =>
                    a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || a.ExecutableName.Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            return q2.Take(40).ToList();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        _http = Console.HttpMcpSnippet("zaltaria_YOUR_TOKEN");
        _stdio = Console.StdioMcpSnippet("zaltaria_YOUR_TOKEN");
        _skillUrl = Console.AgentSkillUrl();
        ReloadAgentsAndApps();
        ReloadSessions();
        await ReloadHistoryAsync();
        if (_disposed)
        {
            return;
        }

        // The callback runs on a thread-pool thread, so InvokeAsync moves the refresh onto the
        // component's dispatcher. The returned task is discarded, so the callback does not wait.
        // The first tick comes after 3 s and then repeats every 3 s.
        _timer = new System.Threading.Timer(_ =>
        {
            _ = InvokeAsync(async () =>
            {
                ReloadSessions();
                await ReloadHistoryAsync();
            });
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    private void ReloadAgentsAndApps()
    {
        var snap = Console.Snapshot();
        _agents = snap.Agents.ToList();
        _apps = snap.Apps.ToList();
    }

    private void ReloadSessions()
    {
        _sessions = Console.ListSessions().ToList();
    }

    private async Task ReloadHistoryAsync()
    {
        try
        {
            // Only the 40 most recent records are requested.
            var rows = await Console.RecentHistoryAsync(40);
            _history = rows.ToList();
        }
        finally
        {
            _historyLoading = false;
            // Re-render is requested here because the timer calls this method outside Blazor's
            // event handling, where no automatic render happens.
            StateHasChanged();
        }
    }

    private void OpenCreateAgent()
    {
        _newName = "";
        _agentError = null;
        _created = null;
        _showCreateAgent = true;
    }

    private void CloseCreateAgent()
    {
        _showCreateAgent = false;
        _created = null;
        ReloadAgentsAndApps();
    }

    private void CreateAgent()
    {
        try
        {
            _agentError = null;
            _created = Console.CreateAgent(_newName);
            ReloadAgentsAndApps();
        }
        catch (Exception ex)
        {
            // On failure the console's message is shown, and _created keeps its previous value.
            // After OpenCreateAgent that value is null.
            _agentError = ex.Message;
        }
    }

    private async Task CopyCreatedToken()
    {
        if (_created is null)
        {
            return;
        }

        await Copy(_created.Token, "Token copied to clipboard.");
    }

    private async Task CopyCreatedMcp()
    {
        if (_created is null)
        {
            return;
        }

        await Copy(_created.McpConfigJson, "MCP config copied to clipboard.");
    }

    private async Task CopyExistingToken(AgentEntry agent)
    {
        try
        {
            // Credentials are fetched fresh on each copy. A failure becomes an error toast and is
            // not rethrown to the renderer.
            var created = Console.GetAgentCredentials(agent.Id);
            await Copy(created.Token, $"Token for “{agent.Name}” copied.");
        }
        catch (Exception ex)
        {
            await ShowToast(ex.Message, ok: false);
        }
    }

    private async Task CopyExistingMcp(AgentEntry agent)
    {
        try
        {
            var created = Console.GetAgentCredentials(agent.Id);
            await Copy(created.McpConfigJson, $"MCP config for “{agent.Name}” copied.");
        }
        catch (Exception ex)
        {
            await ShowToast(ex.Message, ok: false);
        }
    }

    private Task CopySkillUrl() => Copy(_skillUrl, "Skill URL copied.");

    private Task CopyHttpSnippet() => Copy(_http, "HTTP MCP snippet copied.");

    private Task CopyStdioSnippet() => Copy(_stdio, "Stdio snippet copied.");

    private async Task Copy(string text, string successMessage)
    {
        try
        {
            // Any exception from the clipboard call, including a refused permission, is reported
            // with the same blocked-clipboard message.
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", text);
            await ShowToast(successMessage, ok: true);
        }
        catch
        {
            await ShowToast("Clipboard blocked — allow clipboard access for this site, then try again.", ok: false);
        }
    }

    private async Task ShowToast(string message, bool ok)
    {
        _toast = message;
        _toastOk = ok;
        StateHasChanged();
        // The toast stays for 3.2 s. If toast A appears at 0 s and toast B at 1 s, A's check fails
        // at 3.2 s and B is cleared at 4.2 s. Because the check compares text, a repeat of
        // identical text is cleared by the earlier delay.
        await Task.Delay(3200);
        if (_toast == message)
        {
            _toast = null;
            StateHasChanged();
        }
    }

    private void ToggleLaunch(AppEntry a)
    {
        // The new value is the inverse of the flag in the cached _apps entry, so that list must be
        // current. The snapshot is re-read right after.
        Console.SetAppLaunch(a.Id, !a.Permissions.Launch);
        ReloadAgentsAndApps();
    }

    private void Revoke(string id)
    {
        Console.RevokeAgent(id);
        ReloadAgentsAndApps();
    }

    private async Task OpenCreateApp()
    {
        // Fields and filter are reset each time the dialog opens. If listing installed apps fails,
        // an error is shown and the manual "other" form opens. If listing running processes fails,
        // the list is simply empty and no error is shown.
        _display = _exe = _linux = _filter = "";
        _appError = null;
        _installedError = null;
        _showOther = false;
        _showCreateApp = true;
        _loadingInstalled = true;
        try
        {
            var rows = await Console.ListInstalledAppsAsync();
            _installed = rows.ToList();
            try
            {
                var running = await Console.ListRunningProcessesAsync();
                _running = running.ToList();
            }
            catch
            {
                _running = [];
            }
        }
        catch (Exception ex)
        {
            _installed = [];
            _installedError = $"Could not list installed apps: {ex.Message}";
            _showOther = true;
        }
        finally
        {
            _loadingInstalled = false;
        }
    }

    private void CloseCreateApp() => _showCreateApp = false;

    private void ApproveRunning(RunningProcessInfo proc)
    {
        try
        {
            _appError = null;
            // On Windows the match is by executable name. Elsewhere it is by a path substring,
            // using the full path when known and the executable name otherwise.
            if (_isWindows)
            {
                Console.CreateCustomApp(
                    proc.DisplayName,
                    windowsExe: proc.ExecutableName,
                    linuxPathContains: null);
            }
            else
            {
                Console.CreateCustomApp(
                    proc.DisplayName,
                    windowsExe: null,
                    linuxPathContains: proc.ExecutablePath ?? proc.ExecutableName);
            }

            ReloadAgentsAndApps();
        }
        catch (Exception ex)
        {
            _appError = ex.Message;
        }
    }

    private void ApproveInstalled(InstalledAppInfo app)
    {
        try
        {
            _appError = null;
            Console.ApproveInstalled(app);
            ReloadAgentsAndApps();
        }
        catch (Exception ex)
        {
            _appError = ex.Message;
        }
    }

    private void SaveOther()
    {
        try
        {
            _appError = null;
            // Only the current platform's field is passed. On any other OS, such as macOS, both
            // are null.
            string? exe = _isWindows ? _exe : null;
            string? linux = _isLinux ? _linux : null;
            Console.CreateCustomApp(_display, exe, linux);
            // Only this path closes the dialog on success. The two approve methods leave it open,
            // so several apps can be approved in one visit.
            _showCreateApp = false;
            ReloadAgentsAndApps();
        }
        catch (Exception ex)
        {
            _appError = ex.Message;
        }
    }

    private void RemoveApp(string id)
    {
        Console.RemoveApp(id);
        ReloadAgentsAndApps();
    }

    /// <summary>
    /// Only the Windows executable name is compared, ignoring case. An installed app without an
    /// executable name never counts as approved.
    /// </summary>
    private bool IsAlreadyApproved(InstalledAppInfo app) =>
        !string.IsNullOrWhiteSpace(app.ExecutableName)
        && _apps.Any(a => string.Equals(a.Match.Windows?.ExecutableName, app.ExecutableName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a label from the current platform's match fields. For example, Windows exe "code.exe"
    /// with prefix "C:\Apps" gives "code.exe · C:\Apps", Linux contains "firefox" gives
    /// "*firefox*", and no fields give "—".
    /// </summary>
    private string MatchLabel(AppEntry a)
    {
        var parts = new List<string>();
        if (_isWindows)
        {
            var exe = a.Match.Windows?.ExecutableName;
            if (!string.IsNullOrEmpty(exe))
            {
                parts.Add(exe);
            }

            var prefix = a.Match.Windows?.ExecutablePathPrefix;
            if (!string.IsNullOrEmpty(prefix))
            {
                parts.Add(prefix);
            }
        }
        else if (_isLinux)
        {
            var contains = a.Match.Linux?.ExecutablePathContains;
            if (!string.IsNullOrEmpty(contains))
            {
                parts.Add($"*{contains}*");
            }

            var exact = a.Match.Linux?.ExecutablePathExact;
            if (!string.IsNullOrEmpty(exact))
            {
                parts.Add(exact);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            var bundle = a.Match.Macos?.BundleId;
            if (!string.IsNullOrEmpty(bundle))
            {
                parts.Add(bundle);
            }
        }

        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Lazily yields a short tag for each granted permission, always in this fixed order.
    /// </summary>
    private static IEnumerable<string> Perms(AppEntry a)
    {
        var p = a.Permissions;
        if (p.Screenshot)
        {
            yield return "screenshot";
        }

        if (p.Mouse)
        {
            yield return "mouse";
        }

        if (p.Keyboard)
        {
            yield return "keyboard";
        }

        if (p.WindowMoveResize)
        {
            yield return "window";
        }

        if (p.Launch)
        {
            yield return "launch";
        }
    }

    public void Dispose()
    {
        // Setting the flag first stops a pending initialization from creating a timer after
        // disposal.
        _disposed = true;
        _timer?.Dispose();
    }
}
