/*
 * Starts the inference host engine as a hosted service. It loads the engine settings, reconciles
 * the host identity with the node enrollment, and saves the settings, which copies the orc
 * connection values into the static settings. It then publishes the DI container statically. If
 * neither the settings nor the enrollment has a secret, startup ends there. Otherwise a background
 * task brings up the stack (client key, backends, tools, skills, models) and then holds the orc
 * command connection open until application stopping.
 */
using Zaltaria.Abstractions.Desktop;
using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Tools;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Elvitia.SDK.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Starts the FenviNor orc stack (backends, models, tools) from within the Zaltaria.Host
/// process. FenviNor services resolve via ElvitiaStaticSettings.Services, so this runs
/// the full host engine inside the embedded tray/service process.
/// </summary>
public sealed class ZaltariaHostRuntime : IHostedService
{
    /// <summary>
    /// Host and Model flags are read through this interface, while load, save, enrollment sync and
    /// the root folder go through _hostSettings.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly ZaltariaHostSettingsService _hostSettings;
    private readonly NodeEnrollmentStore _enrollments;
    private readonly IServiceProvider _services;
    private readonly ILogger<ZaltariaHostRuntime> _logger;

    public ZaltariaHostRuntime(
        ISettingsService settings,
        ZaltariaHostSettingsService hostSettings,
        NodeEnrollmentStore enrollments,
        IServiceProvider services,
        ILogger<ZaltariaHostRuntime> logger)
    {
        _settings = settings;
        _hostSettings = hostSettings;
        _enrollments = enrollments;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Returns as soon as the background task is queued, so host startup is not held up by backend
    /// setup or model downloads.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Load elvitia-settings.json (or create defaults) and merge the orc identity from
        // the already-registered enrollment.
        await _hostSettings.LoadAsync().ConfigureAwait(false);
        // SyncFromEnrollment runs first and fills only blank identity fields, so an existing
        // enrollment seeds fresh settings. SyncToEnrollment then writes any non-blank settings
        // values back and saves the store only when something changed.
        var enr = _enrollments.LoadOrCreate();
        _hostSettings.SyncFromEnrollment(enr);
        _hostSettings.SyncToEnrollment(enr, _enrollments);
        // Saving also pushes orc address, port, SSL flag and secret into ElvitiaStaticSettings, so
        // this must come before the stack starts.
        await _hostSettings.SaveAsync().ConfigureAwait(false);

        // Expose the DI container to every static/singleton FenviNor service.
        ElvitiaStaticSettings.Services = _services;

        // A secret in either place is enough to start; the stack is not started while both are
        // blank.
        if (string.IsNullOrWhiteSpace(_settings.Settings.Host.SecretKey)
            && string.IsNullOrWhiteSpace(enr.OrcHostSecret))
        {
            _logger.LogInformation(
                "FenviNor host settings loaded; inference waits for a host secret.");
            return;
        }

        // The task is queued with CancellationToken.None, so it is never cancelled before it runs.
        // StartStackAsync catches and logs its own failures, so the command stream is opened even
        // when the stack failed to start.
        _ = Task.Run(async () =>
        {
            await StartStackAsync(cancellationToken).ConfigureAwait(false);
            // Then the Orc's command stream, kept open until the host stops.
            await _services.GetRequiredService<OrcContainer>()
                .StayConnectedToOrcAsync(_services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping).ConfigureAwait(false);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Nothing to stop here; the background connection ends through the ApplicationStopping token
    /// passed to the orc container.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Any exception, including cancellation raised during backend setup, is logged and swallowed,
    /// so callers never see a failure from this method.
    /// </summary>
    internal async Task StartStackAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The host client key first: the skill sync and the Orc's command stream send it.
            await _services.GetRequiredService<OrcContainer>().CreateHostClientKey(_services).ConfigureAwait(false);
            // Backends are configured before the models are loaded below.
            await ConfigureBackendsAsync(cancellationToken).ConfigureAwait(false);

            var toolService = _services.GetRequiredService<ToolService>();
            toolService.LoadTools();

            // Optional service: when it is not registered, the skill sync is skipped.
            var skillSync = _services.GetService<Elvitia.Host.Core.Services.SkillSyncService>();
            if (skillSync is not null)
            {
                await skillSync.SyncRequiredSkillsAsync().ConfigureAwait(false);
            }

            // Tools-only mode returns after tools and skills are ready, so the default-model check
            // and the "ready" message are not logged.
            if (_settings.Settings.Host.ToolsOnly)
            {
                _logger.LogInformation("Tools-only mode: skipping model download and load.");
                return;
            }

            var modelService = _services.GetRequiredService<ModelService>();
            if (_settings.Settings.Model.AutomaticDownloads)
            {
                await modelService.DownloadRequiredModelsAsync(true).ConfigureAwait(false);
            }
            modelService.LoadModels();

            // Normalize moves the first enabled, startup-loaded, non-Brabevex text model to index 0
            // and marks it default, so a null here means no such model is configured.
            var defaultModel = modelService.Default;
            // A configured default whose handle is null (not loaded) is reported the same way as
            // having no default at all.
            if (defaultModel is null || defaultModel.ModelHandle is null)
            {
                _logger.LogWarning(
                    "Default model {ModelName} is null or unloaded; Orc requests that name no model go to Brabevex.",
                    defaultModel?.AIModel.Name ?? "(none)");
            }
            else
            {
                _logger.LogInformation("Default model is {ModelName}.",
                    defaultModel.AIModel.Name);
            }

            _logger.LogInformation("FenviNor host stack is ready.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "FenviNor host stack failed to start.");
        }
    }

    /// <summary>
    /// Builds a single configuration from the Model settings, with blank library paths passed as
    /// null. The default text backend, every keyed text backend and the speech-to-text backend all
    /// receive this same object.
    /// </summary>
    private async Task ConfigureBackendsAsync(CancellationToken cancellationToken)
    {
        var textBackend = _services.GetRequiredService<ITextInferenceBackend>();
        var config = new BackendConfiguration
        {
            ShowLogs = _settings.Settings.Model.ShowLogs,
            Runtime = _settings.Settings.Model.Runtime.ToString(),
            AutoFallback = _settings.Settings.Model.AutoFallback,
            SkipCheck = _settings.Settings.Model.SkipCheck,
            LibraryPath = string.IsNullOrWhiteSpace(_settings.Settings.Model.LlamaPath)
                ? null
                : _settings.Settings.Model.LlamaPath,
            SecondaryLibraryPath = string.IsNullOrWhiteSpace(_settings.Settings.Model.LlavaPath)
                ? null
                : _settings.Settings.Model.LlavaPath
        };

        // Only directories that exist are added. The application's own runtimes folder comes
        // before the one under the data root, and GetRootFolder creates that root as a side
        // effect.
        var runtimesDir = Path.Combine(AppContext.BaseDirectory, "runtimes");
        if (Directory.Exists(runtimesDir))
        {
            config.SearchDirectories.Add(runtimesDir);
        }

        var runtimeDataDir = Path.Combine(_hostSettings.GetRootFolder(), "runtimes");
        if (Directory.Exists(runtimeDataDir))
        {
            config.SearchDirectories.Add(runtimeDataDir);
        }

        if (_settings.Settings.Model.ShowLogs)
        {
            // Native log lines of every level are routed to Information; no callback is set when
            // ShowLogs is off.
            config.LogCallback = (level, message) => _logger.LogInformation(
                "[LLama {Level}] {Message}", level, message);
        }

        await textBackend.ConfigureAsync(config).ConfigureAwait(false);
        // Cancellation is checked only once, after the default backend: if it was requested, the
        // keyed and speech backends are left unconfigured and the exception reaches
        // StartStackAsync's catch.
        cancellationToken.ThrowIfCancellationRequested();

        // Configure the keyed text runtimes that are registered.
        foreach (var runtime in new[] { "ElvitiaLlogos", "OnnxRuntimeGenAI", "Brabevex" })
        {
            // Each key is optional; GetKeyedService returns null for one that is not registered,
            // and that runtime is skipped.
            var backend = _services.GetKeyedService<ITextInferenceBackend>(runtime);
            if (backend is not null)
            {
                await backend.ConfigureAsync(config).ConfigureAwait(false);
            }
        }

        if (_services.GetService<ISpeechToTextBackend>() is { } speechToText)
        {
            await speechToText.ConfigureAsync(config).ConfigureAwait(false);
        }

        if (_services.GetService<ITextToSpeechBackend>() is { } textToSpeech)
        {
            // Text-to-speech gets a fresh configuration with no search directories, log settings
            // or runtime choice, rather than the shared one.
            await textToSpeech.ConfigureAsync(new BackendConfiguration
            {
                LibraryPath = null
            }).ConfigureAwait(false);
        }
    }
}
