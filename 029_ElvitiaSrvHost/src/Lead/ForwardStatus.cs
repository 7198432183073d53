namespace Elvitia.Srv.Host.Lead;

/// <summary>How one forwarding attempt ended (<see cref="ForwardResult.Status"/>).</summary>
public enum ForwardStatus
{
    Completed,
    SiteUnavailable,
    ClientAborted,
    TimedOut,
    UpstreamError,
    Upgraded,
}
