using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Core.Analytics;
using Elvitia.Srv.Core.Balancing;
using Elvitia.Srv.Core.Membership;
using Elvitia.Srv.Host;
using Elvitia.Srv.Host.Analytics;
using Elvitia.Srv.Host.Config;
using Elvitia.Srv.Host.Lead;
using Elvitia.Srv.Host.Logging;
using Elvitia.Srv.Host.Node;
using Elvitia.Srv.Host.Tls;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Net.Http.Headers;
using System.Net.Security;

// One process, one job, decided at boot by --role. Running separate host
// and worker binaries was considered and rejected: almost all of the work
// is shared (Kestrel, forwarding, configuration, updates, logging), and a
// second binary is a second thing to keep versioned, deployed, and updated
// in step.
public class Program
{
    /// <summary>
    /// Exit codes are the installer's own, 2 for an unknown option, 1 for invalid options, and 0
    /// after a normal shutdown.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Install handling has to run before the host is built.
        if (ServiceInstaller.TryHandle(args) is { } installExit)
        {
            return installExit;
        }

        // AddCommandLine accepts any "--key" as a configuration key, so without this check a
        // misspelt option would be silently ignored instead of rejected.
        var unknownOption = UnknownCommandLineOption(args);
        if (unknownOption != null)
        {
            // Refuse with the one useful line rather than an exception.
            Console.Error.WriteLine($"srvd: unknown option '{unknownOption}'.");
            // Sorted so the list reads the same on every run.
            Console.Error.WriteLine($"      known options: {string.Join(", ", CommandLineAliases.Map.Keys.Order())}");
            return 2;
        }

        var builder = WebApplication.CreateSlimBuilder(args);

        // Each call takes effect only under its own service manager, so one binary runs as a
        // Windows service, a systemd unit or a console process.
        builder.Host.UseWindowsService(service => service.ServiceName = "srvd");
        builder.Host.UseSystemd();

        // These sources come after the builder's defaults and so override them. The command line,
        // added last, overrides SRV_ variables. The prefix is stripped, so SRV_role is read as
        // "role".
        builder.Configuration.AddEnvironmentVariables(prefix: "SRV_");
        builder.Configuration.AddCommandLine(args, CommandLineAliases.Map);

        // Bind sets only the properties whose keys exist under "Srv"; the rest keep the SrvOptions
        // defaults.
        var options = new SrvOptions();
        builder.Configuration.GetSection("Srv").Bind(options);

        // Keys that are not valid bind names.
        ApplyDirectBindings(options, builder.Configuration);

        // setup.json is the lowest-precedence layer of all, so the value on
        // the line that started this process always wins.
        HostSetupOverlay.TryApply(options);

        // Rewritten before validation, so Validate sees the rewritten value.
        if (options.ControlPlaneEndpoint is not null)
        {
            options.ControlPlaneEndpoint = ConnectableEndpoint.Rewritten(options.ControlPlaneEndpoint);
        }

        // Runs after every layer, including setup.json, so it judges the final values. A failure
        // exits with 1 before the state directory is touched.
        var validationError = options.Validate();
        if (validationError is not null)
        {
            Console.Error.WriteLine($"srv: {validationError}");
            return 1;
        }

        // Must exist before the join token file is read or written in it. Does nothing when the
        // directory already exists.
        Directory.CreateDirectory(options.StateDirectory);
        var createdToken = false;
        // A token given in configuration is used as is. Only a lead without one loads or generates
        // the file's token. The generation is logged after the host is built, once a logger
        // exists.
        if (options.IsLead && string.IsNullOrWhiteSpace(options.JoinToken))
        {
            options.JoinToken = JoinTokenFile.LoadOrCreate(options.StateDirectory, out createdToken);
        }

        builder.Services.Configure<HostOptions>(host =>
        {
            // By default the host stops the whole process when any background service throws. Here
            // a failing service ends on its own and the rest keep serving.
            host.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
        });

        // This is the same instance filled in above, so every consumer sees the final values.
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<SrvRuntime>();
        // The per-SNI certificate selector, consulted on every TLS handshake.
        builder.Services.AddSingleton(sp => new CertificateSelector(
            sp.GetRequiredService<ILogger<CertificateSelector>>(),
            Path.Combine(options.StateDirectory, "tls-fallback")));
        builder.Services.AddHttpClient();

        // Every node keeps its own analytics store: the lead for its ingress
        // request and access logs, a worker for its proxied requests and
        // access logs, whichever machine it runs on. Holding the machine
        // ring here means a worker co-hosted with a lead in one process
        // shares the machine's ring rather than constructing a second one
        // the shared background hosts would never drain.
        builder.Services.AddSingleton(_ => AnalyticsRing.ForMachine(options.AnalyticsRingCapacity));
        builder.Services.AddSingleton(new AnalyticsOptions { Directory = options.ResolveAnalyticsDirectory() });
        builder.Services.AddSingleton<AnalyticsRecorder>();
        // Segments are tagged with the runtime's NodeRuntimeId.
        builder.Services.AddSingleton(sp =>
        {
            var runtime = sp.GetRequiredService<SrvRuntime>();
            // The id is read each time the store calls the delegate, not captured here, so a value
            // the runtime sets later is used.
            return new SegmentStore(sp.GetRequiredService<AnalyticsOptions>(), () => runtime.NodeRuntimeId);
        });
        builder.Services.AddSingleton(sp => new AnalyticsDrainPump(
            sp.GetRequiredService<AnalyticsRing>(),
            sp.GetRequiredService<SegmentStore>()));
        builder.Services.AddHostedService<AnalyticsDrainService>();

        builder.Services.AddHostedService<AnalyticsShipperService>();

        // Every node keeps its own logs and ships them toward the lead under
        // the same authority as its analytics. The host buffer is a singleton
        // so a logger resolved for any worker co-hosted in this process feeds
        // the one ring the Host Logs page reads.
        builder.Services.AddSingleton<HostLogBuffer>();
        // Added alongside the default providers, so every logger in the process also writes to the
        // host buffer.
        builder.Services.AddSingleton<ILoggerProvider, HostLogLoggerProvider>();
        builder.Services.AddHostedService<LogShipperService>();
        builder.Services.AddHostedService<NodeReportService>();

        // The node's last applied config snapshot. Restored on boot when the
        // control plane is unreachable, so a restart during an outage does not
        // strand a node. See SnapshotCache for the trust rules.
        builder.Services.AddSingleton<SnapshotCache>(sp => new SnapshotCache(
            options.ResolveSnapshotCachePath(),
            sp.GetRequiredService<ILogger<SnapshotCache>>()));
        // Relative paths without a leading slash resolve against BaseAddress. A base with a path
        // part therefore needs a trailing slash for that part to be kept.
        builder.Services.AddSingleton<ISnapshotSource>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var loggers = sp.GetRequiredService<ILoggerFactory>();
            if (options.Role == NodeRole.Node)
            {
                return new ControlPlaneSnapshotSource(
                    factory.CreateClient("lead"),
                    "control/config",
                    loggers.CreateLogger<ControlPlaneSnapshotSource>());
            }
            // A worker given the control base reads config from it; one that
            // is given no control base keeps the local registry file, which
            // remains the disconnected mode.
            if (options.ControlPlaneEndpoint is not null)
            {
                return new ControlPlaneSnapshotSource(
                    factory.CreateClient("control-plane"),
                    "api/v1/config",
                    loggers.CreateLogger<ControlPlaneSnapshotSource>());
            }
            return new FileSnapshotSource(
                Path.Combine(options.StateDirectory, "sites.json"),
                loggers.CreateLogger<FileSnapshotSource>());
        });
        builder.Services.AddHostedService<ConfigSyncService>();
        // With no LeadEndpoint the client has no BaseAddress, and a request on a relative path
        // then throws.
        builder.Services.AddHttpClient("lead", client =>
        {
            if (options.LeadEndpoint is not null)
            {
                client.BaseAddress = options.LeadEndpoint;
            }
        });
        builder.Services.AddHttpClient("control-plane", client =>
        {
            if (options.ControlPlaneEndpoint is not null)
            {
                client.BaseAddress = ConnectableEndpoint.Rewritten(options.ControlPlaneEndpoint);
            }
            if (!string.IsNullOrEmpty(options.ControlPlaneToken))
            {
                // Set on this named client only; the "lead" client carries no bearer token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.ControlPlaneToken);
            }
        });
        // The registry is owned by the runtime: constructed once for the
        // process and reconfigured on every snapshot. The balancer holds the
        // same instance, which is what makes a config change reach routing.
        builder.Services.AddSingleton(sp => new NodeRegistry(sp.GetRequiredService<SrvRuntime>().Snapshot.Cluster));

        builder.Services.AddSingleton<IRandomSource, SharedRandomSource>();
        builder.Services.AddSingleton<INodeSelector, PowerOfTwoChoicesBalancer>();
        // One invoker serves all forwarding. Connections are recycled after two minutes so DNS
        // changes are picked up. Bodies pass through still encoded. Redirects and cookies go back
        // to the client untouched rather than being followed or stored.
        builder.Services.AddSingleton<System.Net.Http.HttpMessageInvoker>(_ => new System.Net.Http.HttpMessageInvoker(
            new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
                EnableMultipleHttp2Connections = true,
                AutomaticDecompression = System.Net.DecompressionMethods.None,
                AllowAutoRedirect = false,
                UseCookies = false,
            }));

        builder.Services.AddSingleton<RequestForwarder>();
        builder.Services.AddSingleton<LeadPipeline>();
        builder.Services.AddSingleton<EnrollmentBook>();
        builder.Services.AddSingleton<ApprovedEnrollmentSync>();
        builder.Services.AddSingleton<LeadControlApi>();
        builder.Services.AddHostedService<MembershipSweepService>();

        builder.Services.AddSingleton<NodeLoadTracker>();
        builder.Services.AddSingleton(sp => new ChildProcessLedger(
            options.ResolveChildProcessLedgerPath(),
            sp.GetRequiredService<ILogger<ChildProcessLedger>>()));
        builder.Services.AddSingleton(sp => new ChildProcessLauncher(
            sp.GetRequiredService<ChildProcessLedger>(),
            sp.GetRequiredService<ILogger<ChildProcessLauncher>>()));

        // Order is the precedence, and it is decided here, in one place, rather
        // than discovered inside each handler.
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISiteHandler, StaticSiteHandler>());
        // TryAddEnumerable skips a second registration of the same implementation type.
        // Enumeration order is registration order.
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISiteHandler, ProxySiteHandler>());
        // ddb before the bundle and mail handlers, because a ddb site and a
        // managed-app site can share a host: ddb claims a domain (serving or not)
        // when it already counts as ddb, where the bundle handler would
        // otherwise take every one of its requests as a managed app.
        builder.Services.AddSingleton<AlnoVioSiteHandler>();
        // Both the origins interface and the handler list resolve this one singleton, so they
        // share its state.
        builder.Services.AddSingleton<IAlnoVioLocalOrigins>(sp => sp.GetRequiredService<AlnoVioSiteHandler>());
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISiteHandler, AlnoVioSiteHandler>(sp => sp.GetRequiredService<AlnoVioSiteHandler>()));
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISiteHandler, ManagedAppSiteHandler>());
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISiteHandler, ElvitiaMailSiteHandler>());

        builder.Services.AddSingleton<BundleInventory>();
        builder.Services.AddSingleton<SiteHandlerRegistry>();
        builder.Services.AddSingleton<NodePipeline>();
        builder.Services.AddSingleton<NodeWorkloadCoordinator>();
        // Only a node reads bundles and updates from its lead. A lead or solo host reads them from
        // the control plane.
        if (options.Role == NodeRole.Node)
        {
            // The lead serves its own bundles locally, which is both the
            // common case and what keeps a lead usable while partitioned
            // from whatever store the workers fetch from.
            builder.Services.AddSingleton<IBundleSource, LeadBundleSource>();
            builder.Services.AddSingleton<IUpdateSource, LeadUpdateSource>();
        }
        else
        {
            builder.Services.AddSingleton<IBundleSource, ControlPlaneBundleSource>();
            builder.Services.AddSingleton<IUpdateSource, ControlPlaneUpdateSource>();
        }
        builder.Services.AddSingleton<IUpdateApplier, UpdateApplier>();
        builder.Services.AddSingleton<UpdateWake>();
        // Registered for every role so anything can resolve it, but only a lead runs it as a
        // hosted service.
        builder.Services.AddSingleton<TcpRelayService>();

        if (options.IsLead)
        {
            builder.Services.AddHostedService<UpdateRolloutService>();
            // Resolved from the registered singleton, so the two share one instance
            // instead of building a second relay that would dial its own control socket.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<TcpRelayService>());
        }

        if (options.IsWorker)
        {
            builder.Services.AddHostedService<NodeAgentService>();
            builder.Services.AddHostedService<BundleSyncService>();
            builder.Services.AddHostedService<UpdatePrefetchService>();
        }

        builder.WebHost.ConfigureKestrel((context, kestrel) =>
        {
            // This callback runs when the server starts, after Build, which is why services can be
            // resolved here.
            var selector = kestrel.ApplicationServices.GetRequiredService<CertificateSelector>();

            // The header only advertises the proxy to its clients; nothing
            // generated here is security-sensitive, and Kestrel otherwise
            // stamps every response with its own name and version.
            kestrel.AddServerHeader = false;
            // No body size limit, so uploads of any size pass. Kestrel's default would reject
            // bodies over about 30 MB.
            kestrel.Limits.MaxRequestBodySize = null;

            if (options.IsLead)
            {
                // Kestrel limits are server-wide, so this timeout also covers the node port when a
                // worker shares this process with a lead.
                kestrel.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(905);

                // A port of zero or below leaves that listener out. The control port is always
                // bound.
                if (options.HttpPort > 0)
                {
                    ListenOn(kestrel, options.BindAddress, options.HttpPort);
                }
                if (options.HttpsPort > 0)
                {
                    ListenOn(kestrel, options.BindAddress, options.HttpsPort, listen =>
                    {
                        // Chosen per connection from the SNI name. A client that sends no SNI
                        // gives the selector a null or empty name.
                        listen.UseHttps(new TlsHandshakeCallbackOptions
                        {
                            OnConnection = context => ValueTask.FromResult(new SslServerAuthenticationOptions
                            {
                                ServerCertificateContext = selector.Select(context.ClientHelloInfo.ServerName),
                            }),
                        });
                    });
                }

                // Any address: this port serves enrolling machines whose
                // address we do not know in advance, so the control surface
                // is protected by the join token and admin secret rather than
                // by who is connecting.
                ListenOn(kestrel, options.BindAddress, options.ControlPort);
            }

            if (options.IsWorker)
            {
                if (options.Role == NodeRole.Solo)
                {
                    // Loopback only: the one forwarder that dials it is on
                    // this machine.
                    kestrel.ListenLocalhost(options.NodePort);
                }
                else
                {
                    ListenOn(kestrel, options.BindAddress, options.NodePort);
                }
            }
        });

        var app = builder.Build();

        // Once started, report how the last self-update went.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var updatesDir = Path.Combine(options.StateDirectory, "updates");
                    Elvitia.Srv.Host.Node.DdbBinaryRefresh.ReportDrainTimeouts(
                        updatesDir,
                        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Updates"));
                    var gatedSites = Elvitia.Srv.Host.Node.DdbBinaryRefresh.ReadGatedSites(
                        updatesDir, Elvitia.Srv.Abstractions.SrvVersion.Current);
                    if (gatedSites is not null)
                    {
                        // Refresh has already swapped files. Keep the new mark
                        // unproven until the ddb it carried coordinates with the
                        // nodes and demonstrably serves its sites again.
                        Elvitia.Srv.Host.Node.DdbBinaryRefresh.LogCurrentVersion(
                            AppContext.BaseDirectory,
                            app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Updates"),
                            "after swap");
                        var ddb = app.Services.GetRequiredService<AlnoVioSiteHandler>();
                        var gate = Elvitia.Srv.Host.Node.DdbBinaryRefresh.RunGateAsync(
                            gatedSites,
                            ddb.DescribeAll,
                            Elvitia.Srv.Host.Node.DdbBinaryRefresh.GateTimeout,
                            TimeSpan.FromSeconds(1),
                            app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Updates"),
                            app.Lifetime.ApplicationStopping);
                        // Started before the gate is awaited, so the stable window runs alongside
                        // the gate rather than after it. A gate that uses part of the window only
                        // shortens the wait that remains.
                        var stable = Task.Delay(
                            Elvitia.Srv.Abstractions.UpdateHealth.StableWindow,
                            app.Lifetime.ApplicationStopping);
                        var gateResult = await gate.ConfigureAwait(false);
                        // Any result other than Healthy returns without a report, so the update is
                        // not marked healthy on this boot.
                        if (gateResult != Elvitia.Srv.Host.Node.DdbBinaryRefresh.GateResult.Healthy)
                        {
                            return;
                        }
                        try
                        {
                            await stable.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // A shutdown during the stable window also ends without a report.
                            return;
                        }
                    }

                    // When the gate ran, the stable window has already elapsed, so no further
                    // delay is asked for here. Otherwise the full window is waited here.
                    var (healthy, verdict) = await Elvitia.Srv.Abstractions.UpdateHealth.ReportHealthyAfterAsync(
                        updatesDir,
                        "srvd",
                        Elvitia.Srv.Abstractions.SrvVersion.Current,
                        gatedSites is null
                            ? Elvitia.Srv.Abstractions.UpdateHealth.StableWindow
                            : TimeSpan.Zero,
                        app.Lifetime.ApplicationStopping);
                    if (healthy && verdict is not null)
                    {
                        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Updates");
                        // Not every verdict is an alarm: only a roll-back is
                        // critical, and a hold is reported as an error.
                        var severity = Elvitia.Srv.Abstractions.UpdateHealth.Severity(verdict);
                        var level = severity switch
                        {
                            Elvitia.Srv.Abstractions.VerdictSeverity.Critical => LogLevel.Critical,
                            Elvitia.Srv.Abstractions.VerdictSeverity.Error => LogLevel.Error,
                            _ => LogLevel.Information,
                        };
                        log.Log(level, "Last self-update: {Verdict}. Running {Version}.",
                            verdict, Elvitia.Srv.Abstractions.SrvVersion.Current);
                        Elvitia.Srv.Host.Node.DdbBinaryRefresh.WarnOnRollback(updatesDir, verdict, log);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // An unreadable updates directory only costs this boot's report.
                }
            });
        });

        // Certificates are pushed into SrvRuntime by the config sync, and held
        // in memory there. Wiring this here keeps the TLS layer ignorant of
        // where that comes from, which matters when the source becomes a
        // control plane rather than a local file.
        var runtime = app.Services.GetRequiredService<SrvRuntime>();
        var certificates = app.Services.GetRequiredService<CertificateSelector>();
        // Subscribed before RunAsync starts the hosted services, so the config sync's first
        // snapshot reaches every handler. Handlers run in the order they are added here.
        runtime.SnapshotApplied += certificates.Apply;

        var registry = app.Services.GetRequiredService<NodeRegistry>();
        runtime.SnapshotApplied += snapshot =>
        {
            // Reconfigure rather than replace, so the balancer's reference to
            // the registry stays valid and its member counts are kept.
            registry.ApplySettings(snapshot.Cluster);
            // Before sites are reported back so the balancer can tell a node
            // that has begun draining from one that simply has not, and
            // before prefetch reads it to decide what not to download.
            registry.ApplyActiveReleases(snapshot.Sites);
        };

        // Wake the prefetcher whenever a snapshot is applied.
        var updateWake = app.Services.GetRequiredService<UpdateWake>();
        // Added last, so the wake fires only after the registry has taken the snapshot's active
        // releases.
        runtime.SnapshotApplied += _ => updateWake.Request();

        // The lead always applies them. With the default known proxies, only headers from a
        // loopback peer are honoured.
        if (options.TrustForwardedHeaders || options.Role == NodeRole.Lead)
        {
            app.UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor
                                 | ForwardedHeaders.XForwardedHost
                                 | ForwardedHeaders.XForwardedProto,
            });
        }

        if (options.IsWorker)
        {
            // Before the handler takes its first request: a crashed prior run
            // otherwise leaves processes holding the ports the new run needs,
            // which the readiness gate turns into a restart loop.
            var reaped = app.Services.GetRequiredService<ChildProcessLedger>().ReapPreviousGeneration();
            if (reaped > 0)
            {
                app.Logger.LogWarning("Terminated {Count} app process(es) left behind by a previous run of this node.", reaped);
            }
        }

        var pipeline = app.Services.GetRequiredService<LeadPipeline>();
        var control = app.Services.GetRequiredService<LeadControlApi>();
        var nodePipeline = app.Services.GetRequiredService<NodePipeline>();

        // Requests are dispatched by the port the connection arrived on. The node port is checked
        // first, so it wins over lead handling if ports coincide. Other lead ports, HTTP and HTTPS
        // alike, go to the public pipeline.
        app.Run(async context =>
        {
            // Forwarded headers do not change LocalPort, so routing always follows the real
            // listener.
            var port = context.Connection.LocalPort;

            // A worker serves its site surface on the node port.
            if (options.IsWorker && port == options.NodePort)
            {
                await nodePipeline.HandleAsync(context);
                return;
            }

            if (options.IsLead && port == options.ControlPort)
            {
                var handled = await control.TryHandleAsync(context);
                if (!handled)
                {
                    // Unknown control paths get an empty 404.
                    context.Response.StatusCode = 404;
                }
                return;
            }

            if (options.IsLead)
            {
                await pipeline.HandleAsync(context);
                return;
            }

            context.Response.StatusCode = 404;
        });

        app.Logger.LogInformation(
            "srv starting as {Role} ({Processors} cores, {Memory} MB available). State: {State}. Control plane: {ControlPlane}",
            options.Role,
            Environment.ProcessorCount,
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
            options.StateDirectory,
            options.ControlPlaneEndpoint?.ToString() ?? "(none)");

        if (createdToken)
        {
            app.Logger.LogInformation(
                "Generated a cluster join token at {Path}.", JoinTokenFile.PathIn(options.StateDirectory));
        }

        // Returns when the host shuts down, giving exit code 0.
        await app.RunAsync();
        return 0;
    }

    // Every address unless --bind names one (servers run here bind 127.0.0.1).
    private static void ListenOn(Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions kestrel, System.Net.IPAddress? bind, int port,
        Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions>? configure = null)
    {
        if (bind is null)
        {
            kestrel.ListenAnyIP(port, configure ?? (_ => { }));
        }
        else
        {
            kestrel.Listen(bind, port, configure ?? (_ => { }));
        }
    }

    // Keys the binder cannot reach, applied directly onto the options.
    internal static void ApplyDirectBindings(SrvOptions options, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Enum.TryParse ignores case and also accepts a number. A value that fails to parse leaves
        // the bound role in place.
        if (Enum.TryParse<NodeRole>(configuration["role"], ignoreCase: true, out var role))
        {
            options.Role = role;
        }
        if (Uri.TryCreate(configuration["lead"], UriKind.Absolute, out var lead))
        {
            options.LeadEndpoint = lead;
        }
        if (Uri.TryCreate(configuration["control-plane"], UriKind.Absolute, out var controlPlane))
        {
            options.ControlPlaneEndpoint = controlPlane;
        }
        var joinToken = configuration["join-token"];
        // Empty values are ignored, so an empty switch cannot clear a bound value.
        if (joinToken is { Length: > 0 })
        {
            options.JoinToken = joinToken;
        }
        var controlToken = configuration["control-token"];
        if (controlToken is { Length: > 0 })
        {
            options.ControlPlaneToken = controlToken;
        }
        var name = configuration["name"];
        if (name is { Length: > 0 })
        {
            options.Name = name;
        }
        var state = configuration["state"];
        if (state is { Length: > 0 })
        {
            options.StateDirectory = state;
        }
        // A non-numeric value is ignored and the earlier port stays. Zero or a negative number
        // passes through.
        if (int.TryParse(configuration["http-port"], out var http))
        {
            options.HttpPort = http;
        }
        if (int.TryParse(configuration["https-port"], out var https))
        {
            options.HttpsPort = https;
        }
        if (int.TryParse(configuration["control-port"], out var control))
        {
            options.ControlPort = control;
        }
        if (int.TryParse(configuration["node-port"], out var node))
        {
            options.NodePort = node;
        }
        if (System.Net.IPAddress.TryParse(configuration["bind"], out var bind))
        {
            options.BindAddress = bind;
        }
        // The address other machines should reach this one at; empty leaves detection in charge.
        if (Uri.TryCreate(configuration["advertise"], UriKind.Absolute, out var advertise))
        {
            options.AdvertisedEndpoint = advertise;
        }
    }

    // Names a `--` token that no alias declares, so a typo is caught before launch.
    // Tokens containing a colon are keyed pairs and pass.
    internal static string? UnknownCommandLineOption(string[] args)
    {
        foreach (var argument in args)
        {
            // Values after a switch, such as web1 in "--name web1", are skipped here.
            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }
            var token = argument[2..];
            var equals = token.IndexOf('=', StringComparison.Ordinal);
            if (equals >= 0)
            {
                // "--http-port=8080" is checked as "http-port".
                token = token[..equals];
            }
            // A keyed pair like "--Srv:HttpPort=8080" passes, as does a bare "--".
            if (token.Contains(':', StringComparison.Ordinal)
                || token.Length == 0
                || CommandLineAliases.Map.ContainsKey("--" + token))
            {
                continue;
            }
            // The whole argument is returned, value included, and printed as is.
            return argument;
        }
        return null;
    }
}
