/*
 * Rebuilds a configuration snapshot as copies with defaults filled in, so later code can read
 * every option without checking for null or zero. The snapshot-level method runs every site, host
 * setup and the cluster settings through their own normalizers, and each site in turn normalizes
 * its bindings, policy and workload. Each method returns a `with` copy instead of assigning to the
 * record it was given. The private helpers `Or`, `Positive` and `AtLeast` decide when a value
 * counts as unset: a blank string, a span that is zero or negative, or a span below a minimum.
 */
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// Fills defaults into a <see cref="ConfigSnapshot"/>, so that an option left empty falls back to a
/// default instead of being read as "explicitly none" (e.g. no index document).
/// </summary>
public static class SnapshotDefaults
{
    /// <summary>Returns the snapshot with defaults applied to every site.</summary>
    /// <param name="snapshot">The snapshot to normalize.</param>
    /// <returns>A normalized copy.</returns>
    public static ConfigSnapshot WithDefaults(this ConfigSnapshot snapshot)
    {
        // A null snapshot throws. A null `Sites` list is allowed and becomes an empty list below.
        System.ArgumentNullException.ThrowIfNull(snapshot);
        // The capacity comes from the site count, or zero when `Sites` is null.
        var sites = new System.Collections.Generic.List<Site>(snapshot.Sites?.Count ?? 0);
        foreach (var site in snapshot.Sites ?? System.Array.Empty<Site>())
        {
            sites.Add(site.WithDefaults());
        }

        // Collections that are null become empty arrays. A missing `Cluster` falls back to
        // `ClusterSettings.Default`, and that value is still normalized. Every host setup goes
        // through its own `WithDefaults`. Properties not listed here are copied unchanged.
        return snapshot with
        {
            Sites = sites,
            Certificates = snapshot.Certificates ?? System.Array.Empty<CertificateDescriptor>(),
            PendingHttpChallenges = snapshot.PendingHttpChallenges ?? System.Array.Empty<AcmeHttpChallenge>(),
            Cluster = (snapshot.Cluster ?? Config.ClusterSettings.Default).WithDefaults(),
            Hosts = [.. System.Linq.Enumerable.Select(snapshot.Hosts ?? System.Array.Empty<HostSetup>(), static h => h.WithDefaults())],
            Nodes = snapshot.Nodes ?? System.Array.Empty<NodeLan>(),
        };
    }

    /// <summary>Returns the setup with defaults applied (a zero port falls back to its default).</summary>
    /// <param name="setup">The setup to normalize.</param>
    /// <returns>A normalized copy.</returns>
    public static HostSetup WithDefaults(this HostSetup setup)
    {
        // The port fallbacks are read from a newly built `HostSetup`, so the defaults come from
        // that type's own initializers. For example, a `HttpPort` of 0 or -1 takes
        // `fresh.HttpPort`, while 8080 is kept.
        var fresh = new HostSetup { Id = setup.Id };
        // `Role` falls back to "Node" when it is blank. `Name` is replaced only when null, so a
        // name that is all whitespace is kept.
        return setup with
        {
            Role = string.IsNullOrWhiteSpace(setup.Role) ? "Node" : setup.Role,
            Name = setup.Name ?? "",
            HttpPort = setup.HttpPort > 0 ? setup.HttpPort : fresh.HttpPort,
            HttpsPort = setup.HttpsPort > 0 ? setup.HttpsPort : fresh.HttpsPort,
            ControlPort = setup.ControlPort > 0 ? setup.ControlPort : fresh.ControlPort,
            NodePort = setup.NodePort > 0 ? setup.NodePort : fresh.NodePort,
        };
    }

    /// <summary>Returns the site with defaults applied to its settings and bindings.</summary>
    /// <param name="site">The site to normalize.</param>
    /// <returns>A normalized copy.</returns>
    public static Site WithDefaults(this Site site)
    {
        // A null site throws. A null `Bindings` list yields an empty list.
        System.ArgumentNullException.ThrowIfNull(site);
        var bindings = new System.Collections.Generic.List<SiteBinding>(site.Bindings?.Count ?? 0);
        foreach (var binding in site.Bindings ?? System.Array.Empty<SiteBinding>())
        {
            bindings.Add(binding.WithDefaults());
        }

        // If `Workload` is null, it stays null, because null matches none of the type patterns in
        // the workload switch and is returned by the discard arm.
        return site with
        {
            Bindings = bindings,
            Labels = site.Labels ?? new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal),
            Policy = (site.Policy ?? SitePolicy.Default).WithDefaults(),
            Workload = site.Workload.WithDefaults(),
        };
    }

    /// <summary>
    /// A blank `PathPrefix` becomes "/"; any other prefix is kept exactly as given.
    /// </summary>
    private static SiteBinding WithDefaults(this SiteBinding binding)
    {
        return binding with
        {
            PathPrefix = string.IsNullOrWhiteSpace(binding.PathPrefix) ? "/" : binding.PathPrefix,
        };
    }

    /// <summary>Returns the cluster settings with defaults applied.</summary>
    /// <param name="settings">The settings to normalize.</param>
    /// <returns>A normalized copy.</returns>
    public static ClusterSettings WithDefaults(this ClusterSettings settings)
    {
        // `ClusterSettings.Default` supplies each fallback value.
        var fresh = ClusterSettings.Default;
        // `LoadEwmaAlpha` must lie in the range (0, 1]. For example, 0 or 1.5 take the default,
        // while 0.3 is kept. `ControlPlaneUrl` is copied as is and gets no default.
        var withDefaults = settings with
        {
            HeartbeatInterval = Positive(settings.HeartbeatInterval, fresh.HeartbeatInterval),
            HeartbeatMissesBeforeUnhealthy = settings.HeartbeatMissesBeforeUnhealthy > 0
                ? settings.HeartbeatMissesBeforeUnhealthy
                : fresh.HeartbeatMissesBeforeUnhealthy,
            LoadEwmaAlpha = settings.LoadEwmaAlpha is > 0 and <= 1 ? settings.LoadEwmaAlpha : fresh.LoadEwmaAlpha,
            ConfigPollInterval = Positive(settings.ConfigPollInterval, fresh.ConfigPollInterval),
            ApprovedEnrollmentIds = settings.ApprovedEnrollmentIds ?? System.Array.Empty<string>(),
            ControlPlaneUrl = settings.ControlPlaneUrl,
        };
        return withDefaults;
    }

    private static SitePolicy WithDefaults(this SitePolicy policy)
    {
        // `RequestTimeout` and `HealthPath` fall back to the values in `SitePolicy.Default`.
        var fresh = SitePolicy.Default;
        return policy with
        {
            RequestTimeout = Positive(policy.RequestTimeout, fresh.RequestTimeout),
            HealthPath = string.IsNullOrWhiteSpace(policy.HealthPath) ? fresh.HealthPath : policy.HealthPath,
        };
    }

    /// <summary>
    /// The switch picks the arm by the workload's runtime type. Any other type, and null, pass
    /// through unchanged. `InstancesPerNode` of zero or less becomes 1 in each arm that has it.
    /// Package ids, hashes and paths only have null replaced by an empty string.
    /// </summary>
    private static SiteWorkload WithDefaults(this SiteWorkload workload) => workload switch
    {
        StaticWorkload width => width with
        {
            DefaultDocument = Or(width.DefaultDocument, "index.html"),
            ImmutableCacheControl = Or(width.ImmutableCacheControl, "public, max-age=31536000, immutable"),
            DocumentCacheControl = Or(width.DocumentCacheControl, "no-cache"),
        },
        ProxyWorkload width => width with
        {
            Upstreams = width.Upstreams ?? System.Array.Empty<string>(),
        },
        ManagedAppWorkload width => width with
        {
            Entrypoint = width.Entrypoint ?? "",
            Arguments = width.Arguments ?? System.Array.Empty<string>(),
            Environment = width.Environment
                ?? new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal),
            LinkedAlnoVioSiteIds = width.LinkedAlnoVioSiteIds ?? System.Array.Empty<string>(),
            InstancesPerNode = width.InstancesPerNode > 0 ? width.InstancesPerNode : 1,
            ReadinessPath = Or(width.ReadinessPath, "/"),
            StartupTimeout = Positive(width.StartupTimeout, System.TimeSpan.FromSeconds(30)),
        },
        AlnoVioWorkload width => width with
        {
            DatabasePath = width.DatabasePath ?? "",
            TokensPath = width.TokensPath ?? "",
            DatabasePackageId = width.DatabasePackageId ?? "",
            DatabasePackageHash = width.DatabasePackageHash ?? "",
            TokensPackageId = width.TokensPackageId ?? "",
            TokensPackageHash = width.TokensPackageHash ?? "",
            ExecutablePath = width.ExecutablePath ?? "",
            ReadinessPath = Or(width.ReadinessPath, "/health"),
            StartupTimeout = Positive(width.StartupTimeout, System.TimeSpan.FromSeconds(30)),
            InstancesPerNode = width.InstancesPerNode > 0 ? width.InstancesPerNode : 1,
        },
        ElvitiaMailWorkload width => width with
        {
            Hostname = string.IsNullOrWhiteSpace(width.Hostname) ? "mail." + width.MailDomain : width.Hostname,
            DkimSelector = Or(width.DkimSelector, "elvitia"),
            MailboxPath = width.MailboxPath ?? "",
            TokensPath = width.TokensPath ?? "",
            SecretsPath = width.SecretsPath ?? "",
            MailboxPackageId = width.MailboxPackageId ?? "",
            MailboxPackageHash = width.MailboxPackageHash ?? "",
            TokensPackageId = width.TokensPackageId ?? "",
            TokensPackageHash = width.TokensPackageHash ?? "",
            SecretsPackageId = width.SecretsPackageId ?? "",
            SecretsPackageHash = width.SecretsPackageHash ?? "",
            ExecutablePath = width.ExecutablePath ?? "",
            SmtpBind = Or(width.SmtpBind, "publicOnLead"),
            SmtpPort = width.SmtpPort > 0 ? width.SmtpPort : 25,
            ReadinessPath = Or(width.ReadinessPath, "/health"),
            StartupTimeout = AtLeast(width.StartupTimeout, System.TimeSpan.FromSeconds(90)),
            InstancesPerNode = width.InstancesPerNode > 0 ? width.InstancesPerNode : 1,
        },
        _ => workload,
    };

    /// <summary>
    /// Null, empty and whitespace-only strings all count as unset.
    /// </summary>
    private static string Or(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// A span of zero or a negative span takes the fallback, while any positive span is kept.
    /// </summary>
    private static System.TimeSpan Positive(System.TimeSpan value, System.TimeSpan fallback)
    {
        return value > System.TimeSpan.Zero ? value : fallback;
    }

    /// <summary>
    /// The value is raised to the minimum, so negative and zero spans also become the minimum; a
    /// value equal to the minimum is kept.
    /// </summary>
    private static System.TimeSpan AtLeast(System.TimeSpan value, System.TimeSpan minimum)
    {
        return value >= minimum ? value : minimum;
    }
}
