using System.Net;
using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// What one request measured, in the values the hot path already has in hand.
/// </summary>
/// <remarks>
/// A mutable struct deliberately: the middleware fills it in place as the request runs, there is
/// one per request, and the pipeline copies it into the recorder's ring before it can go out of
/// scope. Handing a <c>ref</c> to it around costs nothing; boxing it would.
/// </remarks>
public struct RequestMeasurement
{
    public int SiteRuntimeId;
    public int RouteRuntimeId;
    public int NodeRuntimeId;

    /// <summary>Total time, in microseconds.</summary>
    public long DurationMicros;

    /// <summary>Time the chosen node spent, leaving the platform's own work out.</summary>
    public long UpstreamMicros;

    /// <summary>
    /// Request body size. Taken from <c>ContentLength</c>, which is what the client declared and
    /// is the only size known up front without buffering the body the node then has to proxy.
    /// </summary>
    public long RequestBytes;
    public long ResponseBytes;
    /// <summary>
    /// Ushort is wide enough for any three-digit HTTP status code.
    /// </summary>
    public ushort StatusCode;
    public HttpMethodCode Method;
    public RequestOutcome Outcome;
    public RequestFlags Flags;
    /// <summary>
    /// This is the only reference-typed field. Because of it the struct cannot be reinterpreted as
    /// bytes the way RequestEvent is, so it has to be copied field by field.
    /// </summary>
    public IPAddress? ClientAddress;
    public uint UserAgentId;
}
