namespace Elvitia.Srv.Abstractions.Sites;

// SessionAffinity and SiteState: built copies in SiteState.cs.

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
