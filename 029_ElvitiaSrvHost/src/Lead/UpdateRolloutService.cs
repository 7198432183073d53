using System.Runtime.InteropServices;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Core.Membership;
using Elvitia.Srv.Host.Node;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// Rolls a new release out to the worker fleet and only then restarts the lead itself, so a bad build strands at most a
/// few nodes rather than the whole cluster.
/// </summary>
/// <remarks>
/// The rollout is a sequential pass over the stale nodes ordered by id, one at a time, each of which must prove it is back
/// serving what it served before; see <see cref="RolloutPlanner"/> for the pure decisions.
/// </remarks>
public sealed class UpdateRolloutService : BackgroundService
{
    /// <summary>
    /// Upper bound on waiting, after the drain, for sites that lost their cover during the drain.
    /// Once it passes, the update goes ahead anyway.
    /// </summary>
    private static readonly TimeSpan RecheckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound on waiting, before the drain, for the node's sites to be carried elsewhere. The
    /// node is still serving while this runs.
    /// </summary>
    private static readonly TimeSpan CoverageTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Upper bound on waiting for the drained node to come back on the new release before it is put
    /// back in rotation.
    /// </summary>
    private static readonly TimeSpan RejoinTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ApplyAbortedGrace = TimeSpan.FromSeconds(45);

    private readonly SrvOptions options;
    private readonly SrvRuntime runtime;
    private readonly NodeRegistry registry;
    private readonly IUpdateSource updates;
    private readonly IUpdateApplier applier;
    private readonly UpdateWake wake;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<UpdateRolloutService> logger;
    private readonly TimeProvider clock;

    public UpdateRolloutService(
        SrvOptions options, SrvRuntime runtime, NodeRegistry registry, IUpdateSource updates, IUpdateApplier applier,
        UpdateWake wake, IHostApplicationLifetime lifetime, ILogger<UpdateRolloutService> logger, TimeProvider? timeProvider = null)
    {
        this.options = options;
        this.runtime = runtime;
        this.registry = registry;
        this.updates = updates;
        this.applier = applier;
        this.wake = wake;
        this.lifetime = lifetime;
        this.logger = logger;
        // All delays and backoff timestamps go through this clock, so a substituted TimeProvider
        // controls every wait here.
        this.clock = timeProvider ?? TimeProvider.System;
        // Kept under the state directory so failure counts and backoff survive a lead restart.
        Attempts = new RolloutAttempts(Path.Combine(options.StateDirectory, "updates", "rollout-attempts.json"));
    }

    /// <summary>What has been tried per node and release, kept across restarts.</summary>
    internal RolloutAttempts Attempts { get; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RollAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Rolling out an update failed; will try again.");
            }

            try
            {
                await wake.WaitAsync(PollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown during the wait ends the loop quietly instead of surfacing as a
                // failure.
                break;
            }
        }
    }

    /// <summary>
    /// One pass of the rollout: take each stale node through drain, update and back in, sequentially and ordered by id,
    /// and restart onto a release only once every node runs it.
    /// </summary>
    internal async Task RollAsync(CancellationToken cancellationToken)
    {
        var current = await updates.CurrentAsync(cancellationToken).ConfigureAwait(false);
        if (current is null)
        {
            return;
        }

        // The attempt budget resets when either the release or the retry generation changes, so re-publishing the
        // same build can retry a release whose budget is spent.
        if (Attempts.Observe(current.Version, runtime.Snapshot.Cluster.RolloutRetryGeneration))
        {
            logger.LogInformation("Rollout attempts reset (release {Version}, retry generation {Generation}).", current.Version, runtime.Snapshot.Cluster.RolloutRetryGeneration);
        }

        var skipped = new List<string>();
        // Stale() sorts by id, but the planner also sees the pins, so the final order is whatever
        // RolloutPlanner.Order returns.
        foreach (var node in RolloutPlanner.Order(Stale(current.Version), registry.Pins))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A node that has failed this release too often is retried only at decaying intervals. Sitting it out never
            // counts as a failure.
            if (Attempts.InBackoff(node.Id, current.Version, clock.GetUtcNow()))
            {
                skipped.Add(node.Name);
                continue;
            }

            // One failed node ends the whole pass. Later nodes are not touched until the next
            // pass, so a bad build reaches at most one more node per pass.
            if (!await RollOneAsync(node, current.Version, cancellationToken).ConfigureAwait(false))
            {
                Attempts.RecordFailure(node.Id, current.Version, clock.GetUtcNow());
                logger.LogError(
                    "Stopping this pass of the rollout of {Version}: node {Node} did not come back on it (attempt {Attempt} of {Max}; after that it is skipped).",
                    current.Version, node.Name, Attempts.Failures(node.Id, current.Version), 3);
                return;
            }
        }

        if (skipped.Count > 0)
        {
            // The lead's own id is passed so that the lead running the release does not count as
            // proof.
            if (!RolloutPlanner.ProvenElsewhere(registry.Describe(), current.Version, runtime.NodeId))
            {
                // Nothing has run this release yet, so the lead is the only node that could. Updating it into a release no
                // worker will answer for is how a stuck fleet becomes an unreachable one.
                logger.LogError(
                    "Rollout of {Version} is stalled on {Nodes} and no node has taken it yet; the lead stays on its release. They are retried automatically with backoff.",
                    current.Version, string.Join(", ", skipped));
                return;
            }

            logger.LogError(
                "Rollout of {Version} skipped {Nodes} (each failed {Max}+ times; retried automatically with backoff). Other nodes run it, so the lead updates now.",
                current.Version, string.Join(", ", skipped), 3);
        }

        // allowSkipped lets the lead restart past nodes that are only in backoff. Without skipped
        // nodes, any stale node still blocks it.
        await RollSelfAsync(current.Version, allowSkipped: skipped.Count > 0, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Every node the newest release is provably ahead of, in the order they must be rolled.</summary>
    private List<NodeDescriptor> Stale(string version)
    {
        var stale = new List<NodeDescriptor>();
        foreach (var node in registry.Describe())
        {
            // Superseded nodes are never rolled and never block the lead.
            if (node.Health is NodeHealth.Departed)
            {
                continue;
            }

            if (SrvVersion.IsNewer(version, node.Version))
            {
                stale.Add(node);
                continue;
            }

            // Only a build stamp is proof the node can take the new release; a node on a hand-set string is left alone.
            if (!SrvVersion.IsStamp(node.Version))
            {
                logger.LogDebug(
                    "Leaving node {Node} alone: it reports version '{Version}', which is not a build stamp.",
                    node.Name, node.Version);
            }
        }

        // Ordinal comparison keeps the order independent of culture.
        stale.Sort(static (left, right) => string.CompareOrdinal(left.Id, right.Id));
        return stale;
    }

    /// <summary>
    /// Drain one node for an update and watch it come back: down, then back up on the released build with what it had
    /// before running again. A node that does not come back that way is put back in rotation rather than being left dark.
    /// </summary>
    private async Task<bool> RollOneAsync(NodeDescriptor node, string version, CancellationToken cancellationToken)
    {
        logger.LogInformation("Rolling node {Node} onto release {Version}.", node.Name, version);

        // A node that reports no platform is assumed to be win-x64.
        var rid = string.IsNullOrWhiteSpace(node.Platform) ? "win-x64" : node.Platform;

        // Only drain a node once the release it is about to install is actually available.
        await using (var download = await updates.OpenAsync(version, rid, cancellationToken).ConfigureAwait(false))
        {
            // The archive is only probed and then disposed. A missing archive counts as a failure
            // before anything is drained.
            if (download is null)
            {
                logger.LogError("Not draining {Node}: no archive for {Version}/{Rid}. The node stays in rotation.", node.Name, version, rid);
                return false;
            }
        }

        // Before draining for the release, wait for the cluster to be able to keep serving what the node serves now.
        // Waiting is free: the node is still in rotation.
        var uncovered = await RolloutPlanner.WaitForCoverageAsync(
            () => Uncovered(node.Id),
            CoverageTimeout, clock, Delay, cancellationToken).ConfigureAwait(false);
        // The coverage wait timed out with sites still single-homed. The rollout proceeds, and
        // those sites go dark during the restart.
        if (uncovered.Count > 0)
        {
            logger.LogWarning(
                "Node {Node} is the only node serving {Sites}; they will be unavailable while it restarts. Add a replica to make this invisible.",
                node.Name, string.Join(", ", uncovered));
        }

        var pinned = RolloutPlanner.PinnedTo(node.Id, registry.Pins);
        if (pinned.Count > 0)
        {
            logger.LogWarning("Node {Node} is the only home of pinned site(s) {Sites}; they are unavailable only while it restarts.", node.Name, string.Join(", ", pinned));
        }

        // What the node serves now, as the ground truth for whether it came back the same.
        var mustReturn = RolloutPlanner.ReadySites(registry.SitesOn(node.Id));

        // mustReturn was read above while the node was still in rotation, so it reflects what the
        // node served before the drain.
        registry.Drain(node.Id);
        // The recheck below only runs after this 15 s pause.
        await Delay(DrainGrace, cancellationToken).ConfigureAwait(false);

        // Sites that were already uncovered before the drain were warned about above; only wait for sites that lost
        // their cover during the drain.
        var accepted = new HashSet<string>(uncovered, StringComparer.Ordinal);
        // Sites already uncovered before the drain were accepted, so only newly uncovered ones can
        // trigger the 30 s recheck.
        if (RolloutPlanner.NewlyUncovered(Uncovered(node.Id), accepted).Count > 0)
        {
            await RolloutPlanner.WaitForCoverageAsync(
                () => RolloutPlanner.NewlyUncovered(Uncovered(node.Id), accepted),
                RecheckTimeout, clock, Delay, cancellationToken).ConfigureAwait(false);

            var dropped = RolloutPlanner.NewlyUncovered(Uncovered(node.Id), accepted);
            if (dropped.Count > 0)
            {
                logger.LogWarning(
                    "A node covering {Node} dropped during the drain; {Sites} will be briefly unavailable.",
                    node.Name, string.Join(", ", dropped));
            }
        }

        if (!registry.Enqueue(node.Id, new NodeCommand { Kind = NodeCommandKind.ApplyUpdate, Version = version }))
        {
            logger.LogWarning("Node {Node} left before it could be told to update.", node.Name);
            // Returning true records no failure and lets the pass move on to the next node.
            return true;
        }

        var outcome = await RolloutPlanner.WaitForRejoinAsync(
            () => registry.Describe().FirstOrDefault(n => string.Equals(n.Id, node.Id, StringComparison.Ordinal)),
            () => registry.SitesOn(node.Id),
            version,
            mustReturn,
            RejoinTimeout,
            ApplyAbortedGrace,
            clock,
            Delay,
            cancellationToken).ConfigureAwait(false);

        // Only Rejoined counts as success. SwapNeverStarted and every other outcome fall through
        // to Resume and a recorded failure.
        switch (outcome)
        {
            case RejoinOutcome.Rejoined:
                logger.LogInformation("Node {Node} is back on release {Version}.", node.Name, version);
                return true;

            case RejoinOutcome.SwapNeverStarted:
                logger.LogError(
                    "Node {Node} is still heartbeating its old release after ApplyUpdate {Target}; the swap did not start. Putting it back in rotation.",
                    node.Name, version);
                break;
        }

        registry.Resume(node.Id);
        return false;
    }

    /// <summary>The sites on <paramref name="nodeId"/> that no other node carries.</summary>
    private List<string> Uncovered(string nodeId)
    {
        return RolloutPlanner.UncoveredSites(
            nodeId, registry.Describe(), registry.SitesOn, registry.Pins);
    }

    /// <summary>Waits for <paramref name="delay"/> on this service's clock.</summary>
    private Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, clock, cancellationToken);

    /// <summary>
    /// Restarts this lead onto <paramref name="version"/> once no node in the cluster runs an older build, or once the
    /// nodes still behind are only being skipped while the release is proven elsewhere.
    /// </summary>
    private async Task RollSelfAsync(string version, bool allowSkipped, CancellationToken cancellationToken)
    {
        // Already on this release or newer, so there is nothing to do.
        if (!SrvVersion.IsNewer(version, runtime.BuildVersion))
        {
            return;
        }

        // A solo lead has no node to decline the release, so it stays out of this rollout.
        if (options.Role is NodeRole.Solo)
        {
            return;
        }

        // Stale() is recomputed here, so nodes that changed during the pass are seen.
        if (!allowSkipped && Stale(version).Count > 0)
        {
            return;
        }

        logger.LogWarning("Every node is on release {Version}; this lead will now restart onto it. Ingress is unavailable while it does.", version);

        // A build staged by an earlier pass is reused rather than downloaded again.
        var staged = applier.FindStaged(version);
        if (staged is null)
        {
            // Uses the lead's own runtime identifier, not a node's platform.
            var download = await updates.OpenAsync(version, RuntimeInformation.RuntimeIdentifier, cancellationToken).ConfigureAwait(false);
            if (download is null)
            {
                logger.LogError("Release {Version} has nothing this lead can run.", version);
                return;
            }

            await using (download.ConfigureAwait(false))
            {
                staged = await applier.StageAsync(download.Content, version, download.Hash, cancellationToken).ConfigureAwait(false);
            }
        }

        // The application is only stopped once the swap has begun. Otherwise the lead keeps
        // running and a later pass tries again.
        if (staged is not null && applier.BeginSwap(staged, version))
        {
            lifetime.StopApplication();
        }
    }
}
