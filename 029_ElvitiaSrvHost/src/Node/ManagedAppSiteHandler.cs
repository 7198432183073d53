using System.Diagnostics;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Host.Lead;
using Elvitia.Srv.Host.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Runs a managed app's bundle as a child process (a .NET assembly through <c>dotnet</c>, anything
/// else directly) with its environment and linked database URLs, and proxies to it once ready.
/// </summary>
public sealed class ManagedAppSiteHandler(
    SrvOptions options, SrvRuntime runtime, ChildProcessLauncher launcher, RequestForwarder forwarder,
    HostLogBuffer logs, IAlnoVioLocalOrigins origins, ILogger<ManagedAppSiteHandler> logger)
    : ChildSiteHandler(launcher, forwarder, logs, runtime, logger)
{
    public override bool CanHandle(Site site) => site.Workload is ManagedAppWorkload;

    protected override string ReadinessPath(Site site) => ((ManagedAppWorkload)site.Workload).ReadinessPath;

    protected override TimeSpan StartupTimeout(Site site) => ((ManagedAppWorkload)site.Workload).StartupTimeout;

    protected override ProcessStartInfo? Prepare(Site site, ConfigSnapshot snapshot, int port, out string? bundleId, out string? error)
    {
        var workload = (ManagedAppWorkload)site.Workload;
        bundleId = workload.BundleId;
        // On failure TryResolveBundleRoot has already set the error.
        if (!AppEntrypoint.TryResolveBundleRoot(options.ResolveBundleDirectory(), workload.BundleId, out var root, out error))
        {
            return null;
        }
        var entry = AppEntrypoint.Resolve(root, workload.Entrypoint);
        if (entry is null)
        {
            error = string.IsNullOrWhiteSpace(workload.Entrypoint)
                ? "No entrypoint set and none found in the bundle."
                : $"Entrypoint {workload.Entrypoint} is not in the bundle.";
            return null;
        }

        var path = Path.Combine(root, entry);
        // A ".dll" entry, in any case, runs as "dotnet <path>" followed by the workload arguments.
        // Any other entry is executed directly.
        var start = entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("dotnet") { ArgumentList = { path } }
            : new ProcessStartInfo(path);
        foreach (var argument in workload.Arguments)
        {
            start.ArgumentList.Add(argument);
        }
        start.WorkingDirectory = root;
        // A copy, so the link variables are not written into the workload's own dictionary.
        var environment = new Dictionary<string, string>(workload.Environment, StringComparer.Ordinal);
        AlnoVioLinkEnv.Apply(environment, workload, snapshot.Sites, origins, snapshot.Nodes, Runtime.NodeId);
        // The base class later overwrites PORT and ASPNETCORE_URLS, whatever this loop set.
        foreach (var (key, value) in environment)
        {
            start.Environment[key] = value;
        }
        error = null;
        return start;
    }
}
