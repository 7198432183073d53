using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Node → store. One closed-segment's worth of analytics events, POSTed
/// opaquely to the store's analytics ingest endpoint. Node-side bucketing
/// (the <see cref="Analytics.AnalyticsBucketer"/> produces these) means the
/// site-console's time-series chart can read store-side SQL without a
/// per-request reverse join.
/// </summary>
/// <remarks>
/// <para>
/// Wire shape: single POST per batch, full body returned either 204
/// (success) or 4xx (the node re-queues against its durable outbox by
/// not advancing the cursor). Idempotency on retry comes from the
/// <see cref="SegmentId"/> being globally unique per
/// <c>(NodeId, SiteId, SegmentUtc)</c> — re-POSTing the same segment
/// upserts rather than duplicates.
/// </para>
/// <para>
/// Single batch is dozens of KB on a busy site (a 30-second segment with
/// ~1k events × ~80 bytes ≈ 80 KB), well under any sensible body-size
/// limit; no chunking needed at MVP. If a future site generates millions
/// of events per segment this becomes the place to add a chunk_index +
/// chunk_total envelope per the orientation doc's "Decision point S10".
/// </para>
/// </remarks>
public sealed record AnalyticsBatch
{
    /// <summary>The producing node. Validated against the X-Elvitia-Node-Id header at the endpoint.</summary>
    public required string NodeId { get; init; }

    /// <summary>
    /// Stable id of the bucket that produced this batch
    /// (<c>AnalyticsSegmentId.For</c>). The store's UniqueConstraint on
    /// <c>(NodeId, SiteId, SegmentUtc)</c> uses this as the idempotency
    /// signal — re-POSTs land as upserts.
    /// </summary>
    public required string SegmentId { get; init; }

    /// <summary>
    /// One site, one segment's worth of events. The other site-share the
    /// bucketer wrote on the node is dropped by the bucketer side because
    /// the store can never attribute it correctly.
    /// </summary>
    public required IReadOnlyList<RequestEvent> Events { get; init; }

    /// <summary>Node-side ring-overflow count for this segment. Lets the store detect loss vs zero-traffic.</summary>
    public long DroppedEvents { get; init; }

    /// <summary>
    /// sha256-hex of UA-string → resolved <see cref="UserAgent"/> name, per
    /// site. The node ships its already-detected names alongside the batch
    /// so the store's <see cref="Elvitia.Srv.Abstractions.Analytics.AnalyticsOptions.GeoUaDetector"/>
    /// populates <c>UserAgentShare.UserAgentDetected</c> without having to
    /// re-run uap-core against persisted raw telemetry. Today the dashboard
    /// renders that column as empty for every dashboard site because the
    /// live UA-string → name map only lives on the node.
    /// </summary>
    public IReadOnlyDictionary<string, string> UserAgentNames { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);
}
