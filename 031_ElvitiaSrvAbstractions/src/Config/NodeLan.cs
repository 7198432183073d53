namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// One configured LAN node in a Elvitia host cluster. The
/// <see cref="Endpoint"/> is the lead-reachable browser/API gateway for the
/// node; it is distinct from the node's own engine
/// <see cref="ElvitiaClientProfile.ServerUrl"/>, which remains per-engine.
/// </summary>
public sealed record NodeLan
{
    /// <summary>
    /// Both members are required, so an object initializer missing either one will not compile.
    /// </summary>
    public required string Id { get; init; }
    public required string Endpoint { get; init; }
}
