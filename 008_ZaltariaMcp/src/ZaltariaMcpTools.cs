using System.ComponentModel;
using System.Diagnostics;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Zaltaria.Abstractions.Auth;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Errors;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Files;
using Zaltaria.Core.History;
using Zaltaria.Core.Input;
using Zaltaria.Core.Policy;
using Zaltaria.Core.Windows;

namespace Zaltaria.Mcp;

/// <summary>
/// The MCP tools an agent uses on a host: windows, apps, launch, screenshot and input on the
/// desktop, and the shared file areas. Every call checks policy for the calling agent and lands in
/// the history store; a hostId naming another host goes through the gateways.
/// </summary>
[McpServerToolType]
public sealed class ZaltariaMcpTools
{
    private const int Chunk = 64 * 1024;

    private readonly IAgentContextAccessor _agents;
    private readonly IPolicyStore _policy;
    private readonly IPolicyEngine _engine;
    private readonly WindowTable _windows;
    private readonly IInputSerializer _input;
    private readonly IDesktopController _desktop;
    private readonly IAppLauncher _launcher;
    private readonly IInstalledAppCatalog _catalog;
    private readonly FileTransferService _xfer;
    private readonly IHistoryStore _history;
    private readonly IRemoteFileGateway _fileGateway;
    private readonly IRemoteDesktopGateway _desktopGateway;

    public ZaltariaMcpTools(
        IAgentContextAccessor agents,
        IPolicyStore policy,
        IPolicyEngine engine,
        WindowTable windows,
        IInputSerializer input,
        IDesktopController desktop,
        IAppLauncher launcher,
        IInstalledAppCatalog catalog,
        FileTransferService xfer,
        IHistoryStore history,
        IRemoteFileGateway fileGateway,
        IRemoteDesktopGateway desktopGateway)
    {
        _agents = agents;
        _policy = policy;
        _engine = engine;
        _windows = windows;
        _input = input;
        _desktop = desktop;
        _launcher = launcher;
        _catalog = catalog;
        _xfer = xfer;
        _history = history;
        _fileGateway = fileGateway;
        _desktopGateway = desktopGateway;
    }

    // ---- desktop ----------------------------------------------------------------------------------

    [McpServerTool(Name = "desktop.windows", ReadOnly = true)]
    [Description("List the windows of approved apps on the host (ids for the other desktop tools).")]
    public Task<object> ListWindows(string? hostId = null, CancellationToken ct = default) =>
        Run("desktop.windows", new() { ["hostId"] = hostId }, async agent =>
        {
            if (IsRemoteDesktop(hostId)) return await _desktopGateway.InvokeAsync(hostId!, new AgentCall("desktop.windows"), ct);
            EnsureDesktop(agent);
            var windows = _windows.RefreshFromOs(await _desktop.ListWindowsAsync(ct));
            return windows.Where(w => MayDrive(agent, w.Process))
                .Select(w => new { id = w.Id.Value, title = w.Title, bounds = w.BoundsScreen, focused = w.IsFocused })
                .ToArray();
        });

    [McpServerTool(Name = "desktop.apps", ReadOnly = true)]
    [Description("List the approved apps this agent may use, and whether each may be launched.")]
    public Task<object> ListApps(string? hostId = null, CancellationToken ct = default) =>
        Run("desktop.apps", new() { ["hostId"] = hostId }, async agent =>
        {
            if (IsRemoteDesktop(hostId)) return await _desktopGateway.InvokeAsync(hostId!, new AgentCall("desktop.apps"), ct);
            EnsureDesktop(agent);
            return _policy.Current.Apps
                .Where(a => a.Enabled && (agent.AllowedAppIds.Contains("*") || agent.AllowedAppIds.Contains(a.Id)))
                .Select(a => new { id = a.Id, displayName = a.DisplayName, launch = a.Permissions.Launch })
                .ToArray();
        });

    [McpServerTool(Name = "desktop.launch")]
    [Description("Start an approved app by id, optionally with arguments and an absolute file path to open.")]
    public Task<object> Launch(string appId, string[]? args = null, string? file = null, string? hostId = null, CancellationToken ct = default) =>
        Run("desktop.launch", new() { ["hostId"] = hostId, ["appId"] = appId, ["args"] = args, ["file"] = file }, async agent =>
        {
            if (IsRemoteDesktop(hostId)) return await _desktopGateway.InvokeAsync(hostId!, new AgentCall("desktop.launch", AppId: appId, Args: args, File: file), ct);
            EnsureDesktop(agent);
            var app = Authorize(_engine.AuthorizeLaunch(agent, appId)).App!;
            if (AppLaunchResolver.ValidateArguments(args, file, out var arguments) is { } invalid)
                throw new ZaltariaToolException(ZaltariaErrorCode.ValidationError, invalid);
            var platform = AppLaunchResolver.CurrentPlatform();
            if (platform is null || !_launcher.IsSupported)
                throw new ZaltariaToolException(ZaltariaErrorCode.PlatformUnsupported, "Launching apps is not supported on this host.");
            var target = AppLaunchResolver.Resolve(app, platform.Value, await _catalog.ListAsync(ct))
                         ?? throw new ZaltariaToolException(ZaltariaErrorCode.LaunchFailed, "No launch target for this app on this host.");
            var launched = await _launcher.LaunchAsync(target with { Arguments = arguments }, ct);
            return new { appId, pid = launched.Pid };
        });

    [McpServerTool(Name = "screenshot.capture", ReadOnly = true)]
    [Description("Capture a window as an image. maxEdgePx 0 uses the host default.")]
    public Task<object> Screenshot(string windowId, int maxEdgePx = 0, string? format = null, string? hostId = null, CancellationToken ct = default) =>
        Run("screenshot.capture", new() { ["hostId"] = hostId, ["windowId"] = windowId, ["maxEdgePx"] = maxEdgePx }, async agent =>
        {
            if (IsRemoteDesktop(hostId)) return await _desktopGateway.InvokeAsync(hostId!, new AgentCall("screenshot.capture", windowId, MaxEdgePx: maxEdgePx, Format: format), ct);
            var window = Window(agent, windowId, ToolPermissionCategory.Screenshot);
            var edge = maxEdgePx > 0 ? maxEdgePx : _policy.Current.Settings.DefaultScreenshotMaxEdgePx;
            var shot = await _desktop.CaptureWindowAsync(window.Handle, new CaptureOptions(edge, format ?? "png"), ct);
            return ImageContentBlock.FromBytes(Convert.FromBase64String(shot.Base64), shot.MimeType);
        });

    [McpServerTool(Name = "desktop.focus")]
    [Description("Bring a window to the front.")]
    public Task<object> Focus(string windowId, string? hostId = null, CancellationToken ct = default) =>
        Input("desktop.focus", windowId, hostId, new() { ["windowId"] = windowId }, new AgentCall("desktop.focus", windowId),
            ToolPermissionCategory.WindowMoveResize, h => _desktop.FocusAsync(h, ct), ct);

    [McpServerTool(Name = "desktop.click")]
    [Description("Click at a point inside a window's client area (button left|right|middle).")]
    public Task<object> Click(string windowId, int x, int y, string button = "left", int clickCount = 1, string? hostId = null, CancellationToken ct = default) =>
        Input("desktop.click", windowId, hostId, new() { ["windowId"] = windowId, ["x"] = x, ["y"] = y, ["button"] = button, ["clickCount"] = clickCount },
            new AgentCall("desktop.click", windowId, x, y, Button: button, ClickCount: clickCount),
            ToolPermissionCategory.Mouse, h => _desktop.MouseButtonAsync(h, new PointInt(x, y), ParseButton(button), ButtonPhase.Click, clickCount, ct), ct);

    [McpServerTool(Name = "desktop.drag")]
    [Description("Drag from one client point of a window to another.")]
    public Task<object> Drag(string windowId, int x, int y, int toX, int toY, string button = "left", int steps = 10, string? hostId = null, CancellationToken ct = default) =>
        Input("desktop.drag", windowId, hostId, new() { ["windowId"] = windowId, ["x"] = x, ["y"] = y, ["toX"] = toX, ["toY"] = toY },
            new AgentCall("desktop.drag", windowId, x, y, Button: button, ToX: toX, ToY: toY, Steps: steps),
            ToolPermissionCategory.Mouse, h => _desktop.MouseDragAsync(h, new PointInt(x, y), new PointInt(toX, toY), ParseButton(button), steps, ct), ct);

    [McpServerTool(Name = "desktop.type_text")]
    [Description("Type text into a window.")]
    public Task<object> TypeText(string windowId, string text, int delayMs = 0, string? hostId = null, CancellationToken ct = default) =>
        Input("desktop.type_text", windowId, hostId, new() { ["windowId"] = windowId, ["text"] = text },
            new AgentCall("desktop.type_text", windowId, Text: text, DelayMs: delayMs),
            ToolPermissionCategory.Keyboard, h => _desktop.TypeTextAsync(h, text, new TypeTextOptions(delayMs), ct), ct);

    [McpServerTool(Name = "desktop.key")]
    [Description("Press a key (with optional modifiers such as ctrl, shift, alt) in a window.")]
    public Task<object> Key(string windowId, string key, string[]? modifiers = null, string? hostId = null, CancellationToken ct = default) =>
        Input("desktop.key", windowId, hostId, new() { ["windowId"] = windowId, ["key"] = key, ["modifiers"] = modifiers },
            new AgentCall("desktop.key", windowId, Key: key, Modifiers: modifiers),
            ToolPermissionCategory.Keyboard, h => _desktop.KeyEventAsync(h, new KeySpec(key, modifiers), KeyPhase.Press, ct), ct);

    [McpServerTool(Name = "desktop.set_bounds")]
    [Description("Move and resize a window (screen coordinates).")]
    public Task<object> SetBounds(string windowId, int x, int y, int width, int height, string? hostId = null, CancellationToken ct = default) =>
        Input("desktop.set_bounds", windowId, hostId, new() { ["windowId"] = windowId, ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = height },
            new AgentCall("desktop.set_bounds", windowId, x, y, width, height),
            ToolPermissionCategory.WindowMoveResize, h => _desktop.SetBoundsAsync(h, new RectInt(x, y, width, height), ct), ct);

    // ---- files ------------------------------------------------------------------------------------

    [McpServerTool(Name = "file.hosts", ReadOnly = true)]
    [Description("List the hosts whose file areas can be reached from here.")]
    public Task<object> FileHosts(CancellationToken ct = default) =>
        Run("file.hosts", new(), async _ => await _fileGateway.ListHostsAsync(ct));

    [McpServerTool(Name = "file.areas", ReadOnly = true)]
    [Description("List a host's shared file areas.")]
    public Task<object> FileAreas(string? hostId = null, CancellationToken ct = default) =>
        Run("file.areas", new() { ["hostId"] = hostId }, async agent =>
        {
            if (IsRemoteFiles(hostId)) return await _fileGateway.AreasAsync(hostId!, ct);
            EnsureFiles();
            return _xfer.Areas()
                .Select(a => new RemoteFileAreaInfo(a.Id, a.DisplayName, a.AllowRead, a.AllowWrite, a.AllowDelete, a.MaxFileBytes))
                .ToArray();
        });

    [McpServerTool(Name = "file.list", ReadOnly = true)]
    [Description("List a folder inside a file area (path relative to the area, empty for its root).")]
    public Task<object> FileList(string areaId, string path = "", string? hostId = null, CancellationToken ct = default) =>
        Run("file.list", new() { ["hostId"] = hostId, ["area"] = areaId, ["path"] = path }, async agent =>
        {
            if (IsRemoteFiles(hostId)) return await _fileGateway.ListAsync(hostId!, areaId, path, ct);
            EnsureFiles();
            return _xfer.List(areaId, path);
        });

    [McpServerTool(Name = "file.get", ReadOnly = true)]
    [Description("Read up to 64 KiB of a file from offset; data is base64. Repeat with the next offset until eof.")]
    public Task<object> FileGet(string areaId, string path, long offset = 0, int length = Chunk, string? hostId = null, CancellationToken ct = default) =>
        Run("file.get", new() { ["hostId"] = hostId, ["area"] = areaId, ["path"] = path, ["offset"] = offset }, async agent =>
        {
            var sw = Stopwatch.StartNew();
            long size;
            byte[] bytes;
            if (IsRemoteFiles(hostId))
            {
                size = (await _fileGateway.StatAsync(hostId!, areaId, path, ct)).Size;
                bytes = await _fileGateway.ReadAsync(hostId!, areaId, path, offset, length, ct);
            }
            else
            {
                EnsureFiles();
                size = _xfer.Stat(areaId, path).Size;
                bytes = await _xfer.ReadAsync(areaId, path, offset, length, ct);
                _xfer.NoteGet(agent.Name, areaId, path, bytes.Length, "local", Bps(bytes.Length, sw));
            }

            return new { size, offset, length = bytes.Length, eof = offset + bytes.Length >= size, data = Convert.ToBase64String(bytes) };
        }, recordedByService: !IsRemoteFiles(hostId));

    [McpServerTool(Name = "file.put", Destructive = true)]
    [Description("Write a whole file (data in base64) into a file area, replacing any file at that path.")]
    public Task<object> FilePut(string areaId, string path, string data, string? hostId = null, CancellationToken ct = default) =>
        Run("file.put", new() { ["hostId"] = hostId, ["area"] = areaId, ["path"] = path, ["bytes"] = data?.Length * 3 / 4 }, async agent =>
        {
            byte[] body;
            try { body = Convert.FromBase64String(data ?? ""); }
            catch (FormatException) { throw new ZaltariaToolException(ZaltariaErrorCode.ValidationError, "data must be base64."); }

            if (IsRemoteFiles(hostId))
            {
                await _fileGateway.WriteAsync(hostId!, areaId, path, body, agent.Name, ct);
                return new { path, bytes = body.Length };
            }

            EnsureFiles();
            var sw = Stopwatch.StartNew();
            await _xfer.WriteBeginAsync(areaId, path, body.Length, ct);
            for (var off = 0; off < body.Length; off += Chunk)
                await _xfer.WriteChunkAsync(areaId, path, off, body[off..Math.Min(body.Length, off + Chunk)], ct);
            _xfer.WriteCommit(areaId, path, agent.Name, "local", body.Length, Bps(body.Length, sw));
            return new { path, bytes = body.Length };
        }, recordedByService: !IsRemoteFiles(hostId));

    [McpServerTool(Name = "file.delete", Destructive = true)]
    [Description("Delete a file (or an empty folder) in a file area.")]
    public Task<object> FileDelete(string areaId, string path, string? hostId = null, CancellationToken ct = default) =>
        Run("file.delete", new() { ["hostId"] = hostId, ["area"] = areaId, ["path"] = path }, async agent =>
        {
            if (IsRemoteFiles(hostId))
                await _fileGateway.DeleteAsync(hostId!, areaId, path, agent.Name, ct);
            else
            {
                EnsureFiles();
                _xfer.Delete(areaId, path, agent.Name);
            }

            return new { path, deleted = true };
        }, recordedByService: !IsRemoteFiles(hostId));

    // ---- shared steps -----------------------------------------------------------------------------

    /// <summary>
    /// Runs one tool call for the current agent and records it. Failures reach the client as
    /// "code: message". Successful local file transfers are already recorded by the file service.
    /// </summary>
    private async Task<object> Run(
        string tool,
        Dictionary<string, object?> args,
        Func<AgentContext, Task<object>> body,
        bool recordedByService = false)
    {
        var agent = _agents.Current
                    ?? throw new McpException(ZaltariaErrorCode.Unauthorized + ": No agent on this request.");
        var sw = Stopwatch.StartNew();
        string? error = null;
        try
        {
            return await body(agent);
        }
        catch (OperationCanceledException)
        {
            error = "cancelled";
            throw;
        }
        catch (Exception ex)
        {
            var (code, message) = Describe(ex);
            error = code;
            throw new McpException($"{code}: {message}", ex);
        }
        finally
        {
            if (error is not null || !recordedByService)
            {
                await _history.AppendAsync(agent.AgentId, agent.Name, tool, args, error is null, error,
                    (int)sw.ElapsedMilliseconds, _policy.Current.Settings.RedactTypedTextInHistory);
            }
        }
    }

    private Task<object> Input(
        string tool,
        string windowId,
        string? hostId,
        Dictionary<string, object?> args,
        AgentCall remoteCall,
        ToolPermissionCategory category,
        Func<OsWindowHandle, Task> action,
        CancellationToken ct)
    {
        args["hostId"] = hostId;
        return Run(tool, args, async agent =>
        {
            if (IsRemoteDesktop(hostId)) return await _desktopGateway.InvokeAsync(hostId!, remoteCall, ct);
            var window = Window(agent, windowId, category);
            using (await _input.AcquireAsync(_policy.Current.Settings.InputLockTimeoutMs, ct))
                await action(window.Handle);
            return new { ok = true };
        });
    }

    private bool IsRemoteDesktop(string? hostId) => !_desktopGateway.IsLocal(hostId ?? "");

    private bool IsRemoteFiles(string? hostId) => !_fileGateway.IsLocal(hostId ?? "");

    /// <summary>Desktop tools need remote desktop on; a remote peer also needs agents allowed and no pause.</summary>
    private void EnsureDesktop(AgentContext agent)
    {
        var dr = _policy.Current.DesktopRemote;
        if (!dr.Enabled || (agent.IsRemotePeer && (!dr.AllowAgents || dr.Paused)))
            throw new ZaltariaToolException(ZaltariaErrorCode.PermissionDenied, "Desktop control is off on this host.");
    }

    /// <summary>File tools need the host to allow agents in its shared files.</summary>
    private void EnsureFiles()
    {
        if (!_policy.Current.FileShare.AllowAgents)
            throw new ZaltariaToolException(ZaltariaErrorCode.PermissionDenied, "Agents are not allowed in this host's shared files.");
    }

    private WindowEntry Window(AgentContext agent, string windowId, ToolPermissionCategory category)
    {
        EnsureDesktop(agent);
        var caps = _desktop.GetCapabilities();
        if (!(category == ToolPermissionCategory.Screenshot ? caps.WindowScreenshot : caps.InputInjection))
            throw new ZaltariaToolException(ZaltariaErrorCode.PlatformUnsupported, $"The {caps.Platform} desktop backend cannot do this.");
        var entry = string.IsNullOrWhiteSpace(windowId) ? null : _windows.TryGet(new WindowId(windowId));
        if (entry is null)
            throw new ZaltariaToolException(ZaltariaErrorCode.WindowNotFound, "Unknown window id; list windows first.");
        Authorize(_engine.AuthorizeApp(agent, entry.Process, category));
        return entry;
    }

    private bool MayDrive(AgentContext agent, ProcessIdentity? process) =>
        Enum.GetValues<ToolPermissionCategory>()
            .Where(c => c != ToolPermissionCategory.Launch)
            .Any(c => _engine.AuthorizeApp(agent, process, c).Allowed);

    private static PolicyDecision Authorize(PolicyDecision decision) =>
        decision.Allowed
            ? decision
            : throw new ZaltariaToolException(decision.ErrorCode ?? ZaltariaErrorCode.PermissionDenied, decision.Message ?? "Denied.");

    private static MouseButton ParseButton(string button) =>
        Enum.TryParse<MouseButton>(button, true, out var b)
            ? b
            : throw new ZaltariaToolException(ZaltariaErrorCode.ValidationError, "button must be left, right or middle.");

    private static double Bps(long bytes, Stopwatch sw) => bytes / Math.Max(sw.Elapsed.TotalSeconds, 0.001);

    /// <summary>Error code and message for a failure; "code: text" messages from the backends keep their code.</summary>
    private static (string Code, string Message) Describe(Exception ex) => ex switch
    {
        ZaltariaToolException z => (z.Code, z.Message),
        FileAreaException f => (f.Code, f.Message),
        TimeoutException t => (t.Message is ZaltariaErrorCode.InputBusy ? ZaltariaErrorCode.InputBusy : ZaltariaErrorCode.Contention, "Input is busy; try again."),
        InvalidOperationException i when i.Message.IndexOf(": ", StringComparison.Ordinal) is > 0 and var at
                                         && i.Message[..at].All(c => c is '_' or (>= 'a' and <= 'z')) =>
            (i.Message[..at], i.Message[(at + 2)..]),
        _ => (ZaltariaErrorCode.InternalError, ex.Message)
    };
}
