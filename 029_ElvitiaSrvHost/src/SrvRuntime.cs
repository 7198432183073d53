using System.Net;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host;

/// <summary>
/// The process's live state: the config snapshot in force, who this node is, and the lookups the
/// pipelines make against the snapshot on every request.
/// </summary>
public sealed class SrvRuntime
{
    private readonly SrvOptions _options;
    private volatile ConfigSnapshot _snapshot = ConfigSnapshot.Empty;
    private volatile Dictionary<string, Site> _hosts = new(StringComparer.OrdinalIgnoreCase);

    public SrvRuntime(SrvOptions options)
    {
        _options = options;
        NodeId = options.Name;
    }

    /// <summary>The snapshot in force; <see cref="ConfigSnapshot.Empty"/> until the first one applies.</summary>
    public ConfigSnapshot Snapshot => _snapshot;

    /// <summary>The version of the snapshot in force.</summary>
    public long Version => _snapshot.Version;

    /// <summary>The version this binary is running as.</summary>
    public string BuildVersion => SrvVersion.Current;

    /// <summary>The id the registry knows this node by; its name until the registry assigns one.</summary>
    public string NodeId { get; set; }

    /// <summary>The registry's compact id for this node, used to tag analytics.</summary>
    public int NodeRuntimeId { get; set; }

    /// <summary>Raised after a snapshot has been put in force, in subscription order.</summary>
    public event Action<ConfigSnapshot>? SnapshotApplied;

    /// <summary>Puts <paramref name="snapshot"/> in force and tells every subscriber.</summary>
    public void Apply(ConfigSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var hosts = new Dictionary<string, Site>(StringComparer.OrdinalIgnoreCase);
        foreach (var site in snapshot.Sites)
        {
            foreach (var binding in site.Bindings)
            {
                hosts.TryAdd(binding.Host, site);
            }
        }
        _hosts = hosts;
        _snapshot = snapshot;
        SnapshotApplied?.Invoke(snapshot);
    }

    /// <summary>The site bound to <paramref name="host"/>: an exact binding, else a <c>*.</c> wildcard one.</summary>
    public bool TryResolveSite(string? host, out Site site)
    {
        site = null!;
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }
        var hosts = _hosts;
        return BindingFor(host, hosts.ContainsKey) is { } binding && hosts.TryGetValue(binding, out site!);
    }

    /// <summary>The binding <paramref name="host"/> falls under: itself, else the nearest <c>*.</c> wildcard one.</summary>
    internal static string? BindingFor(string host, Func<string, bool> isBound)
    {
        if (isBound(host))
        {
            return host;
        }
        for (var dot = host.IndexOf('.'); dot > 0; dot = host.IndexOf('.', dot + 1))
        {
            if (isBound("*" + host[dot..]))
            {
                return "*" + host[dot..];
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the lead answers for <paramref name="host"/> itself: its own addresses and names, and
    /// every host a site binds (ACME challenges for those are answered here, never proxied).
    /// </summary>
    public bool IsLeadHost(string? host)
    {
        if (string.IsNullOrEmpty(host) || IPAddress.TryParse(host, out _)
            || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, _options.AdvertisedEndpoint?.Host, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return TryResolveSite(host, out _);
    }

    /// <summary>A pending HTTP-01 challenge for <paramref name="token"/> that has not expired.</summary>
    public bool TryGetChallenge(string token, out AcmeHttpChallenge challenge)
    {
        foreach (var pending in _snapshot.PendingHttpChallenges)
        {
            if (string.Equals(pending.Token, token, StringComparison.Ordinal) && pending.ExpiresUtc > DateTimeOffset.UtcNow)
            {
                challenge = pending;
                return true;
            }
        }
        challenge = null!;
        return false;
    }
}
