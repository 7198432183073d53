using System.Runtime.InteropServices;

namespace Elvitia.Srv.Abstractions.Analytics;

/// <summary>
/// One request as the analytics ring and the segment files hold it. Blittable: the segment
/// writer copies events as raw bytes and the reader casts them back, so every field is a
/// fixed-size value and the layout is sequential.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct RequestEvent(
    long TimestampUnixMicros,
    int SiteRuntimeId,
    int RouteRuntimeId,
    int NodeRuntimeId,
    int DurationMicros,
    int UpstreamMicros,
    long RequestBytes,
    long ResponseBytes,
    ushort StatusCode,
    HttpMethodCode Method,
    RequestOutcome Outcome,
    RequestFlags Flags,
    uint ClientHash,
    uint UserAgentId);
