namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// The runtime's "I have an update" answer — surfaced from the
/// runtime-updates amqp subscription and persisted on the station so it
/// survives restarts. Drives the footer chip's amber state and gives the
/// updates page's skeleton something meaningful to render before the
/// first poll lands.
/// </summary>
/// <remarks>
/// <para>
/// <b>Inclusion-only semantic:</b> a station reporting "no update" simply
/// has no <c>AvailableUpdate</c> row — the dashboard interprets a missing
/// row as "already on latest" once the last poll has completed. Storing a
/// row with a sentinel version (e.g. equal to current) is forbidden so the
/// dashboard's chip logic stays binary.
/// </para>
/// <para>
/// <b>Authority:</b> the pairing only cross-checks runtime self-reports
/// against the OCI labels embedded by the workflow; the dashboard owns
/// the cross-check and renders the verified-vs-unverified pill. The DTO
/// itself is just the data shape travelling between stations, store, and
/// dashboard.
/// </para>
/// </remarks>
public sealed record AvailableUpdate
{
    /// <summary>Elvitia-distribution semver of the available build, e.g. <c>"0.5.0"</c>.</summary>
    public required string Version { get; init; }

    /// <summary>
    /// Per-tuple asset names published with this release (e.g.
    /// <c>Elvitia.Node.Setup-0.4.1-linux-x64.deb</c>). Lets the dashboard's
    /// updates page show "asset available" without scraping
    /// the download site on every render.
    /// </summary>
    public IReadOnlyList<string> Assets { get; init; } = Array.Empty<string>();
}
