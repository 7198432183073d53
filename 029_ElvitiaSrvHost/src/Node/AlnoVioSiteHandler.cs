using System.Diagnostics;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Host.Lead;
using Elvitia.Srv.Host.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>Where a database site running on this node can be reached over loopback.</summary>
public interface IAlnoVioLocalOrigins
{
    bool TryGetLoopback(string siteId, out Uri loopback);
}

/// <summary>
/// Serves a database site by running the ddb program (the workload's executable, else the one
/// beside srvd) over the site's database package, on a loopback port given as ASPNETCORE_URLS.
/// </summary>
public sealed class AlnoVioSiteHandler(
    SrvOptions options, SrvRuntime runtime, ChildProcessLauncher launcher, RequestForwarder forwarder,
    HostLogBuffer logs, ILogger<AlnoVioSiteHandler> logger)
    : ChildSiteHandler(launcher, forwarder, logs, runtime, logger), IAlnoVioLocalOrigins
{
    public override bool CanHandle(Site site) => site.Workload is AlnoVioWorkload;

    protected override string ReadinessPath(Site site) => ((AlnoVioWorkload)site.Workload).ReadinessPath;

    protected override TimeSpan StartupTimeout(Site site) => ((AlnoVioWorkload)site.Workload).StartupTimeout;

    public bool TryGetLoopback(string siteId, out Uri loopback) => TryGetReadyOrigin(siteId, out loopback);

    /// <summary>The status of every database site this node runs.</summary>
    public IEnumerable<SiteRuntimeStatus> DescribeAll() => Instances.Select(i => Describe(i.Site)).ToList();

    /// <summary>Each running database site and the directory its data lives in.</summary>
    public IReadOnlyList<(string SiteId, string Directory)> DatabaseDirectories() =>
        Instances.Select(i => (i.Site.Id, DataDirectory((AlnoVioWorkload)i.Site.Workload))).ToList();

    private string DataDirectory(AlnoVioWorkload workload) =>
        workload.UsesPackages
            ? Path.Combine(options.ResolveBundleDirectory(), workload.DatabasePackageId)
            : Path.GetDirectoryName(Path.GetFullPath(workload.DatabasePath, options.StateDirectory)) ?? options.StateDirectory;

    protected override ProcessStartInfo? Prepare(Site site, ConfigSnapshot snapshot, int port, out string? bundleId, out string? error)
    {
        var workload = (AlnoVioWorkload)site.Workload;
        bundleId = string.IsNullOrEmpty(workload.DatabasePackageId) ? null : workload.DatabasePackageId;
        var exe = string.IsNullOrWhiteSpace(workload.ExecutablePath) ? DdbBinaryRefresh.ExePath(AppContext.BaseDirectory) : workload.ExecutablePath;
        if (!File.Exists(exe))
        {
            error = $"The ddb program is not installed at {exe}.";
            return null;
        }
        var directory = DataDirectory(workload);
        if (!Directory.Exists(directory))
        {
            error = "Database package not downloaded.";
            return null;
        }
        error = null;
        return new ProcessStartInfo(exe) { WorkingDirectory = directory };
    }
}
