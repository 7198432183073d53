using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Core.Analytics;
using Elvitia.Srv.Core.Membership;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Puts the node on the cluster: registers with the lead and then holds the connection open — heartbeats
/// out, commands in — until the process is stopped.
/// </summary>
/// <remarks>
/// A solo node has no lead to join, but it still registers with its own registry and heartbeats it, so its
/// dashboard page works exactly like a member node's.
/// </remarks>
public sealed class NodeAgentService : BackgroundService
{
    private readonly SrvOptions jb;
    private readonly SrvRuntime jc;
    private readonly NodeWorkloadCoordinator jd;
    private readonly NodeRegistry je;
    private readonly AnalyticsDrainPump jf;
    private readonly NodeLoadTracker jg;
    private readonly IUpdateSource jh;
    private readonly IUpdateApplier ji;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime jj;
    private readonly System.Net.Http.IHttpClientFactory jk;
    private readonly ILogger<NodeAgentService> jl;

    private string? _nodeId;

    /// <summary>A token that stays the same across the times this one host can run as.</summary>
    /// <remarks>
    /// <see cref="_nodeId"/> is what the registry knows this host by, and it is only ever assigned by the
    /// registry. It therefore cannot be the answer to "are we the same host as last time": a restart presents
    /// no identity at all and is handed a new one. This token is minted on first run and then never changes,
    /// so it is the only thing that can say "I have been here before".
    /// </remarks>
    private string? _enrollmentId;

    /// <summary>
    /// How the local DDB executable reports its version text (“DDB Client v4.0.0.0-beta” and so on).
    /// Probed once off-thread when this service starts, and reported on every join and heartbeat.
    /// </summary>
    private string? _ddbVersion;
    private int _ddbVersionProbeStarted;

    private long _reconciledVersion = -1;
    private int _reconcileBusy;

    /// <summary>The version this binary is running as.</summary>
    private string ThisVersion => jc.BuildVersion;

    /// <summary>The DDB version this node reports on its join and heartbeats.</summary>
    private string? ThisDdbVersion => _ddbVersion;

    private void KickDdbVersionProbe()
    {
        // Only the first caller sees 0, so the probe starts at most once per instance.
        if (Interlocked.Exchange(ref _ddbVersionProbeStarted, 1) != 0)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            try
            {
                // Written from a pool thread; joins and heartbeats report null until the probe
                // finishes.
                _ddbVersion = DdbBinaryRefresh.TryReadVersion(DdbBinaryRefresh.ExePath(AppContext.BaseDirectory));
            }
            catch
            {
                // The version text is inventory for the front host; reporting no version at all is
                // harmless — the probe gets another chance the next time this service starts.
            }
        });
    }

    public NodeAgentService(
        SrvOptions options,
        SrvRuntime runtime,
        NodeWorkloadCoordinator coordinator,
        NodeRegistry registry,
        AnalyticsDrainPump pump,
        NodeLoadTracker load,
        IUpdateSource updates,
        IUpdateApplier applier,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
        IHttpClientFactory httpClientFactory,
        ILogger<NodeAgentService> logger)
    {
        jb = options;
        jc = runtime;
        jd = coordinator;
        je = registry;
        jf = pump;
        jg = load;
        jh = updates;
        ji = applier;
        jj = lifetime;
        jk = httpClientFactory;
        jl = logger;
    }

    /// <summary>
    /// Test seam for the configuration-reconcile kicks. <c>null</c> in production, where
    /// <see cref="NodeWorkloadCoordinator.ReconcileAsync"/> runs; tests that hold a fake clock inject
    /// something non-blocking so a kick can never stall the heartbeat loop under test.
    /// </summary>
    internal Func<ConfigSnapshot, CancellationToken, Task>? ReconcileOverride { get; set; }

    /// <summary>
    /// The probe and the first reconcile kick run before any join, so local sites do not wait for
    /// admission.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        KickDdbVersionProbe();
        // The handler captures stoppingToken, so reconciles it starts are cancelled with the
        // service.
        jc.SnapshotApplied += _ =>
        {
            // Reconcile off the notifying thread, so a slow bring-up does not hold up whoever applied the
            // snapshot. The kick coalesces bursts and runs against whatever snapshot is current when it starts.
            KickReconcile(stoppingToken);
        };

        // And once at start, in case a config arrived before this service got going.
        KickReconcile(stoppingToken);

        if (jb.Role == NodeRole.Solo)
        {
            await RunSoloAsync(stoppingToken).ConfigureAwait(false);
            return;
        }

        await RunDistributedAsync(stoppingToken).ConfigureAwait(false);
    }

    private async Task RunSoloAsync(CancellationToken stoppingToken)
    {
        // The registry lives in this process, so a solo node advertises loopback on its own port.
        var endpoint = new Uri($"http://127.0.0.1:{jb.NodePort}");
        var join     = new NodeJoinRequest
        {
            Name             = jb.Name,
            JoinToken        = jb.JoinToken ?? string.Empty,
            Endpoint         = endpoint,
            Capacity         = ProbeCapacity(),
            PreviousNodeId   = ReadPersistedIdentity(),
            EnrollmentId     = _enrollmentId,
            Version          = ThisVersion,
            DdbVersion       = ThisDdbVersion,
            Platform         = RuntimeInformation.RuntimeIdentifier,
        };

        // The same token goes in the request and as the argument, and becomes an empty string when
        // none is configured.
        var admission = je.Join(join, jb.JoinToken ?? string.Empty, jc.Version);
        if (!admission.Accepted)
        {
            jl.LogError("Solo node could not register with its own registry: {Reason}", admission.Reason);
            return;
        }

        // Persisting the id here means the next start sends it back as PreviousNodeId.
        AdoptIdentity(admission.NodeId!, admission.RuntimeId);
        jl.LogInformation("Running solo as node {NodeId} on {Endpoint}.", _nodeId, endpoint);

        // HeartbeatLoopAsync returns only on shutdown or after _nodeId has been cleared, so every
        // later pass is a re-registration.
        while (!stoppingToken.IsCancellationRequested)
        {
            // The solo registry answers synchronously; its result is wrapped to fit the shared
            // loop.
            await HeartbeatLoopAsync(
                beat => Task.FromResult(je.Heartbeat(beat, jc.Version)),
                admission.HeartbeatInterval,
                stoppingToken).ConfigureAwait(false);

            if (stoppingToken.IsCancellationRequested)
            {
                return;
            }

            // The registry forgot us (its store may have been cleared) — register again and carry on.
            admission = je.Join(join, jb.JoinToken ?? string.Empty, jc.Version);
            if (!admission.Accepted)
            {
                jl.LogError("Solo node could not re-register with its own registry: {Reason}", admission.Reason);
                return;
            }

            AdoptIdentity(admission.NodeId!, admission.RuntimeId);
            jl.LogInformation("Re-registered solo node as {NodeId}.", _nodeId);
        }
    }

    private async Task RunDistributedAsync(CancellationToken stoppingToken)
    {
        // The control paths below are relative, so they depend on the base address of the "lead"
        // client.
        var http = jk.CreateClient("lead");

        // Enroll first, join second. Enrolling tells the lead a node exists without consuming anything that
        // admits it, so an operator can see — and decide — before the node is allowed in.
        await EnsureEnrollmentAsync(http, stoppingToken).ConfigureAwait(false);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Only a fallback: an accepted join replaces it with the interval from the lead.
            var heartbeatEvery = TimeSpan.FromSeconds(2);

            // Keep trying to get admitted. A refused join is not fatal: it is exactly how a node looks
            // before anything has admitted it, and should not stop the node waiting around to be admitted.
            while (!stoppingToken.IsCancellationRequested && _nodeId is null)
            {
                // A null result means the lead was unreachable or sent an empty body. A non-null
                // result that is not accepted means the lead refused the join.
                var admitted = await TryJoinAsync(http, stoppingToken).ConfigureAwait(false);
                if (admitted is { Accepted: true })
                {
                    AdoptIdentity(admitted.NodeId!, admitted.RuntimeId);
                    heartbeatEvery = admitted.HeartbeatInterval;
                    jl.LogInformation("Joined lead at {Lead} as node {NodeId}.", jb.LeadEndpoint, _nodeId);
                    break;
                }

                if (admitted is not null && !admitted.Accepted)
                {
                    // A pending node is not an error — it is the normal state while it waits to be added —
                    // so it gets a line at Information and nothing that reads like a fault.
                    jl.LogInformation("Lead has not admitted this node yet: {Reason}", admitted.Reason);
                }

                // Fixed 5 s retry. DelayAsync swallows cancellation, so the loop condition is what
                // ends this wait.
                await DelayAsync(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
            }

            await HeartbeatLoopAsync(async beat => await PostHeartbeatAsync(http, beat, stoppingToken),
                heartbeatEvery, stoppingToken).ConfigureAwait(false);

            // _nodeId is cleared only when the lead asks this node to rejoin; loop around to do so.
        }
    }

    private async Task HeartbeatLoopAsync(
        Func<NodeHeartbeat, Task<NodeHeartbeatResponse?>> send,
        TimeSpan interval,
        CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested && _nodeId is not null)
        {
            // Keep reconciling even when this node's local runtimes are all up, so a peer that pushed the
            // config while this node was still down still gets its apps once this node catches up.
            KickReconcile(stoppingToken);

            // Built fresh on each pass, so load, sites and config version are current for every
            // beat.
            var beat = new NodeHeartbeat
            {
                NodeId            = _nodeId,
                Load              = SampleLoad(),
                ConfigVersion     = jc.Version,
                Sites             = jd.Describe(),
                DdbVersion        = ThisDdbVersion,
            };

            // A null response (a failed POST or an empty body) carries no commands; the loop just
            // waits and beats again.
            var response = await send(beat).ConfigureAwait(false);

            if (response is not null)
            {
                await ApplyCommandsAsync(response, stoppingToken).ConfigureAwait(false);
            }

            // Checked after the commands because a Rejoin clears _nodeId inside
            // ApplyCommandsAsync. Returning hands control back to the caller, which joins again.
            if (_nodeId is null)
            {
                return; // asked to rejoin
            }

            await DelayAsync(interval, stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task ApplyCommandsAsync(NodeHeartbeatResponse response, CancellationToken cancellationToken)
    {
        // Commands run in order and each is awaited, so a slow RestartSite or ApplyVersion delays
        // the next heartbeat. Commands listed after a Rejoin in the same response still run.
        foreach (var command in response.Commands)
        {
            switch (command.Kind)
            {
                case NodeCommandKind.Rejoin:
                    jl.LogWarning("Lead asked this node to rejoin.");
                    // Only the in-memory id is cleared. The identity file stays, so the next join
                    // still sends it as PreviousNodeId.
                    _nodeId = null;
                    break;

                // A RestartSite without a SiteId fails this guard and falls through to the default
                // branch.
                case NodeCommandKind.RestartSite when command.SiteId is not null:
                    await jd.RestartAsync(command.SiteId, cancellationToken).ConfigureAwait(false);
                    break;

                case NodeCommandKind.FlushAnalytics:
                    // Flush before switching this node away: whatever is still queued here would
                    // otherwise be written under the lead's strategy after the move.
                    jf.RequestFlush();
                    break;

                case NodeCommandKind.ApplyUpdate when command.Version is not null:
                    await ApplyUpdateAsync(command.Version, cancellationToken).ConfigureAwait(false);
                    break;

                // Known kinds that need no action on this node.
                case NodeCommandKind.StopSite:
                case NodeCommandKind.StartSite:
                case NodeCommandKind.RefreshConfig:
                    break;

                default:
                    jl.LogWarning("Ignoring unrecognised command {Kind}.", command.Kind);
                    break;
            }
        }
    }

    /// <summary>Fetches and stages the release the lead pointed at, then arms the swap and stops so the next start runs it.</summary>
    /// <remarks>
    /// A release that is already staged is reused, so a node asked a second time does not download it again.
    /// </remarks>
    private async Task ApplyUpdateAsync(string version, CancellationToken cancellationToken)
    {
        // Also covers a request for the release already running, so a repeated command does not
        // restart the node.
        if (!SrvVersion.IsNewer(version, ThisVersion))
        {
            jl.LogInformation("Asked to move to release {Version}, which is not newer than this one.", version);
            return;
        }

        var staged = ji.FindStaged(version);
        if (staged is null)
        {
            jl.LogInformation("Fetching release {Version}.", version);
            UpdateDownload? download = await jh
                .OpenAsync(version, RuntimeInformation.RuntimeIdentifier, cancellationToken)
                .ConfigureAwait(false);
            if (download is null)
            {
                jl.LogError("Release {Version} has nothing this node can run.", version);
                return;
            }

            // The download is disposed once staging finishes, before the swap is armed.
            await using (download.ConfigureAwait(false))
            {
                staged = await ji.StageAsync(download.Content, version, download.Hash, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // Without a staged tree and an armed swap there is nothing to restart into; stay on this release.
        if (staged is null || !ji.BeginSwap(staged, version))
        {
            return;
        }

        // Stopping the host cancels stoppingToken, which ends the heartbeat loop.
        jj.StopApplication();
    }

    private async Task EnsureEnrollmentAsync(HttpClient client, CancellationToken cancellationToken)
    {
        // Reuse the token this node was minted on its first run. Minting a new one each time the process
        // starts is what made every restart look like a node nobody had ever seen before.
        _enrollmentId = ReadPersistedEnrollmentId() ?? Guid.NewGuid().ToString("n");

        var request = new NodeEnrollRequest
        {
            Name         = jb.Name,
            Endpoint     = jb.AdvertisedEndpoint ?? new Uri($"http://{Environment.MachineName}:{jb.NodePort}"),
            Capacity     = ProbeCapacity(),
            EnrollmentId = _enrollmentId,
        };

        try
        {
            using var response = await client
                .PostAsJsonAsync("control/enroll", request, SrvJsonContext.Default.NodeEnrollRequest, cancellationToken)
                .ConfigureAwait(false);

            var answer = await response.Content
                .ReadFromJsonAsync(SrvJsonContext.Default.NodeEnrollResponse, cancellationToken)
                .ConfigureAwait(false);

            if (answer is null || string.IsNullOrWhiteSpace(answer.EnrollmentId))
            {
                return;
            }

            // The lead's token replaces the local one, so the lead decides which token is used
            // from here on.
            _enrollmentId = answer.EnrollmentId;
            PersistEnrollment(_enrollmentId, answer.AdminUrl);

            if (!string.IsNullOrWhiteSpace(answer.AdminUrl))
            {
                jl.LogInformation("This node is waiting to be added. Sign in at {AdminUrl}.", answer.AdminUrl);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Enrolling is best effort: a lead that predates it does not know the endpoint, and the join that
            // follows either confirms the admission already in place or registers this node just the same.
            // The token is remembered regardless, so the join that follows identifies this node consistently.
            PersistEnrollment(_enrollmentId, "");
            jl.LogDebug("Could not enroll with the lead yet: {Message}", ex.Message);
        }
    }

    private async Task<NodeJoinResponse?> TryJoinAsync(HttpClient client, CancellationToken cancellationToken)
    {
        var request = new NodeJoinRequest
        {
            Name           = jb.Name,
            JoinToken      = jb.JoinToken,
            Endpoint       = jb.AdvertisedEndpoint ?? new Uri($"http://{Environment.MachineName}:{jb.NodePort}"),
            Capacity       = ProbeCapacity(),
            PreviousNodeId = ReadPersistedIdentity(),
            EnrollmentId   = _enrollmentId,
            Version        = ThisVersion,
            DdbVersion     = ThisDdbVersion,
            Platform       = RuntimeInformation.RuntimeIdentifier,
        };

        try
        {
            using var response = await client
                .PostAsJsonAsync("control/join", request, SrvJsonContext.Default.NodeJoinRequest, cancellationToken)
                .ConfigureAwait(false);

            var admission = await response.Content
                .ReadFromJsonAsync(SrvJsonContext.Default.NodeJoinResponse, cancellationToken)
                .ConfigureAwait(false);
            return admission is null ? null : ControlDefaults.WithDefaults(admission);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // The lead may simply not be up yet. Retry rather than treating this as fatal — a node should
            // be able to start before the cluster it is meant to join.
            jl.LogWarning("Lead at {Lead} is not reachable yet: {Message}", jb.LeadEndpoint, ex.Message);
            return null;
        }
    }

    private async Task<NodeHeartbeatResponse?> PostHeartbeatAsync(
        HttpClient client,
        NodeHeartbeat beat,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client
                .PostAsJsonAsync("control/heartbeat", beat, SrvJsonContext.Default.NodeHeartbeat, cancellationToken)
                .ConfigureAwait(false);

            var answer = await response.Content
                .ReadFromJsonAsync(SrvJsonContext.Default.NodeHeartbeatResponse, cancellationToken)
                .ConfigureAwait(false);
            return answer is null ? null : ControlDefaults.WithDefaults(answer);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A missed heartbeat is already how the registry learns a node is gone; logging every one at a
            // higher level would only make a reconnecting node look like it is failing.
            jl.LogDebug("Heartbeat to lead failed: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs a reconcile off the calling thread, at most one at a time.
    /// </summary>
    /// <remarks>
    /// Two things converge the local site-set on <c>jc.Snapshot</c> — the subscription to
    /// <c>SnapshotApplied</c> and the heartbeat loop. Running the reconcile inline would let a slow
    /// bring-up — pulling an app's bundle and waiting for it to come up — park the heartbeat loop until it
    /// finished, and a node that goes silent past the liveness window is reaped by the registry.
    ///
    /// <para>Coalescing is deliberate. A kick that loses the race is simply dropped: the next heartbeat kicks
    /// again and picks up whatever snapshot is current then, so the snapshot delegate returns immediately
    /// rather than stacking up behind a reconcile that is already going.</para>
    /// </remarks>
    private void KickReconcile(CancellationToken stoppingToken)
    {
        // Version 0 or below means no snapshot has been applied yet, so there is nothing to
        // converge on. Only the caller that flips the flag from 0 to 1 goes on; every other kick
        // returns at once.
        if (jc.Version <= 0 || Interlocked.CompareExchange(ref _reconcileBusy, 1, 0) != 0)
        {
            return;
        }

        var snapshot = jc.Snapshot;
        // Any failure other than cancellation is logged inside, so the discarded task never ends
        // with an unobserved error.
        _ = ReconcileInBackgroundAsync(snapshot, stoppingToken);
    }

    private async Task ReconcileInBackgroundAsync(ConfigSnapshot snapshot, CancellationToken token)
    {
        try
        {
            await ReconcileSafelyAsync(snapshot, token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a reconcile that throws or is cancelled does not lock out
            // every later kick.
            Interlocked.Exchange(ref _reconcileBusy, 0);
        }
    }

    private async Task ReconcileSafelyAsync(ConfigSnapshot snapshot, CancellationToken token)
    {
        try
        {
            if (ReconcileOverride is not null)
            {
                await ReconcileOverride(snapshot, token).ConfigureAwait(false);
            }
            else
            {
                await jd.ReconcileAsync(snapshot, token).ConfigureAwait(false);
            }

            _reconciledVersion = snapshot.Version;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            jl.LogError(ex, "Reconciling configuration v{Version} failed.", snapshot.Version);
        }
    }

    private void AdoptIdentity(string nodeId, int runtimeId)
    {
        _nodeId = nodeId;
        jc.NodeId = nodeId;
        jc.NodeRuntimeId = runtimeId;
        PersistIdentity(nodeId);
    }

    private static NodeCapacity ProbeCapacity()
    {
        var processors = Environment.ProcessorCount;
        var memory     = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        // Example: 4 cores give 512 concurrent requests. 8 GiB gives 16 app slots at 512 MiB each,
        // and under 512 MiB still gives 1 slot.
        return new NodeCapacity
        {
            ProcessorCount  = processors,
            TotalMemoryBytes = memory,
            MaxConcurrency =
                Math.Max(64, processors * 128),
            ManagedAppSlots = Math.Max(1, (int)(memory / (512L * 1024 * 1024))),
        };
    }

    private NodeLoad SampleLoad() => jg.Sample(jf.Dropped);

    private string? ReadPersistedIdentity()
    {
        var path = jb.ResolveIdentityPath();
        try
        {
            // A missing file means null, and the node joins as new. Trim drops any trailing
            // newline a hand edit left.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>The enrollment token this node has already tried to cluster with, or <c>null</c> before its first run.</summary>
    private string? ReadPersistedEnrollmentId()
    {
        // Kept in StateDirectory, apart from the node identity file.
        var path = Path.Combine(jb.StateDirectory, "enrollment.json");
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var notice = System.Text.Json.JsonSerializer.Deserialize(
                File.ReadAllText(path), SrvJsonContext.Default.NodeEnrollmentNotice);

            // A blank token counts as none, so a fresh one is minted.
            return string.IsNullOrWhiteSpace(notice?.EnrollmentId) ? null : notice!.EnrollmentId;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private void PersistEnrollment(string enrollmentId, string adminUrl)
    {
        var path = Path.Combine(jb.StateDirectory, "enrollment.json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
                new NodeEnrollmentNotice { EnrollmentId = enrollmentId, AdminUrl = adminUrl ?? "" },
                SrvJsonContext.Default.NodeEnrollmentNotice));
        }
        catch (IOException ex)
        {
            jl.LogDebug(ex, "Could not persist enrollment notice.");
        }
    }

    private void PersistIdentity(string nodeId)
    {
        var path = jb.ResolveIdentityPath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Holds only the bare id, which ReadPersistedIdentity trims on read.
            File.WriteAllText(path, nodeId);
        }
        catch (IOException ex)
        {
            // Not fatal: the node still joins, it just will not be reused as a seat after a restart.
            jl.LogWarning(ex, "Could not persist node identity; a restart will join as a new node.");
        }
    }

    private static async Task DelayAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            // Cancellation is swallowed, so callers check the token themselves instead of
            // catching.
            await Task.Delay(delay, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }
}

/// <summary>Latency and in-flight gauges for this node, fed by the request pipeline and read on each heartbeat.</summary>
public sealed class NodeLoadTracker
{
    private readonly TimeProvider _clock;

    /// <summary>The latency gauge an idle node reports once nothing is arriving any more.</summary>
    /// <remarks>
    /// Without decay, a node sitting idle would keep the last gauge it was carrying indefinitely — a node
    /// nobody is using does not get faster on its own — so a brief burst of slow requests would leave it
    /// looking slow long after it went quiet.
    ///
    /// <para>The floor is what the gauge means at rest, so decaying towards it converges on the truth rather
    /// than inventing one.</para>
    /// </remarks>
    private const long DefaultLatencyMicros = 1000;

    private int _inFlight;

    /// <summary>EWMA of request latency in microseconds. Seeded at the default so an idle node reads neutral rather than fast.</summary>
    private long _ewmaMicros;

    private long _lastCpuTicks;
    private DateTimeOffset _lastCpuSample;

    public NodeLoadTracker(TimeProvider? clock = null)
    {
        // An idle node used to report its latency as 0, which read as the *fastest* node and pulled
        // weighted traffic onto it right when it was doing the least.
        _clock       = clock ?? TimeProvider.System;
        _ewmaMicros = DefaultLatencyMicros;
    }

    /// <summary>Requests being served right now.</summary>
    public int InFlight => Volatile.Read(ref _inFlight);

    /// <summary>Smoothed request latency in microseconds.</summary>
    public long EwmaLatencyMicros => Interlocked.Read(ref _ewmaMicros);

    /// <summary>Marks a request starting; the returned value is handed back to <see cref="End"/>.</summary>
    /// <remarks>A request is counted BEFORE it is forwarded: the point of the gauge is to tell the lead this
    /// node is busy, and counting after the body completes would make a node streaming a long response look idle.</remarks>
    public long Begin()
    {
        Interlocked.Increment(ref _inFlight);
        // Returns a Stopwatch timestamp, not a time. Every Begin must be paired with exactly one
        // End, or InFlight drifts.
        return Stopwatch.GetTimestamp();
    }

    /// <summary>Marks a request finished and, unless <paramref name="sample"/> is false, folds its duration into the EWMA.</summary>
    /// <param name="sample">False for requests whose duration says nothing about this node — long-lived connections.</param>
    public void End(long startTimestamp, double alpha = 0.2, bool sample = true)
    {
        // Decremented before the sample check, so unsampled requests still leave the in-flight
        // count.
        Interlocked.Decrement(ref _inFlight);

        if (!sample)
        {
            return;
        }

        var elapsedMicros = (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMicroseconds;

        // Floored at 1: a gauge of exactly 0 would read as the fastest possible node.
        long previous, next;
        do
        {
            previous = Interlocked.Read(ref _ewmaMicros);
            // Example with alpha 0.2: a previous value of 1000 and a request of 6000 give 0.8*1000
            // + 0.2*6000 = 2000. The loop retries if another End changed the value between the
            // read and the write.
            next = Math.Max(1, (long)((1 - alpha) * previous + alpha * elapsedMicros));
        }
        while (Interlocked.CompareExchange(ref _ewmaMicros, next, previous) != previous);
    }

    /// <summary>
    /// Lets the gauge drift back down while nothing is running.
    /// </summary>
    /// <remarks>
    /// It is deliberately called from the heartbeat rather than from <see cref="End"/>. Only a completed
    /// request moves the EWMA, so an idle node would otherwise keep whatever gauge its last request left.
    /// Decaying is the one case that has to be driven by the passage of time, so it hangs off the node's own
    /// heartbeat: busy nodes are left exactly where their traffic put them, and only a node that has gone
    /// idle ages back towards neutral.
    ///
    /// <para>The step is subtractive rather than a further blend towards the floor, because a blend can
    /// never arrive. It shrinks the remaining excess by a quarter each heartbeat, and once the excess is
    /// no more than a tenth of the floor it closes the rest in one step instead — so the tail always goes.</para>
    /// </remarks>
    private void DecayWhileIdle()
    {
        // Any running request means the node is not idle, so its gauge is left alone.
        if (InFlight > 0)
        {
            return;
        }

        long previous, next;
        do
        {
            previous = Interlocked.Read(ref _ewmaMicros);
            // Decay only ever pulls the gauge down to the floor. A gauge that End has left below
            // 1000 (down to 1) is left where it is.
            if (previous <= DefaultLatencyMicros)
            {
                return;
            }

            var excess = previous - DefaultLatencyMicros;
            // Example: 5000 has an excess of 4000 and steps to 4000. An excess of 3000 steps to
            // 3250. Once the excess is 100 or less, the gauge snaps to 1000.
            next = excess <= DefaultLatencyMicros / 10
                ? DefaultLatencyMicros
                : Math.Max(DefaultLatencyMicros, (long)(previous - excess * 0.25));
        }
        while (Interlocked.CompareExchange(ref _ewmaMicros, next, previous) != previous);
    }

    /// <summary>Builds the load report for the next heartbeat.</summary>
    public Abstractions.Nodes.NodeLoad Sample(long analyticsDropped)
    {
        // Decay runs once per Sample, that is once per heartbeat, so how fast it ages depends on
        // the heartbeat interval.
        DecayWhileIdle();

        var memory = GC.GetGCMemoryInfo();
        return new Abstractions.Nodes.NodeLoad
        {
            InFlight             = InFlight,
            EwmaLatencyMicros    = EwmaLatencyMicros,
            CpuPercent           = SampleCpuPercent(),
            AvailableMemoryBytes = Math.Max(0, memory.TotalAvailableMemoryBytes - GC.GetTotalMemory(forceFullCollection: false)),
            AnalyticsDropped     = analyticsDropped,
        };
    }

    /// <summary>Whole-process CPU use since the last sample, normalised so all cores read as 100%.</summary>
    private double SampleCpuPercent()
    {
        var now = _clock.GetUtcNow();
        try
        {
            TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
            var ticks = cpu.Ticks;

            var lastTicks = _lastCpuTicks;
            var lastSample = _lastCpuSample;
            // Stored before the first-sample check, so the second call has a baseline to diff
            // against.
            _lastCpuTicks = ticks;
            _lastCpuSample = now;

            // First sample has nothing to diff against.
            if (lastSample == default)
            {
                return 0;
            }

            cpu = now - lastSample;
            var wall = cpu.Ticks;
            // Zero or negative when the clock has not moved on or has gone backwards since the
            // last sample.
            if (wall <= 0)
            {
                return 0;
            }

            var busy = ticks - lastTicks;
            // Both values are in ticks. Example: 4 cores, 2 s of wall time and 4 s of CPU gives 4
            // / (2 * 4) = 50%.
            var percent = busy * 100.0 / (wall * Environment.ProcessorCount);
            return Math.Clamp(percent, 0, 100);
        }
        catch (PlatformNotSupportedException)
        {
            return 0;
        }
    }
}
