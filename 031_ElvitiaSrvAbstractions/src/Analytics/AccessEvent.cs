namespace Elvitia.Srv.Abstractions.Analytics;

/// <summary>What happened to one request, as the router saw it.</summary>
public enum RequestOutcome : byte
{
    /// <summary>A response was relayed.</summary>
    Completed = 0,
    /// <summary>The downstream went away before a response could be produced.</summary>
    ClientAborted = 1,
    /// <summary>No eligible upstream had capacity.</summary>
    NoCapacity = 2,
    /// <summary>The upstream failed in a way that was not a timeout.</summary>
    UpstreamError = 3,
    /// <summary>The request outlived its overall deadline.</summary>
    TimedOut = 4,
    /// <summary>The host was unknown or the site stopped.</summary>
    NotRouted = 5,
    /// <summary>Refused at the edge.</summary>
    Rejected = 6,
}

/// <summary>Request boolean flags, one bit each.</summary>
[Flags]
public enum RequestFlags : ushort
{
    /// <summary>Nothing notable.</summary>
    None = 0,

    /// <summary>The request arrived over TLS.</summary>
    Tls = 1 << 0,
    /// <summary>The client negotiated HTTP/2.</summary>
    Http2 = 1 << 1,
    /// <summary>The client negotiated HTTP/3.</summary>
    Http3 = 1 << 2,
    /// <summary>Served from the lead's response cache.</summary>
    LeadCacheHit = 1 << 3,
    /// <summary>Served as a static file rather than by an upstream.</summary>
    StaticHit = 1 << 4,
    /// <summary>The response carried a content coding.</summary>
    Compressed = 1 << 5,
    /// <summary>The request was retried against another upstream.</summary>
    Retried = 1 << 6,
    /// <summary>Session-affinity routing pinned the request to an upstream.</summary>
    AffinityPinned = 1 << 7,
    /// <summary>The request upgraded to a WebSocket (or another tunnel).</summary>
    Upgraded = 1 << 8,
}

/// <summary>The HTTP method of a request.</summary>
public enum HttpMethodCode : byte
{
    /// <summary>Any method not listed.</summary>
    Other = 0,
    /// <summary>GET.</summary>
    Get = 1,
    /// <summary>HEAD.</summary>
    Head = 2,
    /// <summary>POST.</summary>
    Post = 3,
    /// <summary>PUT.</summary>
    Put = 4,
    /// <summary>PATCH.</summary>
    Patch = 5,
    /// <summary>DELETE.</summary>
    Delete = 6,
    /// <summary>OPTIONS.</summary>
    Options = 7,
    /// <summary>CONNECT.</summary>
    Connect = 8,
    /// <summary>TRACE.</summary>
    Trace = 9,
}
