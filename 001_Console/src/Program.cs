/*
 * Starts the Elvitia host process. It sets up crash logging and lets Velopack handle its install
 * hooks. With --updater it only runs the legacy updater; otherwise it builds an ASP.NET Core gRPC
 * server with authentication, inference backends and command handlers. Settings are loaded once
 * before the builder exists so runtimes can be downloaded first, and that same settings instance
 * is registered for later use. After the host starts, a background task configures backends, loads
 * models and tools, then keeps the Orc connection open until shutdown. Interactive sessions show a
 * TUI dashboard fed by logging and console output; other runs simply run the host until stopped.
 */
using System.Net;
using Elvitia.Host.Console;
using Elvitia.Host.Console.Tui;
using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.Extensions;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.LlamaSharp;
using Elvitia.Inference.OnnxRuntime;
using Elvitia.Inference.Models;
using Elvitia.Inference.StableDiffusion;
using Elvitia.Inference.Whisper;
using Elvitia.Inference.Piper;
using Elvitia.Host.Console.Background;
using Elvitia.Host.Console.Authentication;
using Elvitia.Host.Console.Services;
using Elvitia.Host.Core.Tools;
using Elvitia.SDK.Extensions;
using Elvitia.SDK.Models;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;
using Velopack;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;

public class Program
{
    public static IServiceProvider? Services { get; private set; }
    /// <summary>
    /// Assigned once in Main right after Build; the lifetime callbacks read it to resolve services,
    /// so they depend on that assignment having happened first.
    /// </summary>
    public static WebApplication? App { get; private set; }

    /// <summary>
    /// Where we write unhandled exception info, so failures are observable
    /// even when no debugger is attached.
    /// </summary>
    private static readonly string CrashLogPath = Path.Combine(
        Path.GetTempPath(), "elvitia-host-crash.log");

    /// <summary>
    /// Appends a UTC round-trip timestamp, the source tag, the innermost exception message and the
    /// full exception text to CrashLogPath. Any I/O failure is swallowed, so a call from a global
    /// handler cannot raise a second exception.
    /// </summary>
    private static void LogFatal(string source, Exception ex)
    {
        try
        {
            var line = $"[{DateTime.UtcNow:O}] {source}\n" +
                       $"Message: {ex.GetBaseException().Message}\n{ex}\n\n";
            // AppendAllText creates the file on first use, so entries from successive crashes
            // accumulate instead of replacing each other.
            File.AppendAllText(CrashLogPath, line);
        }
        catch { /* best effort — never throw out of the handler */ }
    }

    /// <summary>
    /// Runs the whole host lifecycle inside one try. Any exception from startup, the dashboard or
    /// shutdown therefore ends in the crash log and a console message.
    /// </summary>
    static async Task Main(string[] args)
    {
        // Wire up global exception handlers as the very first thing — anything
        // past this point that explodes (before the host even runs) gets logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed as object, so only Exception instances are logged.
            if (e.ExceptionObject is Exception ex) LogFatal("AppDomain.UnhandledException", ex);
        };
        // Raised when a faulted task's exception was never observed, which covers fire-and-forget
        // work such as the startup task below.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogFatal("TaskScheduler.UnobservedTaskException", e.Exception);
        };

        try
        {
            // Velopack hook must run before anything else
            VelopackApp.Build()
                .OnAfterInstallFastCallback(v => VelopackInstallHooks.OnAfterInstall(v))
                .OnAfterUpdateFastCallback(v => VelopackInstallHooks.OnAfterUpdate(v))
                .OnBeforeUninstallFastCallback(v => VelopackInstallHooks.OnBeforeUninstall(v))
                .Run();

            // Handle legacy updater mode (kept for backwards compat until all users migrate)
            if (args.Contains("--updater"))
            {
                // In this mode the process only copies itself over its parent installation and
                // relaunches it; the web host is never built.
                await HandleLegacyUpdate();
                return;
            }

            // Load settings before building host (we need root folder for runtime check)
            var settingsSvc = new DesktopSettingsService();
            // Loaded outside dependency injection so the runtime download can use it before the
            // builder exists; the same instance is registered as ISettingsService further down.
            await settingsSvc.LoadAsync();

            // Ensure GPU runtime is downloaded before loading the inference backend
            var updateSvc = new VelopackUpdateService(settingsSvc);
            updateSvc.ShowVersionNumber();
            await updateSvc.DownloadRuntimes();

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args
            });

            builder.WebHost.ConfigureKestrel(options =>
            {
                // Listens on every IPv4 interface on port 4242 with HTTP/2 only and no TLS
                // configured here, so gRPC clients must use cleartext HTTP/2.
                options.Listen(IPAddress.Any, 4242, listenOptions =>
                {
                    listenOptions.Protocols = HttpProtocols.Http2;
                });
            });

            builder.Services.AddRoutingCore();
            // The scheme name is used both as the default scheme and as the handler's registration
            // name, so the two strings must stay identical.
            builder.Services.AddAuthentication("ElvitiaAuthenticationScheme")
                .AddScheme<ElvitiaAuthenticationOptions, ElvitiaAuthenticationHandler>("ElvitiaAuthenticationScheme", options =>
                {
                });
            builder.Services.AddAuthorization();

            // Register the shared host client key provider.
            builder.Services.AddHostClientKeyProvider();

            builder.Services.AddGrpc(options => { });
            builder.Services.AddElvitiaClients();
            builder.Services.AddElvitiaServices();

            builder.Services.AddSingleton<OrcContainer>();
            // The unkeyed ITextInferenceBackend resolves to LlamaSharpTextBackend, while keyed
            // lookups select "LlamaSharp" or "OnnxRuntimeGenAI". Each registration is its own
            // singleton, so the unkeyed and keyed LlamaSharp backends are different objects.
            builder.Services.AddSingleton<ITextInferenceBackend, LlamaSharpTextBackend>();
            builder.Services.AddKeyedSingleton<ITextInferenceBackend, LlamaSharpTextBackend>("LlamaSharp");
            builder.Services.AddKeyedSingleton<ITextInferenceBackend, Elvitia.Inference.OnnxRuntime.OnnxRuntimeTextBackend>("OnnxRuntimeGenAI");
            builder.Services.AddSingleton<IImageGenerationBackend, StableDiffusionImageBackend>();
            builder.Services.AddSingleton<ISpeechToTextBackend, WhisperSpeechToTextBackend>();
            builder.Services.AddSingleton<ITextToSpeechBackend, PiperTextToSpeechBackend>();


            // AddWindowsService and AddSystemd only take effect when the process is actually
            // launched by that service manager, so the same binary still runs from a terminal.
            if (OperatingSystem.IsWindows())
                builder.Services.AddWindowsService();
            else if (OperatingSystem.IsLinux())
                builder.Services.AddSystemd();

            // Registers the instance already loaded above; the startup task resolves this exact
            // object and calls LoadAsync on it a second time.
            builder.Services.AddSingleton<ISettingsService>(settingsSvc);
            // A second VelopackUpdateService, built on the same settings instance, backs
            // IUpdateService.
            builder.Services.AddSingleton<IUpdateService>(new VelopackUpdateService(settingsSvc));
            builder.Services.AddHostedService<HeartbeatBackgroundService>();

            builder.Services.AddSingleton<ToolDelegationService>();
            builder.Services.AddSingleton<ShardStorageService>();
            builder.Services.AddSingleton<VectorDbService>();

            // Register all command handlers
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.ConnectRequestCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.SettingsRequestHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.InferenceRequestCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.RequiredUpdateCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.OrcRequestCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.VectorDbCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.PeerShardTransferCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.ToolExecutionCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.DownloadModelCommandHandler>();
            builder.Services.AddSingleton<Elvitia.Host.Core.CommandServices.Handlers.RemoveModelCommandHandler>();

            // Stays null when the session is not interactive. Later code uses that null test to
            // choose between the dashboard and a plain run, and passes the same test as a flag to
            // the model download.
            ActivityFeed? activityFeed = null;
            if (Environment.UserInteractive)
            {
                activityFeed = new ActivityFeed(500);
                builder.Services.AddSingleton(activityFeed);
                // Removing the default providers keeps log output away from the terminal under the
                // dashboard; the TUI provider becomes the only sink.
                builder.Logging.ClearProviders();
                builder.Logging.AddProvider(new TuiLoggerProvider(activityFeed));

                // Redirect raw Console output into the activity feed so ANSI control
                // codes don't corrupt the rendered dashboard. Save the original
                // stdout stream first — the dashboard's redraw path uses it directly
                // so its own output bypasses the redirect.
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                AnsiConsole.SetOutputStream(Console.Out);
                // Both stdout and stderr are replaced, so later Console writes from any library
                // land in the feed.
                Console.SetOut(new ActivityFeedTextWriter(activityFeed));
                Console.SetError(new ActivityFeedTextWriter(activityFeed));
            }

            // Build freezes the service collection, so all registrations must come before this
            // line.
            App = builder.Build();
            // Publishes the root provider through a static so code outside dependency injection
            // can resolve services. It is set before the host starts, so it is ready when the
            // lifetime callbacks fire.
            ElvitiaStaticSettings.Services = App.Services;

            // Order matters: routing picks the endpoint, authentication then establishes the
            // caller, and authorization checks the endpoint's requirements against that caller.
            App.UseRouting();

            App.UseAuthentication();
            App.UseAuthorization();

            App.MapGrpcService<Elvitia.Host.Console.RPCServices.InferenceRPC>();
            App.MapGrpcService<Elvitia.Host.Console.RPCServices.SettingsRPC>();
            App.MapGrpcService<Elvitia.Host.Console.RPCServices.PeerRPC>();
            App.MapGrpcService<Elvitia.Host.Console.RPCServices.DriveHostRPC>();
            App.MapGrpcService<Elvitia.Host.Console.RPCServices.ToolsRPC>();

            // Fire-and-forget: load models and connect to Orc in the background
            App.Lifetime.ApplicationStarted.Register(() =>
            {
                // Task.Run lets the ApplicationStarted callback return at once, so startup is not
                // blocked. The discarded task is never awaited; an exception escaping it only
                // reaches the UnobservedTaskException handler.
                _ = Task.Run(async () =>
                {
                    var scoped = App.Services.CreateScope();
                    var logger = scoped.ServiceProvider.GetService<ILogger<Program>>();
                    logger.LogInformation($"App lifetime started.");

                    //Load settings
                    var settingsService = scoped.ServiceProvider.GetService<Elvitia.Host.Core.Services.Interfaces.ISettingsService>();
                    await settingsService.LoadAsync();

                    // Check if setup wizard is needed (no secret key configured)
                    if (string.IsNullOrWhiteSpace(settingsService.Settings.Host.SecretKey))
                    {
                        if (Environment.UserInteractive)
                        {
                            // The wizard returns the entered key, or null when cancelled. Only a
                            // non-null key is stored, and the SaveAsync call below persists it.
                            var secretKey = SetupWizard.Run();
                            if (secretKey != null)
                            {
                                settingsService.Settings.Host.SecretKey = secretKey;
                            }
                            else
                            {
                                // User cancelled — signal the host to shut down cleanly (runs finally blocks)
                                App.Lifetime.StopApplication();
                                return;
                            }
                        }
                        else
                        {
                            // Without a console no wizard can run, so the task ends before
                            // backends are configured or Orc is contacted. The gRPC host itself
                            // keeps running.
                            logger.LogError("No secret key configured. Run the host interactively to complete setup.");
                            return;
                        }
                    }

                    //Set the Static settings
                    ElvitiaStaticSettings.OrcUseSSL = settingsService.Settings.Host.OrcUseSSL;
                    // Missing values fall back to host "orc.example" and port 443; OrcUseSSL and
                    // SecretKey are copied as they are.
                    ElvitiaStaticSettings.OrcIpAddressOrDomain = settingsService.Settings.Host.OrcIpAddressOrDomain ?? "orc.example";
                    ElvitiaStaticSettings.OrcPort = settingsService.Settings.Host.OrcPort ?? 443;
                    ElvitiaStaticSettings.SecretKey = settingsService.Settings.Host.SecretKey;

                    //Save settings
                    await settingsService.SaveAsync();


                    //Configure the model backends
                    var onnxBackend = scoped.ServiceProvider.GetService<ITextInferenceBackend>();

                    // One configuration serves both the text and speech-to-text backends, and it
                    // is fully filled in before the first ConfigureAsync call.
                    var backendConfig = new BackendConfiguration();

                    // Register any sibling "runtimes" folder shipped alongside the
                    // host binary, plus the one in the root folder.
                    var siblingRuntimes = Path.Combine(AppContext.BaseDirectory, "runtimes");
                    // The folder beside the executable is added first, then the one under the
                    // settings root; a folder that does not exist is skipped, so the list can be
                    // empty.
                    if (Directory.Exists(siblingRuntimes))
                        backendConfig.SearchDirectories.Add(siblingRuntimes);

                    var rootRuntimes = Path.Combine(settingsService.GetRootFolder(), "runtimes");
                    if (Directory.Exists(rootRuntimes))
                        backendConfig.SearchDirectories.Add(rootRuntimes);
                    backendConfig.ShowLogs = settingsService.Settings.Model.ShowLogs;
                    backendConfig.Runtime = settingsService.Settings.Model.Runtime.ToString();
                    backendConfig.AutoFallback = settingsService.Settings.Model.AutoFallback;
                    backendConfig.SkipCheck = settingsService.Settings.Model.SkipCheck;
                    // Blank or whitespace-only paths become null rather than an empty string; the
                    // same rule applies to the secondary path.
                    backendConfig.LibraryPath = string.IsNullOrWhiteSpace(settingsService.Settings.Model.LlamaPath)
                        ? null : settingsService.Settings.Model.LlamaPath;
                    backendConfig.SecondaryLibraryPath = string.IsNullOrWhiteSpace(settingsService.Settings.Model.LlavaPath)
                        ? null : settingsService.Settings.Model.LlavaPath;
                    if (settingsService.Settings.Model.ShowLogs)
                    {
                        // With ShowLogs on, each native message is forwarded to the logger tagged
                        // with its level.
                        backendConfig.LogCallback = (level, message) =>
                        {
                            logger.LogInformation("[LLama {Level}] {Message}", level, message);
                        };
                    }
                    // With the dashboard active and logs off, an empty callback is set, so native
                    // log messages are discarded and the callback is never null.
                    if (activityFeed != null && backendConfig.LogCallback == null)
                    {
                        backendConfig.LogCallback = (_, _) => { };
                    }

                    // The unkeyed registration resolves to LlamaSharpTextBackend, so that is the
                    // backend configured here.
                    await onnxBackend.ConfigureAsync(backendConfig);

                    var sttBackend = scoped.ServiceProvider.GetService<ISpeechToTextBackend>();
                    // The null check lets startup continue when no speech-to-text backend is
                    // registered.
                    if (sttBackend is not null) await sttBackend.ConfigureAsync(backendConfig);

                    // TTS brings its own native runtime, so it gets a configuration
                    // without the library path and search directories.
                    var ttsBackend = scoped.ServiceProvider.GetService<ITextToSpeechBackend>();
                    if (ttsBackend is not null)
                    {
                        // All other settings stay at their defaults, so logging, runtime and
                        // fallback options from the shared configuration do not apply here.
                        var ttsConfig = new BackendConfiguration { LibraryPath = null };
                        await ttsBackend.ConfigureAsync(ttsConfig);
                    }

                    // The key is created on the singleton container before the connection loop at
                    // the end of this task starts.
                    var orcContainer = scoped.ServiceProvider.GetService<OrcContainer>();
                    // Create the shared host client key before connecting to Orc.
                    await orcContainer.CreateHostClientKey(scoped.ServiceProvider);

                    // Download models, load them, then connect data channel
                    try
                    {
                        // Tools-only mode skips the model download and loading.
                        if (!settingsService.Settings.Host.ToolsOnly)
                        {
                            // Models are downloaded before LoadModels, so the required files are
                            // on disk when loading begins.
                            var modelService = scoped.ServiceProvider.GetService<ModelService>();
                            await modelService.DownloadRequiredModelsAsync(activityFeed != null);
                            modelService.LoadModels();
                        }
                        else
                        {
                            logger.LogInformation("Tools-only mode: skipping model download and loading.");
                        }

                        // Always run tool discovery and required-skill sync, regardless
                        // of models.
                        var toolService = scoped.ServiceProvider.GetService<ToolService>();
                        toolService.LoadTools();

                        // Sync required skills.
                        var syncSvc = scoped.ServiceProvider.GetService<Elvitia.Host.Core.Services.SkillSyncService>();
                        // The argument is null at run time; null! only suppresses the compiler's
                        // nullability warning.
                        await syncSvc.SyncRequiredSkillsAsync(null!);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in download, loading, tool discovery or skill sync is logged
                        // by its innermost message and swallowed. The Orc connection below then
                        // still starts, even without loaded models.
                        logger.LogError(ex.GetBaseException().Message);
                    }

                    // ApplicationStopping is cancelled when shutdown begins, which ties the
                    // connection loop's lifetime to the host's.
                    await orcContainer.StayConnectedToOrcAsync(App.Lifetime.ApplicationStopping);
                });
            });

            // Graceful model unload, triggered by clean shutdown.
            App.Lifetime.ApplicationStopping.Register(() =>
            {
                var scoped = App.Services.CreateScope();
                var inferenceService = scoped.ServiceProvider.GetService<InferenceService>();
                // The stopping callback is synchronous, so the async unload is blocked on. This
                // makes sure models are closed before shutdown continues.
                inferenceService.CloseAllAtHostClosingAsync().GetAwaiter().GetResult();
            });

            App.Lifetime.ApplicationStopped.Register(async () =>
            {
                var scoped = App.Services.CreateScope();
                var logger = scoped.ServiceProvider.GetService<ILogger<Program>>();
                logger.LogInformation($"App lifetime stopped on its own");
            });

            if (Environment.UserInteractive && activityFeed != null)
            {
                // Interactive mode: run as web app + TUI dashboard
                // StartAsync + dashboard + StopAsync instead of RunAsync, since the
                // dashboard runs in the foreground until it returns.
                await App.StartAsync();
                // The dashboard's exception is held rather than rethrown at once, so StopAsync
                // always runs and the stopping callback unloads models first.
                Exception? tuiError = null;
                try
                {
                    var dashboard = new DashboardScreen(App.Services, activityFeed);
                    dashboard.Run();
                }
                catch (Exception ex)
                {
                    tuiError = ex;
                }
                await App.StopAsync();
                // ExceptionDispatchInfo rethrows with the original stack trace, so the outer catch
                // logs where the dashboard actually failed.
                if (tuiError != null) ExceptionDispatchInfo.Capture(tuiError).Throw();
            }
            else
            {
                // Blocks until the service manager or a shutdown signal stops the host.
                await App.RunAsync();
            }
        }
        catch (Exception ex)
        {
            LogFatal("Main unhandled exception", ex);
            Console.WriteLine("FATAL: " + ex.Message);
            Console.WriteLine("Full log: " + CrashLogPath);
            // Waits for Enter so the console message stays readable before the process exits.
            Console.ReadLine();
        }
    }

    /// <summary>
    /// Copies every file under the folder this executable runs from into that folder's parent,
    /// after stopping other host processes, then launches the copied console executable. For
    /// example, running from /opt/app/update/ gives source /opt/app/update and target /opt/app.
    /// </summary>
    static async Task HandleLegacyUpdate()
    {
        Console.WriteLine("Legacy updater mode: replacing old host installation...");

        // The trailing separator is trimmed first, because GetParent of a path ending in a
        // separator returns that same folder rather than its parent.
        var currentDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var installDir = Directory.GetParent(currentDir)?.FullName;
        // A null parent means the folder is a filesystem root, so there is no install target.
        if (installDir == null)
        {
            Console.WriteLine("Error: could not determine parent install directory.");
            return;
        }

        Console.WriteLine($"Update source: {currentDir}");
        Console.WriteLine($"Install target: {installDir}");

        // Kill all old host processes (Elvitia.Host.Console and any leftover Elvitia.Host.Grpc)
        var selfPid = Environment.ProcessId;
        var processNames = new[] { "Elvitia.Host.Console", "Elvitia.Host.Grpc" };
        foreach (var name in processNames)
        {
            foreach (var proc in Process.GetProcessesByName(name))
            {
                // The updater may itself run as Elvitia.Host.Console, so it must not kill its own
                // process.
                if (proc.Id == selfPid) continue;
                Console.WriteLine($"Killing old host process: {proc.ProcessName} (PID {proc.Id})");
                proc.Kill();
                // Waits up to 5 seconds for each killed process; the result is not checked and the
                // loop moves on.
                proc.WaitForExit(5000);
            }
        }

        // Small delay for file locks to release
        await Task.Delay(2000);

        // Copy new files into install directory (preserving elvitia-settings.json if it exists)
        var skipFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "elvitia-settings.json" };

        Console.WriteLine("Copying files to install directory...");
        foreach (var file in Directory.GetFiles(currentDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(currentDir, file);
            // The check uses the relative path, so only a settings file at the top level is kept,
            // and only when the target already has one; a fresh install still receives the copy.
            if (skipFiles.Contains(relativePath) && File.Exists(Path.Combine(installDir, relativePath)))
            {
                Console.WriteLine($"Preserving existing {relativePath}");
                continue;
            }
            var dest = Path.Combine(installDir, relativePath);
            var destDir = Path.GetDirectoryName(dest);
            // CreateDirectory also creates any missing parent folders, so deeply nested relative
            // paths can be copied.
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            try
            {
                // Overwrites existing files. A failed copy, for example of a still-locked file, is
                // reported and skipped so the remaining files are still copied.
                File.Copy(file, dest, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: could not copy {relativePath}: {ex.Message}");
            }
        }
        Console.WriteLine("Files copied.");

        // Migrate settings file to user's home folder if it exists in install dir
        var settingsInInstall = Path.Combine(installDir, "elvitia-settings.json");
        // The file is copied, not moved, into the settings root folder and overwrites any settings
        // file already there.
        if (File.Exists(settingsInInstall))
        {
            var settingsSvc = new DesktopSettingsService();
            var homeFolder = settingsSvc.GetRootFolder();
            var settingsDest = Path.Combine(homeFolder, "elvitia-settings.json");
            try
            {
                File.Copy(settingsInInstall, settingsDest, true);
                Console.WriteLine($"Migrated settings to {settingsDest}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: could not migrate settings: {ex.Message}");
            }
        }

        // Launch the NEW host's console exe (not GUI)
        Console.WriteLine("Starting host from install directory...");
        var hostExe = OperatingSystem.IsWindows()
            ? "Elvitia.Host.Console.exe"
            : "Elvitia.Host.Console";
        var hostPath = Path.Combine(installDir, hostExe);

        // The new host starts as a separate process that is not waited on; this method then
        // returns, and Main exits.
        Process.Start(new ProcessStartInfo
        {
            FileName = hostPath,
            WorkingDirectory = installDir,
            UseShellExecute = true
        });

        Console.WriteLine("New host launched. Updater exiting.");
    }
}
