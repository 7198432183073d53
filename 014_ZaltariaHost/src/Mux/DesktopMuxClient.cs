using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zaltaria.Contracts;
using Zaltaria.Core.Files;
using Zaltaria.Host.Debug;
using Zaltaria.Host.Orc;
using Zaltaria.Mcp;

namespace Zaltaria.Host.Mux;

/// <summary>
/// Keeps this host attached to the desktop hub (<see cref="DesktopMuxEndpoint" />, path <c>/host</c>)
/// once it is paired: sends Register with the host's client key, answers with heartbeats, and records
/// every frame in <see cref="WireTrace" />. Unpaired hosts stay off the hub. As gateways it serves this
/// host only; other hosts answer as offline.
/// </summary>
public sealed class DesktopMuxClient : BackgroundService, IRemoteFileGateway, IRemoteDesktopGateway
{
    private readonly IConfiguration _config;
    private readonly NodeEnrollmentStore _enrollments;
    private readonly HostClientKeyMint _mint;
    private readonly OrcMuxStatus _status;
    private readonly WireTrace _trace;
    private readonly ILogger<DesktopMuxClient> _log;
    private readonly LocalOnlyFileGateway _files = new();
    private readonly LocalOnlyDesktopGateway _desktop = new();

    public DesktopMuxClient(
        IConfiguration config,
        NodeEnrollmentStore enrollments,
        HostClientKeyMint mint,
        OrcMuxStatus status,
        WireTrace trace,
        ILogger<DesktopMuxClient> log)
    {
        _config = config;
        _enrollments = enrollments;
        _mint = mint;
        _status = status;
        _trace = trace;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var delay = TimeSpan.FromSeconds(5);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Enrollment is reread on every pass, so pairing takes effect without a restart, and
            // unpairing stops reconnects once the current link ends.
            var enr = _enrollments.LoadOrCreate();
            if (string.IsNullOrWhiteSpace(enr.OrcHostId) || string.IsNullOrWhiteSpace(enr.OrcHostSecret))
            {
                // Not paired: check again later, without touching the hub.
                if (!await DelayAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false)) return;
                continue;
            }

            try
            {
                await RunOnceAsync(enr.OrcHostId, enr.OrcHostSecret, stoppingToken).ConfigureAwait(false);
                // A link that ran and then ended normally resets the backoff to 5 s.
                delay = TimeSpan.FromSeconds(5);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Desktop hub link failed: {Error}; retrying in {Delay}s.", ex.GetBaseException().Message, delay.TotalSeconds);
            }
            finally
            {
                // The status goes to false whether the link ended, failed or was cancelled.
                _status.SetConnected(false);
            }

            if (!await DelayAsync(delay, stoppingToken).ConfigureAwait(false)) return;
            // Between consecutive failures the waits run 5, 10, 20, 40 and 80 s, then stay at 120
            // s.
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 120));
        }
    }

    private async Task RunOnceAsync(string hostId, string hostSecret, CancellationToken ct)
    {
        // A client key is minted from the pairing before each connect, and it goes both in the
        // attach header and in Register.
        var clientKey = await _mint.GetAsync(hostId, hostSecret, ct).ConfigureAwait(false);
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader(HostAttachWire.HostKeyHeader, clientKey);
        var uri = DesktopMuxEndpoint.AttachUri(DesktopMuxEndpoint.Resolve(_config));
        await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
        // Register and the pinger share this semaphore, because a WebSocket allows only one send
        // in flight at a time.
        var write = new SemaphoreSlim(1, 1);
        try
        {
            var register = JsonSerializer.SerializeToUtf8Bytes(
                new HostRegisterMessage(hostId, clientKey, HostMachineIdentity.DisplayName, DesktopReady: OperatingSystem.IsWindows()),
                HostAttachWire.Json);
            await SendAsync(ws, HostAttachWire.Register, register, write, ct).ConfigureAwait(false);
            // Connected is reported once Register is sent, before any Ack from the hub.
            _status.SetConnected(true);
            _log.LogInformation("Desktop hub attached at {Uri}.", uri);

            using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The pinger runs on a linked token, so it stops when the receive loop ends and not
            // only on shutdown.
            var pinger = PingAsync(ws, write, link.Token);
            var scratch = new byte[64 * 1024];
            using var acc = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var frame = await HostAttachWire.ReceiveAsync(ws, scratch, acc, ct).ConfigureAwait(false);
                    // A null frame ends the link the same way a close does.
                    if (frame is null) break;
                    var (kind, payload) = HostAttachWire.Decode(frame);
                    _trace.Record("in", ChannelOf(kind), frame.Length, $"kind {kind}");
                    // Only an Ack that refuses is acted on; every other frame is traced and
                    // otherwise ignored.
                    if (kind == HostAttachWire.Ack)
                    {
                        var ack = HostAttachWire.ReadJson<HostAckMessage>(payload);
                        if (ack is { Ok: false })
                        {
                            _log.LogWarning("Desktop hub refused this host: {Error}", ack.Error);
                            break;
                        }
                    }
                }
            }
            finally
            {
                // This stops the pinger and waits for it before the socket is closed; its
                // cancellation is expected and swallowed.
                link.Cancel();
                try { await pinger.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        }
        finally
        {
            await HostAttachWire.CloseQuietlyAsync(ws).ConfigureAwait(false);
        }
    }

    private async Task PingAsync(WebSocket ws, SemaphoreSlim write, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // It waits first, so the first heartbeat goes out one HostPing after Register.
            await Task.Delay(HostAttachWire.HostPing, ct).ConfigureAwait(false);
            await SendAsync(ws, HostAttachWire.Heartbeat, ReadOnlyMemory<byte>.Empty, write, ct).ConfigureAwait(false);
        }
    }

    private async Task SendAsync(WebSocket ws, byte kind, ReadOnlyMemory<byte> payload, SemaphoreSlim write, CancellationToken ct)
    {
        await HostAttachWire.SendAsync(ws, kind, payload, write, ct).ConfigureAwait(false);
        // The traced size counts the payload plus one byte for the kind.
        _trace.Record("out", ChannelOf(kind), payload.Length + 1, $"kind {kind}");
    }

    /// <summary>
    /// Any kind not listed, such as Register, Ack or Heartbeat, traces as control.
    /// </summary>
    private static string ChannelOf(byte kind) => kind switch
    {
        HostAttachWire.Media => "media",
        HostAttachWire.Input => "input",
        HostAttachWire.File => "file",
        HostAttachWire.Agent => "agent",
        _ => "control",
    };

    /// <summary>
    /// Returns false when shutdown was requested during the wait.
    /// </summary>
    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    // ---- gateways: this host only ----------------------------------------------------------------

    public bool IsLocal(string hostId) => _files.IsLocal(hostId);

    public Task<IReadOnlyList<FilePeerHost>> ListHostsAsync(CancellationToken ct = default) => _files.ListHostsAsync(ct);

    public Task<IReadOnlyList<RemoteFileAreaInfo>> AreasAsync(string hostId, CancellationToken ct = default) => _files.AreasAsync(hostId, ct);

    public Task<IReadOnlyList<FileListEntry>> ListAsync(string hostId, string areaId, string path, CancellationToken ct = default) =>
        _files.ListAsync(hostId, areaId, path, ct);

    public Task<(long Size, DateTimeOffset ModifiedUtc)> StatAsync(string hostId, string areaId, string path, CancellationToken ct = default) =>
        _files.StatAsync(hostId, areaId, path, ct);

    public Task<byte[]> ReadAsync(string hostId, string areaId, string path, long offset, int length, CancellationToken ct = default) =>
        _files.ReadAsync(hostId, areaId, path, offset, length, ct);

    public Task WriteAsync(string hostId, string areaId, string path, byte[] body, string actor, CancellationToken ct = default) =>
        _files.WriteAsync(hostId, areaId, path, body, actor, ct);

    public Task DeleteAsync(string hostId, string areaId, string path, string actor, CancellationToken ct = default) =>
        _files.DeleteAsync(hostId, areaId, path, actor, ct);

    public Task<JsonElement> InvokeAsync(string hostId, AgentCall call, CancellationToken ct = default) =>
        _desktop.InvokeAsync(hostId, call, ct);
}
