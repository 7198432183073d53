namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// The single definition of a lifecycle verb's effect on a site snapshot (README §Signals
/// and Assumptions → 10 Lifecycle Verbs): everywhere the verb also lands as a state signal,
/// translator HTTP, the native console, and the exchange tool all apply the same phase to the
/// snapshot. Living in Abstractions keeps the HTTP translator, which must not depend on
/// Elvitia.Srv, from carrying its own copy of these rules.
/// </summary>
public static class SiteLifecycle
{
    /// <summary>Applies a lifecycle verb to a site snapshot: restart bumps the restart
    /// generation; start, stop and maintenance set the desired state. Unknown verbs throw.</summary>
    public static Site Apply(Site site, string verb)
    {
        ArgumentNullException.ThrowIfNull(site);
        // Verbs match exactly and case-sensitively, so "Start" or a null verb falls to the throw.
        // Restart changes only the generation, which gives the node agent a change to act on even
        // when the desired state stays the same.
        return verb switch
        {
            "restart" => site with { RestartGeneration = site.RestartGeneration + 1 },
            "start" => site with { DesiredState = SiteState.Running },
            "stop" => site with { DesiredState = SiteState.Stopped },
            "maintenance" => site with { DesiredState = SiteState.Maintenance },
            _ => throw new ArgumentException($"Unknown lifecycle verb '{verb}'.", nameof(verb)),
        };
    }
}
