namespace Elvitia.Srv.Abstractions.Control;

/// <summary>A command the lead sends to a node.</summary>
public enum NodeCommandKind
{
    /// <summary>Reload configuration.</summary>
    RefreshConfig,
    /// <summary>Restart a site.</summary>
    RestartSite,
    /// <summary>Stop a site.</summary>
    StopSite,
    /// <summary>Start a site.</summary>
    StartSite,
    /// <summary>Stop taking new work.</summary>
    Drain,
    /// <summary>Send buffered analytics now.</summary>
    FlushAnalytics,
    /// <summary>Join the cluster again.</summary>
    Rejoin,
    /// <summary>Install an update.</summary>
    ApplyUpdate,
}
