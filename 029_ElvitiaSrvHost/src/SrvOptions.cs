using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Host;

/// <summary>
/// Everything srvd is told at boot: its role, where it keeps its state, the ports it listens on and
/// the endpoints and secrets it joins with. Filled from the "Srv" section, the direct keys of
/// <see cref="CommandLineAliases"/> and, lowest of all, <c>setup.json</c>.
/// </summary>
public sealed class SrvOptions
{
    public NodeRole Role { get; set; } = NodeRole.Solo;

    /// <summary>The writable state directory: join token, bundles, snapshot cache, analytics.</summary>
    public string StateDirectory { get; set; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "srv")
        : "/var/lib/srv";

    /// <summary>Display name this node joins under.</summary>
    public string Name { get; set; } = Environment.MachineName;

    public int HttpPort { get; set; } = 80;
    public int HttpsPort { get; set; } = 443;
    public int ControlPort { get; set; } = 7443;
    public int NodePort { get; set; } = 7480;

    /// <summary>The lead a worker joins (its control port).</summary>
    public Uri? LeadEndpoint { get; set; }

    /// <summary>The control plane a lead pulls configuration from.</summary>
    public Uri? ControlPlaneEndpoint { get; set; }

    /// <summary>Bearer token for the control plane (its data-plane token).</summary>
    public string? ControlPlaneToken { get; set; }

    /// <summary>The cluster join token: the one a lead admits with, or the one a worker presents.</summary>
    public string? JoinToken { get; set; }

    /// <summary>The address other machines reach this node at; null leaves detection in charge.</summary>
    public Uri? AdvertisedEndpoint { get; set; }

    /// <summary>The address the listeners bind (--bind); null binds every address.</summary>
    public System.Net.IPAddress? BindAddress { get; set; }

    /// <summary>Honour X-Forwarded-* headers on a worker (a lead always does).</summary>
    public bool TrustForwardedHeaders { get; set; }

    /// <summary>Events per stripe of the machine's analytics ring; null takes the ring's default.</summary>
    public int? AnalyticsRingCapacity { get; set; }

    /// <summary>A lead answers the public ports and the control port; a solo host is its own lead.</summary>
    public bool IsLead => Role is NodeRole.Lead or NodeRole.Solo;

    /// <summary>A worker serves sites on the node port; a solo host is its own worker.</summary>
    public bool IsWorker => Role is NodeRole.Node or NodeRole.Solo;

    public string ResolveAnalyticsDirectory() => Path.Combine(StateDirectory, "analytics");
    public string ResolveBundleDirectory() => Path.Combine(StateDirectory, "bundles");
    public string ResolveBundleCacheDirectory() => Path.Combine(StateDirectory, "bundle-cache");
    public string ResolveChildProcessLedgerPath() => Path.Combine(StateDirectory, "children.json");
    public string ResolveSnapshotCachePath() => Path.Combine(StateDirectory, "snapshot.json");
    public string ResolveIdentityPath() => Path.Combine(StateDirectory, "node-id");

    /// <summary>The first problem with the final values, or null when they can run.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(StateDirectory))
        {
            return "no state directory (--state).";
        }
        foreach (var (name, port) in new[] { ("http-port", HttpPort), ("https-port", HttpsPort), ("control-port", ControlPort), ("node-port", NodePort) })
        {
            if (port > 65535)
            {
                return $"--{name} {port} is not a port.";
            }
        }
        if (Role == NodeRole.Node)
        {
            if (LeadEndpoint is null)
            {
                return "a node needs its lead (--lead <url>).";
            }
            if (string.IsNullOrWhiteSpace(JoinToken))
            {
                return "a node needs the lead's join token (--join-token <token>).";
            }
        }
        if (IsLead && IsWorker && NodePort == HttpPort)
        {
            return "--node-port must differ from --http-port on a solo host.";
        }
        return null;
    }
}
