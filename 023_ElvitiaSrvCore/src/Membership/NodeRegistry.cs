using System.Collections.Concurrent;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Core.Balancing;

namespace Elvitia.Srv.Core.Membership;

/// <summary>
/// The membership table on the lead. It owns the current target configuration and the invariant
/// that makes the hot path free: <b>the eligible set is a pre-built snapshot, published with an
/// atomic reference swap</b>. What routing reads is that snapshot — a pointer — so it never takes a
/// lock and never allocates.
///
/// The rule, to be stated once and never violated: <b>anything that mutates shared routing state either
/// runs on the lead's single control loop, or builds an immutable snapshot and swaps it atomically.</b>
/// Heartbeats, joins, and drains update per-node fields, and rebuild the eligible snapshot only when
/// membership or health actually changes — a deliberately cold event.
///
/// Node identity has two parts and they must not be confused: a <b>durable</b> NodeId (a GUID that
/// survives a process restart, persisted on the node) and a <b>per-lead-term</b> RuntimeId (what the
/// balancers hash on). See <see cref="Join"/>.
/// </summary>
public sealed class NodeRegistry(ClusterSettings? settings = null, TimeProvider? clock = null)
{
    /// <summary>
    /// Every age and join time comes from this provider, so a test can drive Sweep by advancing a
    /// fake clock instead of waiting.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private ClusterSettings _settings = settings ?? ClusterSettings.Default;
    /// <summary>
    /// Keyed by durable NodeId with ordinal comparison. Entries are mutated in place, so the
    /// dictionary guards membership only, not the fields of each entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, NodeEntry> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept apart from _nodes and never pruned by Remove. A removed node that comes back is handed
    /// its old runtime id, and its id still counts as proof of earlier admission in IsAdmitted.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _runtimeIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented before use, so the first minted runtime id is 1. AdoptRuntimeIds relies on zero
    /// and below never being a real id.
    /// </summary>
    private int _nextRuntimeId;
    /// <summary>
    /// Serialises snapshot rebuilds only, so two publishes cannot interleave their list building.
    /// The read path never takes it.
    /// </summary>
    private readonly object _publishLock = new();

    /// <summary>Enrollment ids an administrator has approved; read lock-free.</summary>
    private readonly ConcurrentDictionary<string, byte> _approvedEnrollments = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts empty, so routing sees no candidates until a heartbeat turns a joined node Healthy
    /// and publishes.
    /// </summary>
    private NodeState[] _eligible = [];

    /// <summary>Replaced wholesale (an immutable snapshot), read lock-free on the control loop.</summary>
    private IReadOnlyDictionary<string, string> _activeReleases = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Maps site id to trimmed pinned node id. It is replaced whole by ApplyActiveReleases and
    /// never edited.
    /// </summary>
    private Dictionary<string, string> _pins = new(StringComparer.Ordinal);

    /// <summary>
    /// The lead's rollout progress for its busiest resident, layered over that node's relayed status by
    /// <see cref="StatusFor"/>. Null until the lead hosts a site; it is a reference swap, read with
    /// <c>Volatile</c>.
    /// </summary>
    private SiteRuntimeStatus? _leadOverlay;

    /// <summary>
    /// Last write wins. StatusFor uses it only when the site id matches and it carries an error.
    /// </summary>
    public void OverlayLeadStatus(SiteRuntimeStatus status) => Volatile.Write(ref _leadOverlay, status);

    /// <summary>
    /// The eligible set — the one thing routing reads. It is a <b>snapshot</b>: a reference every reader
    /// already holds can never change underneath it, because the next update installs a new array rather
    /// than touching this one. That, not atomicity, is what keeps the hot path allocation-free.
    /// </summary>
    public IReadOnlyList<NodeState> Eligible => _eligible;

    /// <summary>The count of <i>tracked</i> nodes, eligible or not — for status and tests, not routing.</summary>
    public int Count => _nodes.Count;

    /// <summary>
    /// Raised when the membership loop publishes a fresh snapshot, so the one owner of cluster state can
    /// reconcile its durable mirror (<c>SqliteClusterCatalog.ReconcileNodes</c>). It fires
    /// O(publishes), never per request, and it is subscribed rather than awaited here so the routing
    /// layer stays free of any persistence dependency.
    /// </summary>
    public event Action? MembershipChanged;

    /// <summary>
    /// Whether <paramref name="enrollmentId"/> has been approved by an administrator — the durable record
    /// that survives a restart, and the admission path for a node the administrator pre-adds without ever
    /// learning a join token. Lock-free.
    /// </summary>
    public bool IsEnrollmentApproved(string enrollmentId) =>
        !string.IsNullOrWhiteSpace(enrollmentId) && _approvedEnrollments.ContainsKey(enrollmentId);

    /// <summary>The approved enrollment ids, for control surfaces that want to show the roster.</summary>
    public IReadOnlyList<string> ApprovedEnrollmentIds => [.. _approvedEnrollments.Keys];

    /// <summary>
    /// Adopts settings loaded under the lead's singleton lock and adds their approved enrollment ids. This
    /// only ever adds — once settings say an id is approved it stays approved — so it is safe against the
    /// concurrent admitter writing straight into the same concurrent set.
    /// </summary>
    public void ApplySettings(ClusterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Swapped before the enrollment merge. A new HeartbeatInterval or miss threshold takes
        // effect on the next Sweep, while approved ids are only ever added.
        _settings = settings;
        ApplyApprovedEnrollments(settings.ApprovedEnrollmentIds);
    }

    /// <summary>
    /// Recomputes which bundle each site is <i>expected</i> to run — the active release per policy — and the
    /// per-site pins, from sites loaded off the durable record. Called when an activation lands and when
    /// settings are (re)loaded under the singleton lock. A reference swap: readers see one complete map.
    /// </summary>
    public void ApplyActiveReleases(IEnumerable<Site> sites)
    {
        ArgumentNullException.ThrowIfNull(sites);
        var releases = new Dictionary<string, string>(StringComparer.Ordinal);
        var pins = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var site in sites)
        {
            // Blank pins are dropped. A site listed twice keeps its last entry.
            if (!string.IsNullOrWhiteSpace(site.Policy.PinnedNodeId))
                pins[site.Id] = site.Policy.PinnedNodeId!.Trim();

            // A site with no active bundle is left out, so StaleSites later looks it up and gets a
            // null expected id.
            var active = SiteRelease.ActiveBundleId(site);
            if (active is not null)
                releases[site.Id] = active;
        }

        // Both maps are fully built before either is written. A reader between these two writes
        // can still see new releases with the previous pins.
        Volatile.Write(ref _activeReleases, releases);
        Volatile.Write(ref _pins, pins);

        // Inputs changed; a node's computed stale set may too. Recompute (cheap, O(nodes x sites)).
        foreach (var node in _nodes.Values)
            node.State.StaleSites = StaleSites(node.Sites, releases);
    }

    /// <summary>
    /// Adds the ids of <paramref name="enrollmentIds"/> an administrator has approved, from a settings
    /// reload. A merge into the existing concurrent set: a concurrent admitter cannot have its entry
    /// clobbered, because this is only ever asked to <i>add</i> ids the settings say are approved.
    /// </summary>
    public void ApplyApprovedEnrollments(IEnumerable<string> enrollmentIds)
    {
        ArgumentNullException.ThrowIfNull(enrollmentIds);
        // Blank ids are skipped. The byte value is unused; the dictionary serves as a concurrent
        // set.
        foreach (var id in enrollmentIds)
            if (!string.IsNullOrWhiteSpace(id)) _approvedEnrollments[id] = 0;
    }

    // ------------------------------------------------------------------------------------- failover

    /// <summary>
    /// Adopts runtime ids a node presented on re-join, <b>wholesale</b>, when this lead learned them from
    /// reality rather than itself.
    ///
    /// Every running replica hashes with the incumbent's id, which is placement truth; a promoted standby
    /// that did not adopt them would fail over onto a hash no replica honours — the lead handoff perturbing
    /// placement it exists to preserve. <c>TryAdd</c> could not do this, because the ids are not new to a
    /// warm standby that read them from the database's mirror. They are adopted for nodes this lead
    /// <i>has</i> seen, unconditionally.
    /// </summary>
    public int AdoptRuntimeIds(IReadOnlyDictionary<string, int> aliases)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        var changed = 0;
        foreach (var (nodeId, runtimeId) in aliases)
        {
            // Zero or negative ids are ignored, so an alias without a real id cannot overwrite a
            // node's runtime id.
            if (runtimeId <= 0) continue;
            // Unknown nodes are skipped rather than created, and an id already in place is not
            // counted. The return value is the number of ids actually changed.
            if (!_nodes.TryGetValue(nodeId, out var entry) || entry.State.RuntimeId == runtimeId) continue;
            // The same NodeState object sits in the published snapshot, so routing sees the
            // adopted id without a Publish.
            entry.State.RuntimeId = runtimeId;
            // Also updates the join map, so a later rejoin of this node is handed the adopted id
            // instead of one minted here.
            _runtimeIds[nodeId] = runtimeId;
            changed++;
        }
        return changed;
    }

    // ------------------------------------------------------------------------------------- membership

    /// <summary>
    /// Admits a node. This is the whole of the rejoin problem, solved here and nowhere else.
    ///
    /// <para><b>Identity.</b> A node's durable id is preserved across a restart when it presents the one it
    /// was assigned (<see cref="NodeJoinRequest.PreviousNodeId"/>), rather than minting a fresh forever-new
    /// node on every reconnect — which is what would otherwise fill the registry with dead entries.</para>
    ///
    /// <para><b>Runtime id continuity.</b> A <i>new</i> durable id is the only thing that earns a fresh
    /// runtime id, because a new id has never been on the ring. Everything else — a rejoin, a lead
    /// transition rehydrating from the durable mirror, a standby replaying snapshots and deltas — keeps
    /// the id it already has, so no replica's hash ever changes from one of those.</para>
    ///
    /// <para>The node-facing id (GUID) and the balancer-facing id (small int) are separate namespaces.
    /// Give them the same name, share one counter, and a ring of node GUIDs is handed to routing keyed by
    /// the wrong integers.</para>
    /// </summary>
    public NodeJoinResponse Join(NodeJoinRequest request, string expectedJoinToken, long configVersion)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Admission first, because nothing after it is safe to run for an unauthorised node — a join
        // effectively admits the caller into the cluster. A node presenting neither an approved enrollment
        // id, nor an id it was previously assigned, nor a valid token, is not admitted. When it presented
        // an enrollment id, the reason names it so an administrator can add it.
        if (!IsAdmitted(request, expectedJoinToken))
        {
            // Only the wording differs; both branches refuse.
            var waiting = !string.IsNullOrWhiteSpace(request.EnrollmentId);
            return new NodeJoinResponse
            {
                Accepted = false,
                Reason = waiting
                    ? $"Waiting for an administrator to sign in and add this node (enrollment {request.EnrollmentId})."
                    : "This node has not been added to the cluster.",
            };
        }

        // A presented id is reused verbatim. A fresh one is a GUID in 32 hex digits without
        // dashes.
        var nodeId = string.IsNullOrWhiteSpace(request.PreviousNodeId) ? Guid.NewGuid().ToString("n") : request.PreviousNodeId;
        // Under a race the factory can run more than once and skip a counter value, but only one
        // id is stored per node.
        var runtimeId = _runtimeIds.GetOrAdd(nodeId, _ => Interlocked.Increment(ref _nextRuntimeId));
        var now = _clock.GetUtcNow();

        // An existing entry keeps its NodeState, so its runtime id, JoinedUtc, in-flight count and
        // latency estimate all survive. Only the endpoint is refreshed.
        var entry = _nodes.AddOrUpdate(
            nodeId,
            _ => new NodeEntry(new NodeState(nodeId, runtimeId, request.Endpoint), now),
            (_, existing) => { existing.State.Endpoint = request.Endpoint; return existing; });

        entry.Name = request.Name;
        entry.Capacity = request.Capacity;
        entry.Version = request.Version;
        entry.DdbVersion = request.DdbVersion;
        entry.Platform = request.Platform;
        // Setting LastSeenUtc to now makes the node's age zero, so Sweep counts misses from this
        // join.
        entry.LastSeenUtc = now;
        entry.MissedHeartbeats = 0;

        // A (re)joining node starts out unknown; its first heartbeat on the current config makes it healthy.
        entry.State.Health = NodeHealth.Joining;
        // Zero or less means unbounded to CanAccept.
        entry.State.MaxConcurrency = request.Capacity.MaxConcurrency;

        // Health was just forced to Unknown, even for a draining node. This publish takes the node
        // out of the eligible set until its first qualifying heartbeat.
        Publish();
        return new NodeJoinResponse
        {
            Accepted = true,
            NodeId = nodeId,
            RuntimeId = runtimeId,
            ConfigVersion = configVersion,
            HeartbeatInterval = _settings.HeartbeatInterval,
        };
    }

    /// <summary>
    /// Applies a heartbeat and returns queued commands.
    ///
    /// Health <b>and published load</b> both move here, and this is the point: load is the one signal a
    /// node can produce with <i>no call on the lead's hot path</i> — it measured the node locally, in
    /// memory, concurrently with its in-flight requests, and now arrives on this cold path. The latency
    /// figure the peer ordering reads is therefore seeded from the node's own report on the heartbeat
    /// interval.
    ///
    /// <para>A report for a node the lead does not know answers with <see cref="NodeCommandKind.Rejoin"/>,
    /// because a heartbeat is also how a successor lead re-learns the fleet: a node that vanished with the
    /// outgoing lead is, from the new lead's chair, indistinguishable from one that crashed. Without this a
    /// promoted standby would route to no one until every node happened to rejoin on its own.</para>
    /// </summary>
    public NodeHeartbeatResponse Heartbeat(NodeHeartbeat heartbeat, long configVersion)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);

        if (!_nodes.TryGetValue(heartbeat.NodeId, out var entry))
        {
            return new NodeHeartbeatResponse
            {
                ConfigVersion = configVersion,
                Commands = [new NodeCommand { Kind = NodeCommandKind.Rejoin }],
            };
        }

        entry.LastSeenUtc = _clock.GetUtcNow();
        entry.MissedHeartbeats = 0;
        entry.Load = heartbeat.Load;
        entry.ConfigVersion = heartbeat.ConfigVersion;
        // Replaced wholesale each report. An empty report clears every relayed site and both
        // derived sets.
        entry.Sites = heartbeat.Sites;
        // A report without a DdbVersion keeps the one from join.
        if (heartbeat.DdbVersion is not null) entry.DdbVersion = heartbeat.DdbVersion;

        // A report without a latency figure leaves the estimate alone rather than zeroing it — 0 would read
        // as the fastest node there is.
        entry.State.UnavailableSites = UnavailableSites(heartbeat.Sites);
        entry.State.StaleSites = StaleSites(heartbeat.Sites, Volatile.Read(ref _activeReleases));
        if (heartbeat.Load.EwmaLatencyMicros > 0)
            entry.State.SeedLatencyEstimate(heartbeat.Load.EwmaLatencyMicros);

        // Heartbeats never take a node out of Draining. Resume, a rejoin, or Sweep's unhealthy
        // threshold can.
        if (entry.State.Health != NodeHealth.Draining)
        {
            var wasUsable = entry.State.Health == NodeHealth.Ready;
            var healthy = heartbeat.ConfigVersion >= configVersion || heartbeat.ConfigVersion > 0;
            // A qualifying heartbeat also lifts a Degraded or Unhealthy node straight back to
            // Healthy.
            entry.State.Health = healthy ? NodeHealth.Ready : NodeHealth.Joining;
            // Only a move into or out of Healthy republishes. Degraded to Unknown leaves the
            // snapshot unchanged.
            if (wasUsable != healthy) Publish();
        }

        var commands = new List<NodeCommand>();
        // PushConfig is added before the queued commands, so it always comes first in the
        // response.
        if (heartbeat.ConfigVersion < configVersion)
            commands.Add(new NodeCommand { Kind = NodeCommandKind.RefreshConfig });
        // Drains the whole queue. A command enqueued concurrently lands in this response or the
        // next one.
        while (entry.Pending.TryDequeue(out var pending))
            commands.Add(pending);

        return new NodeHeartbeatResponse { ConfigVersion = configVersion, Commands = commands };
    }

    /// <summary>
    /// Queues a command for a node. The response side of the shape heartbeats introduced: the cluster
    /// always sends commands in the <i>response</i>, never as a request, because the lead cannot open
    /// connections inward.
    /// </summary>
    public bool Enqueue(string nodeId, NodeCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // An unknown node returns false and the command is dropped. Commands still queued when a
        // node is removed go with its entry.
        if (!_nodes.TryGetValue(nodeId, out var entry)) return false;
        entry.Pending.Enqueue(command);
        return true;
    }

    /// <summary>
    /// Ages out nodes that have stopped heartbeating, and publishes a fresh eligible snapshot when any
    /// node's health changed. Called from a background loop, never from a request.
    /// </summary>
    public int Sweep()
    {
        var now = _clock.GetUtcNow();
        // Read once per sweep, so a concurrent ApplySettings affects the next sweep, not half of
        // this one.
        var interval = _settings.HeartbeatInterval;
        var changed = 0;

        foreach (var entry in _nodes.Values)
        {
            // Unhealthy nodes are neither decayed nor re-aged. Only a heartbeat or a rejoin brings
            // them back.
            if (entry.State.Health == NodeHealth.Unhealthy) continue; // already written off

            // An idle node delivers no latency reports, so its current estimate would just stay at whatever
            // spiked last time — a stale ballast that repels new work from exactly the node that is now
            // therefore the best choice. Decay it back toward the default while it is doing nothing, by a
            // rate that needs no clock at all so it is deterministic in tests.
            entry.State.DecayIdleEstimate();

            // Loss is read off the report's AGE, not off a miss counter decremented here. Measuring it needs
            // no bookkeeping over fleet state and cannot go stale: a node is degraded after the configured
            // number of missed intervals and unhealthy after four times that many.
            var age = now - entry.LastSeenUtc;
            // Whole intervals elapsed, floored. With a 10 s interval an age of 29 s gives 2
            // misses. A zero interval disables aging altogether.
            var missed = interval > TimeSpan.Zero ? (int)(age.Ticks / interval.Ticks) : 0;
            entry.MissedHeartbeats = missed;
            // With a threshold of 3, a node goes Degraded at 3 missed intervals and Unhealthy at
            // 12. Draining nodes reach Unhealthy too.
            if (missed >= _settings.HeartbeatMissesBeforeUnhealthy * 4)
            {
                if (entry.State.Health != NodeHealth.Unhealthy)
                {
                    entry.State.Health = NodeHealth.Unhealthy;
                    changed++;
                }
            }
            else if (missed >= _settings.HeartbeatMissesBeforeUnhealthy
                && entry.State.Health is NodeHealth.Joining or NodeHealth.Ready)
            {
                // Draining and already Degraded nodes are not touched here. A draining node
                // therefore stays published until the unhealthy threshold.
                entry.State.Health = NodeHealth.Degraded;
                changed++;
            }
        }

        if (changed > 0) Publish();
        return changed;
    }

    /// <summary>
    /// Moves a node to <see cref="NodeHealth.Draining"/>. The transition itself is the whole subtlety:
    /// the node stops accepting <b>new</b> requests, but the requests already in flight on it are
    /// unaffected, because their substream is already negotiated (<c>docs/concepts/scaling-out.md</c>).
    /// That distinction is what lets drain be zero-downtime.
    ///
    /// The <b>caller's</b> job, not this method's, is to then wait out its own in-flight count on the node
    /// before reporting it drained.
    /// </summary>
    public bool Drain(string nodeId)
    {
        if (!_nodes.TryGetValue(nodeId, out var entry)) return false;
        // Draining stays in the snapshot, but CanAccept rejects it because it is not Healthy.
        // Republishes even if the node was already draining.
        entry.State.Health = NodeHealth.Draining;
        Publish();
        return true;
    }

    /// <summary>Undoes <see cref="Drain"/> only. A node that was unhealthy is unhealthy for a reason.</summary>
    public bool Resume(string nodeId)
    {
        if (!_nodes.TryGetValue(nodeId, out var entry) || entry.State.Health != NodeHealth.Draining)
            return false;

        // Back to Unknown, not Healthy, so the node returns to routing only after its next
        // heartbeat.
        entry.State.Health = NodeHealth.Joining;
        Publish();
        return true;
    }

    public bool Remove(string nodeId)
    {
        // A removed node that still heartbeats is told to Rejoin, and its retained runtime id lets
        // IsAdmitted take it back without a token.
        if (!_nodes.TryRemove(nodeId, out _)) return false;
        // The runtime id is deliberately kept, not recycled: another node hashing onto it while this
        // node's outstanding round-trips are still in flight would be corruption for no gain.
        Publish();
        return true;
    }

    /// <summary>The live state for a node, or null. For diagnostics, not for routing.</summary>
    public NodeState? Find(string nodeId)
        => _nodes.TryGetValue(nodeId, out var entry) ? entry.State : null;

    /// <summary>Describes the current membership, for status and the control site. Not hot-path.</summary>
    public IReadOnlyList<NodeDescriptor> Describe()
    {
        var result = new List<NodeDescriptor>(_nodes.Count);
        foreach (var entry in _nodes.Values)
        {
            result.Add(new NodeDescriptor
            {
                Id = entry.State.Id,
                RuntimeId = entry.State.RuntimeId,
                Name = entry.Name ?? entry.State.Id,
                Endpoint = entry.State.Endpoint,
                Role = NodeRole.Node,
                Health = entry.State.Health,
                Capacity = entry.Capacity,
                Load = entry.Load,
                ConfigVersion = entry.ConfigVersion,
                Version = entry.Version,
                DdbVersion = entry.DdbVersion,
                Platform = entry.Platform,
                JoinedUtc = entry.JoinedUtc,
                LastSeenUtc = entry.LastSeenUtc,
                StaleSites = DescribeStale(entry.Sites, Volatile.Read(ref _activeReleases)),
            });
        }
        // Name falls back to the node id, so unnamed nodes sort by id. Ordinal, so uppercase sorts
        // before lowercase.
        result.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        return result;
    }

    /// <summary>
    /// Each site's serving status across the fleet: every relayed entry for <paramref name="siteId"/>, in
    /// membership order. Cold path — behind the console's detail and rollout readers, which swap every few
    /// seconds. A site served by one node yields one entry; a horizontal site yields one per serving peer.
    /// </summary>
    public IReadOnlyList<SiteRuntimeStatus> StatusFor(string siteId)
    {
        var result = new List<SiteRuntimeStatus>();
        foreach (var entry in _nodes.Values)
        {
            foreach (var status in entry.Sites)
                if (string.Equals(status.SiteId, siteId, StringComparison.Ordinal)) result.Add(status);
        }

        var overlay = Volatile.Read(ref _leadOverlay);
        if (overlay is not null && string.Equals(overlay.SiteId, siteId, StringComparison.Ordinal)
            && overlay.LastError is not null)
        {
            // The overlay applies only when it carries an error. With no relayed entry it stands
            // alone; otherwise it is folded into the first entry in enumeration order. A Canarying
            // entry becomes Faulted, and other phases are kept.
            if (result.Count == 0) result.Add(overlay);
            else result[0] = result[0] with
            {
                LastError = overlay.LastError,
                Phase = result[0].Phase == WorkloadPhase.Canarying ? WorkloadPhase.Failed : result[0].Phase,
            };
        }

        return result;
    }

    /// <summary>The current pins, for the control surface to log changes against. One immutable map.</summary>
    public IReadOnlyDictionary<string, string> Pins => Volatile.Read(ref _pins);

    /// <summary>The sites a node is relaying now — one for a replica pool, several for a sharded site.</summary>
    public IReadOnlyList<SiteRuntimeStatus> SitesOn(string nodeId)
        => _nodes.TryGetValue(nodeId, out var entry)
            ? entry.Sites
            : [];

    /// <summary>
    /// The sites a node cannot serve <b>new</b> work for right now. Null — so a node that never reports
    /// any site loses nothing — unless the relay says something is wrong.
    ///
    /// <see cref="WorkloadPhase.Canarying"/> is the one phase besides Ready that is <i>not</i> unavailable:
    /// a gated rollout serves its admitted callers, and excluding the node from everyone would stop the very
    /// callers the gate exists for from ever meeting it.
    /// </summary>
    private static IReadOnlySet<string>? UnavailableSites(IReadOnlyList<SiteRuntimeStatus> sites)
    {
        HashSet<string>? unavailable = null;
        foreach (var site in sites)
        {
            // A site reported twice is unavailable if any of its reports is.
            if (site.Phase is WorkloadPhase.Ready or WorkloadPhase.Canarying) continue;
            (unavailable ??= new(StringComparer.Ordinal)).Add(site.SiteId);
        }
        // Null when nothing is blocked, which CanAcceptSite reads as every site allowed.
        return unavailable;
    }

    /// <summary>
    /// The sites whose relayed serving bundle differs from the bundle their release expects — the signal a
    /// rollout acts on.
    /// </summary>
    private static IReadOnlySet<string>? StaleSites(
        IReadOnlyList<SiteRuntimeStatus> sites, IReadOnlyDictionary<string, string> active)
    {
        HashSet<string>? stale = null;
        foreach (var site in sites)
        {
            // A site missing from the active map passes null as expected. Whether that counts as
            // stale is SiteRelease.IsStale's rule.
            active.TryGetValue(site.SiteId, out var expected);
            if (!SiteRelease.IsStale(expected, site.ServingBundleId)) continue;

            (stale ??= new(StringComparer.Ordinal)).Add(site.SiteId);
        }
        return stale;
    }

    private static IReadOnlyList<StaleSiteRelease> DescribeStale(
        IReadOnlyList<SiteRuntimeStatus> sites, IReadOnlyDictionary<string, string> active)
    {
        List<StaleSiteRelease>? stale = null;
        foreach (var site in sites)
        {
            active.TryGetValue(site.SiteId, out var expected);
            if (!SiteRelease.IsStale(expected, site.ServingBundleId)) continue;

            (stale ??= []).Add(new StaleSiteRelease
            {
                SiteId = site.SiteId,
                ServingBundleId = site.ServingBundleId,
                ActiveBundleId = expected,
            });
        }
        // Describe always gets a list, never null.
        return stale ?? new List<StaleSiteRelease>();
    }

    // ---------------------------------------------------------------------------------- internals

    /// <summary>
    /// Rebuilds and publishes the eligible snapshot. Called <i>cold</i>, only when membership actually
    /// changes. O(nodes), which is exactly what keeps the hot path free.
    /// </summary>
    private void Publish()
    {
        lock (_publishLock)
        {
            var list = new List<NodeState>(_nodes.Count);
            foreach (var entry in _nodes.Values)
            {
                // Read once, so one entry's eligibility is decided from one value even if a
                // heartbeat writes concurrently.
                var health = entry.State.Health;
                // Healthy and draining nodes are published; CanAccept is what keeps new work off a
                // draining one.
                if (health is NodeHealth.Ready or NodeHealth.Draining)
                    list.Add(entry.State);
            }
            // Always a new array. Readers holding the previous one keep a consistent view.
            Volatile.Write(ref _eligible, list.ToArray());
        }

        // Raised outside the lock and synchronously on the caller's thread, including inside Join,
        // Heartbeat, Drain and Sweep.
        MembershipChanged?.Invoke();
    }

    /// <summary>
    /// Decides whether a joining node is admitted to the cluster's control plane. Three independent paths,
    /// checked in this order:
    /// <list type="number">
    /// <item>An administrator pre-added its enrollment id via <c>elvitia-node-add</c>, which is how a node
    /// that was never granted a token gets in.</item>
    /// <item>It presented an id it was previously assigned (a rejoin across restart or lead transition).
    /// Knowing that id <i>is</i> the proof it belongs — only a node that was admitted ever received it.</item>
    /// <item>It presented a correct join token (the legacy shared-secret path).</item>
    /// </list>
    /// Pure over <c>_nodes</c>/<c>_runtimeIds</c>/<c>_approvedEnrollments</c> and the expected token, so no
    /// lock is taken. The token comparison is fixed-time, and an empty token admits no one.
    /// </summary>
    private bool IsAdmitted(NodeJoinRequest request, string expectedJoinToken)
    {
        // A node may present the enrollment id of an administrator pre-add it was never given a join
        // token for.
        if (!string.IsNullOrWhiteSpace(request.EnrollmentId)
            && _approvedEnrollments.ContainsKey(request.EnrollmentId))
        {
            // Checked first, so an approved enrollment admits a node even with a wrong or missing
            // token.
            return true;
        }

        // A node may rejoin by presenting an id this lead assigned it. Knowing that id is the proof it
        // belongs here — only a node that was admitted ever received one.
        if (!string.IsNullOrWhiteSpace(request.PreviousNodeId)
            && (_nodes.ContainsKey(request.PreviousNodeId) || _runtimeIds.ContainsKey(request.PreviousNodeId)))
        {
            // Matches removed nodes too, because _runtimeIds is never pruned.
            return true;
        }

        return IsValidJoinToken(request.JoinToken, expectedJoinToken);
    }

    /// <summary>
    /// Fixed-time comparison so a wrong token cannot be brute-forced a byte at a time off the join timing;
    /// an empty presented or expected token is never valid. (The authenticated handshake.)
    /// </summary>
    private static bool IsValidJoinToken(string? presented, string expected)
    {
        // An empty expected token admits no one, so clearing the configured token shuts the token
        // path rather than opening it.
        if (string.IsNullOrEmpty(presented) || string.IsNullOrEmpty(expected))
            return false;
        // Compared as UTF-8 bytes, so strings that differ only in Unicode normalisation are
        // different tokens.
        var presentedBytes = System.Text.Encoding.UTF8.GetBytes(presented);
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(presentedBytes, expectedBytes);
    }

    /// <summary>Lead-private bookkeeping, never exposed — <see cref="NodeDescriptor"/> is the public view.</summary>
    private sealed class NodeEntry(NodeState state, DateTimeOffset joinedUtc)
    {
        public NodeState State { get; } = state;
        public DateTimeOffset JoinedUtc { get; } = joinedUtc;
        /// <summary>
        /// Starts at join time, so a node that never heartbeats ages from its join.
        /// </summary>
        public DateTimeOffset LastSeenUtc { get; set; } = joinedUtc;
        public string? Name { get; set; }
        public string? Version { get; set; }
        public string? DdbVersion { get; set; }
        public string? Platform { get; set; }
        /// <summary>
        /// These defaults stand until the first join sets Capacity and the first heartbeat sets
        /// Load.
        /// </summary>
        public NodeCapacity Capacity { get; set; } = NodeCapacity.Unknown;
        public NodeLoad Load { get; set; } = NodeLoad.Idle;
        public long ConfigVersion { get; set; }
        public int MissedHeartbeats { get; set; }
        public IReadOnlyList<SiteRuntimeStatus> Sites { get; set; } = [];
        public ConcurrentQueue<NodeCommand> Pending { get; } = new();
    }
}
