namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>How client sessions are kept bound to one replica across requests.</summary>
public enum SessionAffinity
{
    /// <summary>No affinity.</summary>
    None,
    /// <summary>Bind a session by the client's IP.</summary>
    ClientIp,
    /// <summary>Bind a session through a cookie.</summary>
    Cookie,
}

/// <summary>How a site's TLS is terminated.</summary>
public enum TlsMode
{
    /// <summary>Plain HTTP, no TLS.</summary>
    None,
    /// <summary>Automatic ACME certificates.</summary>
    Acme,
    /// <summary>A certificate from the cluster's internal CA.</summary>
    Internal,
    /// <summary>Certificate material supplied directly.</summary>
    Provided,
    /// <summary>Terminated by Cloudflare at their edge.</summary>
    Cloudflare,
}

/// <summary>The lifecycle state a site converges to.</summary>
public enum SiteState
{
    /// <summary>Not running.</summary>
    Stopped,
    /// <summary>Running.</summary>
    Running,
    /// <summary>Held out of rotation for planned work.</summary>
    Maintenance,
}
