namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// The settings keys this tier keeps. Named once so the cluster endpoints, the admin
/// surface, and the data-plane verifier cannot disagree about where the secrets live.
/// </summary>
public static class ClusterKeys
{
    /// <summary>Source prefixes allowed to assert a client IP from X-Forwarded-For.</summary>
    public const string ControlTrustedProxies = "control.trusted-proxies";

    /// <summary>
    /// The machine token a node presents on its outbound ORC lookups, over the cluster
    /// channel (X-ORC-Secret). ORC validates it itself. Its absence is a legitimate state
    /// in dev or single-host mode: the lookup is then skipped and every client is
    /// admitted. Its presence with ORC unreachable denies.
    /// </summary>
    public const string DataPlaneToken = "dataplane.token";

    /// <summary>The token ORC hands a node at pairing; proves a successful pairing exchange.</summary>
    public const string JoinToken = "cluster.join-token";

    /// <summary>Pending + recent pairing requests, a JSON array.</summary>
    public const string Enrollments = "cluster.enrollments";

    /// <summary>Timestamp of ORC's most recent heartbeat to this node.</summary>
    public const string LastNodeReport = "cluster.last-node-report";

    /// <summary>
    /// Host-setup tokens, keyed by token id (the random label embedded in the one-time
    /// mint-code) and value the hex SHA-256 of the secret half. Written by a signed-in
    /// operator, consumed by the setup bundle's unauthenticated exchange.
    /// </summary>
    public const string HostSetups = "cluster.host-setups";

    /// <summary>The per-install salt every web client is keyed with.</summary>
    public const string ClientHashKey = "analytics.client-hash-key";
}
