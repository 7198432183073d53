using System.Runtime.InteropServices;
using System.Text;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Core.Balancing;

/// <summary>
/// The cluster's live view of one node. <b>Measured, never declared.</b>
///
/// This is what lets a slow or exhausted node be passed over — by raising its score so the next request
/// goes elsewhere, now from real measurements instead of the runtime's view of a TCP connect.
/// </summary>
public sealed class NodeState
{
    // Seeded from the flat 1 ms physical constant — not a magic number picked for load, but the cost a
    // node actually pays to service one more request when one is already running. Until real samples
    // arrive this prices idle nodes around a millisecond of latency, which is what puts a ~0.1 ms
    // loopback node far ahead of a ~2+ ms one.
    public const long DefaultLatencyMicros = 1_000;

    private int _inFlight;
    /// <summary>
    /// Starts at the default. Cost example: 3 in flight at 2,000 µs gives (3+1)×2,000 = 8,000, and
    /// an idle default node gives 1,000.
    /// </summary>
    private long _ewmaMicros = DefaultLatencyMicros;

    public NodeState(string id, int runtimeId, Uri endpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(endpoint);
        Id = id;
        RuntimeId = runtimeId;
        Endpoint = endpoint;

        // Hashes the id's UTF-8 bytes, so the seed depends only on the id string and comes out the
        // same on every lead.
        Span<byte> utf8 = stackalloc byte[Encoding.UTF8.GetMaxByteCount(id.Length)];
        var written = Encoding.UTF8.GetBytes(id.AsSpan(), utf8);
        // The unsigned hash is reinterpreted as signed. AffinityScore passes it back as the
        // XxHash3 seed.
        AffinitySeed = (long)System.IO.Hashing.XxHash3.HashToUInt64(utf8[..written]);
    }

    /// <summary>The node's durable identity. Does not change across restarts.</summary>
    public string Id { get; }

    /// <summary>
    /// The small integer every balancer's hash is computed on. Per-lead-term, so two nodes sharing a
    /// rendezvous ring never share a value while both are live.
    /// </summary>
    public int RuntimeId { get; set; }

    /// <summary>
    /// Base URI of the node's relay, the one address trusted to terminate and re-originate.
    /// For process-backed sites the peer selector builds a leased URI on this base and dials it directly.
    /// </summary>
    public Uri Endpoint { get; set; }

    /// <summary>Rewritten cold, by heartbeats and registry sweeps. <i>Not</i> latency, not capacity.</summary>
    public NodeHealth Health { get; set; }

    /// <summary>Advertised, not discovered — see <see cref="NodeCapacity"/>.</summary>
    public int MaxConcurrency { get; set; }

    /// <summary>
    /// Derived at construction from the node <i>id</i>, so <c>rendezvous-on-name</c> gets a score without
    /// hashing a string on every request. Computed the same way on every lead, which is what would let a
    /// standby go active mid-stream without disturbing hash placement.
    /// </summary>
    public long AffinitySeed { get; }

    /// <summary>Requests running right now, on this node.</summary>
    public int InFlight => Volatile.Read(ref _inFlight);

    /// <summary>Recent time-to-first-response, in microseconds. Relative cost — never shown to anyone.</summary>
    public long EwmaLatencyMicros => Interlocked.Read(ref _ewmaMicros);

    /// <summary>
    /// The single number least-load compares: in-flight work times observed cost. The <c>+1</c> is what
    /// stops an idle node scoring zero and so losing its own tie-break on every request.
    /// </summary>
    public long Cost => (InFlight + 1L) * Math.Max(1L, EwmaLatencyMicros);

    /// <summary>
    /// Sites the node reported in any phase other than Ready or Canarying. Unlike latency, this is a
    /// <i>declared</i> fact, so it is stored rather than measured; null means nothing is blocked.
    /// </summary>
    public IReadOnlySet<string>? UnavailableSites { get; set; }

    /// <summary>
    /// Sites whose relayed bundle differs from the bundle the site's release expects — the signal
    /// <c>staleAfterDeploy</c> acts on. Replaced per heartbeat, never per request.
    /// </summary>
    public IReadOnlySet<string>? StaleSites { get; set; }

    /// <summary>Whether this node serves a bundle other than the one the lead expects for <paramref name="siteId"/>.</summary>
    public bool IsStaleFor(string siteId) => StaleSites is { } stale && stale.Contains(siteId);

    /// <summary>The cheapest question routing asks; rewritten cold, only by heartbeats and drains.</summary>
    public bool CanAccept => Health == NodeHealth.Ready && (MaxConcurrency <= 0 || InFlight < MaxConcurrency);

    /// <summary>
    /// Whether this node is worth sending <i>new</i> work for a given site. New work is routed past a
    /// site that is not answering — it would only round-trip to ask its question again.
    ///
    /// <c>Health</c> moves only on a heartbeat, which can be tens of seconds stale on an idle node; the
    /// per-site set can be marked ahead of it by <see cref="MarkSiteUnavailable"/>.
    /// </summary>
    public bool CanAcceptSite(string? siteId)
        => CanAccept && (siteId is null || UnavailableSites is null || !UnavailableSites.Contains(siteId));

    /// <summary>
    /// Notes that a site has stopped answering, for as long as this snapshot lives: the next heartbeat
    /// replaces the whole set from the node's own report, so nothing here is forgotten — only recorded
    /// ahead of the confirmation, which lands one heartbeat interval later. Idempotent, and a copy rather
    /// than a mutation: the eligible set is a snapshot, and any reader already holding one must not see
    /// it change underneath them.
    /// </summary>
    public void MarkSiteUnavailable(string siteId)
    {
        var current = UnavailableSites;
        if (current is not null && current.Contains(siteId)) return;
        // A copy that keeps ordinal comparison, so a reader holding the old set never sees it
        // change.
        var next = current is null ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(current, StringComparer.Ordinal);
        next.Add(siteId);
        // Swapped in with one reference assignment. The next heartbeat replaces it with the node's
        // own report.
        UnavailableSites = next;
    }

    /// <summary>Replaces the estimate with the node's own reported figure.</summary>
    public void SeedLatencyEstimate(long micros)
        => Interlocked.Exchange(ref _ewmaMicros, Math.Max(1L, micros));

    /// <summary>Records a request starting; the matching <see cref="EndRequest()"/> must follow.</summary>
    public int BeginRequest() => Interlocked.Increment(ref _inFlight);

    /// <summary>A request finishing normally — observe and release.</summary>
    public void EndRequest(long latencyMicros, double alpha)
    {
        // The slot is released before observing, so CanAccept sees the freed capacity without
        // waiting on the estimate update.
        Interlocked.Decrement(ref _inFlight);
        ObserveLatency(latencyMicros, alpha);
    }

    /// <summary>
    /// A request finishing on a <b>failure</b> — exactly one of release or abandon, never both.
    ///
    /// Observing a failure as a latency sample is how a node with a broken substream came to price
    /// <i>below</i> a healthy one: failed attempts return in microseconds (no connection to refuse), so the
    /// EWMA recorded the worst node in the cluster as the fastest one. Release the slot, alter nothing.
    /// </summary>
    public void EndRequest()
    {
        Interlocked.Decrement(ref _inFlight);
    }

    /// <summary>
    /// Walks an <i>idle</i> node's estimate back toward the default, so a spike ages out while the node is
    /// doing nothing — expressed as a fraction of the way home per sweep rather than a fixed amount.
    ///
    /// <para>Decay must <i>converge</i>, not subtract a constant: a fixed step has to unravel the gap first,
    /// and the gap is orders of magnitude larger the more loaded the cluster got — exactly where the spikes
    /// that need erasing come from. The ratio reaches the default in logarithmic time independent of how
    /// wrong the estimate is.</para>
    ///
    /// <para>The floor is the constant, not 1 µs: an estimate in the low tens of microseconds is itself a
    /// transient measurement, and decaying to it would just hand the node the <c>+1</c> degeneracy
    /// <see cref="ObserveLatency"/> exists to prevent.</para>
    /// </summary>
    public void DecayIdleEstimate(double rate = 0.25)
    {
        // Work in flight means real samples are feeding the estimate, so idle decay does not
        // apply.
        if (InFlight > 0) return;

        // Rate 0 never moves the estimate; 1 snaps straight to the default.
        rate = Math.Clamp(rate, 0.0, 1.0);

        long snapshot, updated;
        do
        {
            snapshot = Interlocked.Read(ref _ewmaMicros);
            // An estimate already below the default is left alone; decay only ever pulls down.
            if (snapshot <= DefaultLatencyMicros) return; // already at (or under) the floor

            // At rate 0.25, 9,000 µs has a gap of 8,000 and goes to 7,000. A gap of 100 or less
            // snaps to exactly 1,000.
            var gap = snapshot - DefaultLatencyMicros;
            // Close to home, converge the last stretch exactly rather than asymptoting forever above the
            // floor — a percentage never quite reaches zero on its own.
            updated = gap <= 100 ? DefaultLatencyMicros : Math.Max(DefaultLatencyMicros, (long)(snapshot - gap * rate));
        }
        while (Interlocked.CompareExchange(ref _ewmaMicros, updated, snapshot) != snapshot);
    }

    /// <summary>
    /// Folds one real observation into the estimate. Every candid response is equally evidence of how
    /// long this node takes, and a node that cannot be refused is the one that needs measuring most.
    /// </summary>
    public void ObserveLatency(long latencyMicros, double alpha)
    {
        // Negative samples are ignored. Zero is accepted and floored to 1 below.
        if (latencyMicros < 0) return;

        // Alpha 0 ignores the sample; alpha 1 replaces the estimate with it.
        alpha = Math.Clamp(alpha, 0.0, 1.0);

        long snapshot, updated;
        do
        {
            snapshot = Interlocked.Read(ref _ewmaMicros);
            // Alpha 0.2, estimate 1,000 µs and sample 6,000 µs give 0.8×1,000 + 0.2×6,000 = 2,000.
            updated = (long)((1.0 - alpha) * snapshot + alpha * latencyMicros);
            // A node that answered before the handler did any work round-trips in microseconds, which
            // would floor its estimate to 0 and make it look free — and a free node breaks rendezvous
            // outright, because the weight is (in-flight + 1) * cost and 0 would zero every candidate.
            updated = Math.Max(1L, updated);
        }
        while (Interlocked.CompareExchange(ref _ewmaMicros, updated, snapshot) != snapshot);
    }

    /// <summary>
    /// Per-node score for a request key — used by rendezvous highest-random-weight, which (unlike
    /// consistent hashing) genuinely needs a distinct score per <i>node</i>, not per ring slot.
    /// </summary>
    internal ulong AffinityScore(ReadOnlySpan<char> key)
        => System.IO.Hashing.XxHash3.HashToUInt64(MemoryMarshal.AsBytes(key), AffinitySeed);
}
