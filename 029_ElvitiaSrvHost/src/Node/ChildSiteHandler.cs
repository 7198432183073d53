using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Host.Lead;
using Elvitia.Srv.Host.Logging;
using SiteLogLevel = Elvitia.Srv.Abstractions.Admin.LogLevel;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// The common part of the handlers whose sites are programs: each site runs as one child process
/// on a free loopback port, is proxied once it answers its readiness path, is restarted when its
/// spec changes or it exits, and is stopped with the node.
/// </summary>
public abstract class ChildSiteHandler : ISiteHandler, IDisposable
{
    /// <summary>
    /// Keyed by site id with ordinal comparison. There is one entry per site, and a start replaces
    /// it, so a later entry always supersedes the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Instance> _instances = new(StringComparer.Ordinal);
    private readonly ChildProcessLauncher _launcher;
    private readonly RequestForwarder _forwarder;
    private readonly HostLogBuffer _logs;
    private readonly SrvRuntime _runtime;
    /// <summary>
    /// Shared by the readiness probes of every site. Each attempt gets at most 2s before it counts
    /// as not ready.
    /// </summary>
    private readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// 0 or 1, set once by Dispose through Interlocked. Exit callbacks read it so they don't
    /// schedule restarts after disposal.
    /// </summary>
    private int _disposed;

    protected ChildSiteHandler(ChildProcessLauncher launcher, RequestForwarder forwarder, HostLogBuffer logs, SrvRuntime runtime, ILogger logger)
    {
        _launcher = launcher;
        _forwarder = forwarder;
        _logs = logs;
        _runtime = runtime;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    protected SrvRuntime Runtime => _runtime;

    protected sealed class Instance
    {
        public required Site Site { get; set; }
        public Process? Process { get; set; }
        public int Port { get; set; }
        public WorkloadPhase Phase { get; set; } = WorkloadPhase.Starting;
        public string? Error { get; set; }
        public int Restarts { get; set; }
        public bool Stopping { get; set; }
        public string? BundleId { get; set; }
    }

    public abstract bool CanHandle(Site site);

    /// <summary>How to start <paramref name="site"/> on <paramref name="port"/>; null with an error when it cannot start here.</summary>
    protected abstract ProcessStartInfo? Prepare(Site site, ConfigSnapshot snapshot, int port, out string? bundleId, out string? error);

    protected virtual string ReadinessPath(Site site) => "/";

    protected virtual TimeSpan StartupTimeout(Site site) => TimeSpan.FromSeconds(30);

    /// <summary>The loopback origin of a site that is running and ready here.</summary>
    protected bool TryGetReadyOrigin(string siteId, out Uri origin)
    {
        if (_instances.TryGetValue(siteId, out var instance) && instance.Phase == WorkloadPhase.Ready)
        {
            origin = new Uri($"http://127.0.0.1:{instance.Port}");
            return true;
        }
        origin = null!;
        return false;
    }

    protected IEnumerable<Instance> Instances => _instances.Values;

    public async Task HandleAsync(HttpContext context, Site site)
    {
        if (!TryGetReadyOrigin(site.Id, out var origin))
        {
            NodePipeline.WriteSiteUnavailable(context);
            return;
        }
        NodePipeline.Answer(context, await _forwarder.ForwardToAsync(context, origin, site.Slug, site.Policy.RequestTimeout, context.RequestAborted).ConfigureAwait(false));
    }

    public async Task ReconcileAsync(IReadOnlyList<Site> sites, ConfigSnapshot snapshot, CancellationToken cancellationToken)
    {
        // A site whose desired state is Stopped counts as unwanted, so its instance is stopped
        // below. Duplicate site ids make ToDictionary throw.
        var wanted = sites.Where(s => s.DesiredState != SiteState.Stopped).ToDictionary(s => s.Id, StringComparer.Ordinal);
        // Copied to a list first so the removals StopAsync makes don't run while the keys are
        // being enumerated.
        foreach (var id in _instances.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
        {
            await StopAsync(id).ConfigureAwait(false);
        }
        foreach (var site in wanted.Values)
        {
            // The running instance is kept only when the workload and restart generation match and
            // it has not failed. A Failed instance is therefore retried on every reconcile.
            if (_instances.TryGetValue(site.Id, out var running)
                && Equals(running.Site.Workload, site.Workload)
                && running.Site.RestartGeneration == site.RestartGeneration
                && running.Phase != WorkloadPhase.Failed)
            {
                // The newer Site is swapped in without a restart, so later forwards use its slug
                // and policy.
                running.Site = site;
                continue;
            }
            // A no-op when nothing runs. Otherwise the old process is killed and its entry removed
            // before the new one starts.
            await StopAsync(site.Id).ConfigureAwait(false);
            await StartAsync(site, snapshot, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RestartAsync(Site site, CancellationToken cancellationToken)
    {
        // The site is stopped even when it is not to start again, which is how a Stopped site is
        // brought down.
        await StopAsync(site.Id).ConfigureAwait(false);
        if (site.DesiredState != SiteState.Stopped)
        {
            await StartAsync(site, _runtime.Snapshot, cancellationToken).ConfigureAwait(false);
        }
    }

    public SiteRuntimeStatus Describe(Site site)
    {
        if (!_instances.TryGetValue(site.Id, out var instance))
        {
            // With no instance the site reports Stopped. It wants 0 instances when its desired
            // state is Stopped, otherwise 1.
            return new SiteRuntimeStatus { SiteId = site.Id, Phase = WorkloadPhase.Stopped, DesiredInstances = site.DesiredState == SiteState.Stopped ? 0 : 1 };
        }
        return new SiteRuntimeStatus
        {
            SiteId = site.Id,
            Phase = instance.Phase,
            ReadyInstances = instance.Phase == WorkloadPhase.Ready ? 1 : 0,
            DesiredInstances = 1,
            LastError = instance.Error,
            RestartCount = instance.Restarts,
            ServingBundleId = instance.Phase == WorkloadPhase.Ready ? instance.BundleId : null,
        };
    }

    private async Task StartAsync(Site site, ConfigSnapshot snapshot, CancellationToken cancellationToken)
    {
        var instance = new Instance { Site = site, Port = FreeLoopbackPort() };
        // Only the restart after an exit finds the old entry here. Reconcile and Restart call
        // StopAsync first, which removes it, so their count starts again at 0.
        var previous = _instances.TryGetValue(site.Id, out var old) ? old.Restarts : 0;
        instance.Restarts = previous;
        // Registered before Prepare so Describe shows Starting or Failed at once. Replacing the
        // entry also voids any pending restart of the old instance, which checks ReferenceEquals.
        _instances[site.Id] = instance;

        var start = Prepare(site, snapshot, instance.Port, out var bundleId, out var error);
        instance.BundleId = bundleId;
        if (start is null)
        {
            instance.Phase = WorkloadPhase.Failed;
            instance.Error = error;
            Logger.LogWarning("Site {Slug} cannot start here: {Error}", site.Slug, error);
            return;
        }
        // Redirection needs UseShellExecute off, and BeginOutputReadLine and BeginErrorReadLine
        // need the redirection.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        // Set after Prepare, so these override any PORT or ASPNETCORE_URLS the workload's own
        // environment carries.
        start.Environment["PORT"] = instance.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        start.Environment["ASPNETCORE_URLS"] = $"http://127.0.0.1:{instance.Port}";

        Process process;
        try
        {
            process = await _launcher.StartAsync(start, site.Id).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            instance.Phase = WorkloadPhase.Failed;
            instance.Error = ex.Message;
            Logger.LogError("Site {Slug} could not start: {Message}", site.Slug, ex.Message);
            return;
        }
        instance.Process = process;
        process.OutputDataReceived += (_, e) => Capture(site, LogKind.Stdout, SiteLogLevel.Information, e.Data);
        process.ErrorDataReceived += (_, e) => Capture(site, LogKind.Stderr, SiteLogLevel.Error, e.Data);
        // Without this, Exited never fires and a crashed child is not restarted.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => OnExited(instance, process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Logger.LogInformation("Started {Slug} as process {Pid} on port {Port}.", site.Slug, process.Id, instance.Port);
        // Readiness is polled in the background so reconcile does not block for the startup
        // timeout. The loop itself watches the token.
        _ = Task.Run(() => AwaitReadyAsync(instance, process, cancellationToken), CancellationToken.None);
    }

    private async Task AwaitReadyAsync(Instance instance, Process process, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + StartupTimeout(instance.Site);
        var url = new Uri(new Uri($"http://127.0.0.1:{instance.Port}"), ReadinessPath(instance.Site));
        while (DateTime.UtcNow < deadline && !instance.Stopping && !process.HasExited && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var response = await _probe.GetAsync(url, cancellationToken).ConfigureAwait(false);
                // Any status below 500 counts as ready, so a 404 on the readiness path still lets
                // the site serve.
                if ((int)response.StatusCode < 500)
                {
                    instance.Phase = WorkloadPhase.Ready;
                    instance.Error = null;
                    Logger.LogInformation("Site {Slug} is ready on port {Port}.", instance.Site.Slug, instance.Port);
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
            }
            // At 250ms between attempts, a refused connection is retried about 120 times within
            // the default 30s.
            await Task.Delay(250, CancellationToken.None).ConfigureAwait(false);
        }
        // A stop, or an exit that OnExited already handles, is left alone. The kill raises Exited,
        // so OnExited schedules a restart and keeps this message as the error.
        if (!instance.Stopping && !process.HasExited)
        {
            instance.Phase = WorkloadPhase.Failed;
            instance.Error = $"Not ready on {url.AbsolutePath} within {StartupTimeout(instance.Site).TotalSeconds:0}s.";
            Logger.LogWarning("Site {Slug}: {Error}", instance.Site.Slug, instance.Error);
            Kill(process);
        }
    }

    private void OnExited(Instance instance, Process process)
    {
        // The launcher forgets the pid on every exit, including exits caused by StopAsync.
        _launcher.Forget(process.Id);
        if (instance.Stopping || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        instance.Phase = WorkloadPhase.Failed;
        // ??= keeps an earlier error, such as the readiness timeout, instead of the exit code.
        instance.Error ??= $"Exited with code {process.ExitCode}.";
        instance.Restarts++;
        Logger.LogWarning("Site {Slug} exited ({Error}); restarting.", instance.Site.Slug, instance.Error);
        // Backoff in seconds is 1 << min(restarts, 5), capped at 30. The first restart waits 2s,
        // the second 4s, and the fifth and later 30s.
        var delay = TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(instance.Restarts, 5)));
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay).ConfigureAwait(false);
            // The restart happens only if the handler is not disposed and the entry is still this
            // instance. A stop or a newer start in the meantime drops it. The latest snapshot is
            // used.
            if (Volatile.Read(ref _disposed) == 0 && _instances.TryGetValue(instance.Site.Id, out var current) && ReferenceEquals(current, instance))
            {
                await StartAsync(instance.Site, _runtime.Snapshot, CancellationToken.None).ConfigureAwait(false);
            }
        });
    }

    private async Task StopAsync(string siteId)
    {
        // Removing first means only one caller goes on to kill the process, and Describe reports
        // Stopped right away.
        if (!_instances.TryRemove(siteId, out var instance))
        {
            return;
        }
        // Set before Kill so OnExited and the readiness loop don't treat this exit as a failure.
        instance.Stopping = true;
        instance.Phase = WorkloadPhase.Stopped;
        if (instance.Process is { } process)
        {
            Kill(process);
            // After 5s the stop logs and returns anyway; the entry is already gone.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Logger.LogWarning("Process {Pid} of {Slug} did not exit within 5s.", process.Id, instance.Site.Slug);
            }
            // Forgotten here as well because the exit may not have been observed within the wait.
            _launcher.Forget(process.Id);
        }
    }

    private void Capture(Site site, LogKind kind, SiteLogLevel level, string? line)
    {
        // Null arrives when the stream closes. Blank lines are dropped too.
        if (!string.IsNullOrWhiteSpace(line))
        {
            _logs.Enqueue(SiteLogs.Capture(site.Id, _runtime.NodeId, kind, level, "console", line));
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // The whole tree is killed so processes the child started do not outlive it.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    private static int FreeLoopbackPort()
    {
        // Port 0 lets the OS pick a free port. The listener is released on return so the child can
        // bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Only the first call does anything.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        foreach (var instance in _instances.Values)
        {
            // Set before Kill so these exits schedule no restart. Dispose does not wait for the
            // processes.
            instance.Stopping = true;
            if (instance.Process is { } process)
            {
                Kill(process);
            }
        }
        _instances.Clear();
        _probe.Dispose();
    }
}
