/*
 * Stores the engine's protobuf Settings message and persists it as JSON in the settings file. The
 * reference is held behind a lock, and every value that is set or saved is first normalized, so
 * all sections exist, blank or non-positive fields get defaults, and an eligible text model sits
 * first as the default. SaveAsync writes the file, copies the orc connection fields into
 * ElvitiaStaticSettings and raises Saved. The two sync methods move host id, secret and name
 * between the settings and the enrollment; the runtime calls them between LoadAsync and SaveAsync.
 */
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Core.Config;
using Elvitia.Protos.V1;
using Elvitia.SDK.Models;
using Elvitia.Host.Core.Services.Interfaces;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Zaltaria-integrated <see cref="ISettingsService"/>: the host engine's typed settings
/// (elvitia-settings.json), with the orc identity kept in sync with the Zaltaria enrollment.
/// </summary>
public sealed class ZaltariaHostSettingsService : ISettingsService
{
    /// <summary>
    /// The lock guards swaps of the _settings reference and normalization during save; the getter
    /// hands out the live object, so callers edit it outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly ZaltariaPaths _paths;
    private readonly ILogger<ZaltariaHostSettingsService> _logger;
    /// <summary>
    /// Starts as an empty, unnormalized message until LoadAsync or the setter replaces it.
    /// </summary>
    private Settings _settings = new();

    public ZaltariaHostSettingsService(ZaltariaPaths paths, ILogger<ZaltariaHostSettingsService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>Raised after the settings file is saved.</summary>
    public event Action? Saved;

    public Settings Settings
    {
        get
        {
            lock (_gate) return _settings;
        }
        // Assigning null stores an empty Settings, and every assigned value is normalized in place
        // before it becomes visible.
        set
        {
            lock (_gate)
            {
                _settings = value ?? new Settings();
                Normalize(_settings);
            }
        }
    }

    /// <summary>
    /// Creates the root directory on every call, so callers can rely on the returned path existing.
    /// </summary>
    public string GetRootFolder()
    {
        Directory.CreateDirectory(_paths.Root);
        return _paths.Root;
    }

    /// <summary>
    /// With discardUnknownFields true (the default), JSON fields not in the message are ignored
    /// instead of failing the parse; malformed JSON still throws from the parser and is not caught
    /// here.
    /// </summary>
    public T ParseJson<T>(string json, bool discardUnknownFields = true) where T : IMessage<T>, new()
    {
        var parser = new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(discardUnknownFields));
        return parser.Parse<T>(json);
    }

    /// <summary>
    /// All work is synchronous; the returned Task is already complete unless the first-run save
    /// path is taken.
    /// </summary>
    public Task LoadAsync()
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        Directory.CreateDirectory(_paths.DataDir);

        // First run writes defaults to disk at once, which also applies them to
        // ElvitiaStaticSettings.
        if (!File.Exists(_paths.ElvitiaSettingsPath))
        {
            // Defaults go through the setter, so they are normalized before SaveAsync writes them.
            Settings = CreateDefaults();
            return SaveAsync();
        }

        var json = File.ReadAllText(_paths.ElvitiaSettingsPath);
        var loaded = ParseJson<Settings>(json);
        // The setter normalizes again, which leaves the result unchanged because the chosen
        // default is already at index 0 and flagged.
        Normalize(loaded);
        Settings = loaded;
        _logger.LogInformation("Loaded FenviNor host settings from {Path}.", _paths.ElvitiaSettingsPath);
        return Task.CompletedTask;
    }

    public Task SaveAsync()
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        Settings current;
        // Normalizing under the lock keeps a concurrent setter from swapping the object
        // mid-normalization; formatting and the file write then use the captured reference.
        lock (_gate)
        {
            Normalize(_settings);
            current = _settings;
        }
        var json = JsonFormatter.Default.Format(current);
        File.WriteAllText(_paths.ElvitiaSettingsPath, json);
        // Static values are updated only after the file is written, and Saved is raised last, so
        // handlers see both the file and the statics up to date.
        ApplyToOrcStatic(current);
        Saved?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Seeds the host identity from the Zaltaria enrollment when settings are fresh.</summary>
    public void SyncFromEnrollment(NodeEnrollment enr)
    {
        // Creates the Host section if it is missing. Only blank fields are filled, so values
        // already in the settings win over the enrollment.
        var host = Settings.Host ??= new HostSettings();

        if (string.IsNullOrWhiteSpace(host.Id) && !string.IsNullOrWhiteSpace(enr.OrcHostId))
        {
            host.Id = enr.OrcHostId;
        }

        if (string.IsNullOrWhiteSpace(host.SecretKey) && !string.IsNullOrWhiteSpace(enr.OrcHostSecret))
        {
            host.SecretKey = enr.OrcHostSecret;
        }

        if (string.IsNullOrWhiteSpace(host.Name) && !string.IsNullOrWhiteSpace(enr.DisplayName))
        {
            host.Name = enr.DisplayName;
        }
    }

    /// <summary>
    /// The reverse direction: non-blank settings values overwrite the enrollment, and blank ones
    /// never erase it. Comparison is ordinal, so a change in case alone counts as a change and
    /// triggers store.Save.
    /// </summary>
    public void SyncToEnrollment(NodeEnrollment enr, NodeEnrollmentStore store)
    {
        var host = Settings.Host;
        if (host is null)
        {
            return;
        }

        var changed = false;
        if (!string.IsNullOrWhiteSpace(host.Id) && !string.Equals(enr.OrcHostId, host.Id, StringComparison.Ordinal))
        {
            enr.OrcHostId = host.Id;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(host.SecretKey)
            && !string.Equals(enr.OrcHostSecret, host.SecretKey, StringComparison.Ordinal))
        {
            enr.OrcHostSecret = host.SecretKey;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(host.Name) && !string.Equals(enr.DisplayName, host.Name, StringComparison.Ordinal))
        {
            enr.DisplayName = host.Name;
            changed = true;
        }

        if (changed)
        {
            store.Save(enr);
        }
    }

    /// <summary>
    /// A blank address, a null or non-positive port, and a blank secret each leave the current
    /// static value in place. OrcUseSSL is copied unconditionally, so a false in the settings
    /// always clears it.
    /// </summary>
    public static void ApplyToOrcStatic(Settings settings)
    {
        var host = settings.Host;
        if (host is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(host.OrcIpAddressOrDomain))
        {
            ElvitiaStaticSettings.OrcIpAddressOrDomain = host.OrcIpAddressOrDomain;
        }

        if (host.OrcPort is > 0)
        {
            ElvitiaStaticSettings.OrcPort = host.OrcPort.Value;
        }

        ElvitiaStaticSettings.OrcUseSSL = host.OrcUseSSL;
        if (!string.IsNullOrWhiteSpace(host.SecretKey))
        {
            ElvitiaStaticSettings.SecretKey = host.SecretKey;
        }
    }

    /// <summary>
    /// The orc address and port fall back to the current static values when those are set,
    /// otherwise to the built-in host name and 443. MaxDriveStorageBytes is 10 × 1024³ =
    /// 10,737,418,240 bytes.
    /// </summary>
    internal Settings CreateDefaults()
    {
        var defaults = new Settings
        {
            Host = new HostSettings
            {
                SecretKey = string.Empty, // filled from the Zaltaria enrollment
                OrcIpAddressOrDomain = string.IsNullOrWhiteSpace(ElvitiaStaticSettings.OrcIpAddressOrDomain)
                    ? "orc.fenvinor.com"
                    : ElvitiaStaticSettings.OrcIpAddressOrDomain,
                OrcPort = ElvitiaStaticSettings.OrcPort > 0 ? ElvitiaStaticSettings.OrcPort : 443,
                OrcUseSSL = ElvitiaStaticSettings.OrcUseSSL,
                MaxConcurrentSessions = 5,
                Name = HostMachineIdentity.DisplayName,
                AutoUpdate = true,
                LogLevel = "Information",
                ToolsOnly = false,
                Type = HostType.Desktop
            },
            Storage = new StorageSettings
            {
                LocalPath = Path.Combine(_paths.DataDir, "elvitia-files"),
                Location = StorageLocations.Local
            },
            Model = new ModelSettings
            {
                ModelFolderPath = Path.Combine(_paths.DataDir, "elvitia-gguf-models"),
                AutomaticDownloads = true,
                Runtime = BackendRuntimes.Auto,
                ShowLogs = true,
                AutoFallback = true
            },
            Peer = new PeerSettings
            {
                DiscoveryPort = 4242,
                MaxPeers = 10
            },
            Drive = new DriveSettings
            {
                DrivePath = Path.Combine(_paths.DataDir, "elvitia-drive"),
                MaxDriveStorageBytes = 10L * 1024 * 1024 * 1024,
                VectorDbEnabled = true,
                MaxVectorDbAccounts = 10
            }
        };

        // The Brabevex catalog model is added but, being a Brabevex backend, can never become the text
        // default.
        defaults.Model.Models.Add(BrabevexInferenceService.CatalogModel());
        return defaults;
    }

    /// <summary>
    /// Fills missing sections and replaces blank or non-positive values with the same defaults
    /// CreateDefaults uses. Host.Type is forced to Desktop on every call. It never adds the catalog
    /// model to a loaded file.
    /// </summary>
    private void Normalize(Settings settings)
    {
        settings.Host ??= new HostSettings();
        settings.Model ??= new ModelSettings();
        settings.Peer ??= new PeerSettings();
        settings.Storage ??= new StorageSettings();
        settings.Drive ??= new DriveSettings();

        settings.Host.Type = HostType.Desktop;
        if (string.IsNullOrWhiteSpace(settings.Host.Name))
        {
            settings.Host.Name = HostMachineIdentity.DisplayName;
        }

        if (string.IsNullOrWhiteSpace(settings.Host.LogLevel))
        {
            settings.Host.LogLevel = "Information";
        }

        if (settings.Host.MaxConcurrentSessions <= 0)
        {
            settings.Host.MaxConcurrentSessions = 5;
        }

        if (string.IsNullOrWhiteSpace(settings.Host.OrcIpAddressOrDomain))
        {
            settings.Host.OrcIpAddressOrDomain = string.IsNullOrWhiteSpace(ElvitiaStaticSettings.OrcIpAddressOrDomain)
                ? "orc.fenvinor.com"
                : ElvitiaStaticSettings.OrcIpAddressOrDomain;
        }

        // For example, a null port with a static port of 0 becomes 443, while a static port of
        // 8443 would be used instead.
        if (settings.Host.OrcPort is null or <= 0)
        {
            settings.Host.OrcPort = ElvitiaStaticSettings.OrcPort > 0 ? ElvitiaStaticSettings.OrcPort : 443;
        }

        if (string.IsNullOrWhiteSpace(settings.Model.ModelFolderPath))
        {
            settings.Model.ModelFolderPath = Path.Combine(_paths.DataDir, "elvitia-gguf-models");
        }

        if (string.IsNullOrWhiteSpace(settings.Storage.LocalPath))
        {
            settings.Storage.LocalPath = Path.Combine(_paths.DataDir, "elvitia-files");
        }

        if (string.IsNullOrWhiteSpace(settings.Drive.DrivePath))
        {
            settings.Drive.DrivePath = Path.Combine(_paths.DataDir, "elvitia-drive");
        }

        if (settings.Peer.DiscoveryPort <= 0)
        {
            settings.Peer.DiscoveryPort = 4242;
        }

        if (settings.Peer.MaxPeers <= 0)
        {
            settings.Peer.MaxPeers = 10;
        }

        EnsureLoadableTextDefaultFirst(settings.Model);
    }

    /// <summary>
    /// Picks the first eligible model flagged IsDefault, else the first eligible one, moves it to
    /// index 0 and marks it default. For [Brabevex, A, B(default)] the result is [B, Brabevex, A].
    /// </summary>
    internal static void EnsureLoadableTextDefaultFirst(ModelSettings? modelSettings)
    {
        // A null model section or an empty list is left as is.
        var models = modelSettings?.Models;
        if (models is null || models.Count == 0)
        {
            return;
        }

        AIModel? defaultModel = null;
        for (var i = 0; i < models.Count; i++)
        {
            var model = models[i];
            // Eligible means enabled, loaded at startup, not on the Brabevex engine, and typed as
            // text.
            if (model is null || !model.Enabled || !model.LoadAtStartup ||
                IsBrabevexBackend(model) || !IsTextModel(model))
            {
                continue;
            }

            if (model.IsDefault)
            {
                defaultModel = model;
                break;
            }

            // The first eligible model is only a fallback; the loop keeps going in case a later
            // eligible one is flagged default. For [A, B, C(default), D(default)] C is chosen,
            // giving [C, A, B, D], and D keeps its flag.
            defaultModel ??= model;
        }

        // With no eligible text model, order and IsDefault flags are left untouched, including any
        // default on a Brabevex model.
        if (defaultModel is null)
        {
            return;
        }

        // An index of 0 or higher with the model already first needs no move.
        var currentIndex = models.IndexOf(defaultModel);
        if (currentIndex > 0)
        {
            models.RemoveAt(currentIndex);
            models.Insert(0, defaultModel);
        }

        // Other non-Brabevex models keep their IsDefault flags; only Brabevex models are cleared.
        defaultModel.IsDefault = true;
        for (var i = 0; i < models.Count; i++)
        {
            var model = models[i];
            if (model is not null && IsBrabevexBackend(model))
            {
                model.IsDefault = false;
            }
        }
    }

    private static bool IsTextModel(AIModel model)
    {
        // When the Types_ list is non-empty it alone decides, so a model whose list lacks Text is
        // not text even if its scalar Type is Text.
        if (model.Types_.Count > 0)
        {
            return model.Types_.Contains(AIModelTypes.Text);
        }

        return model.Type == AIModelTypes.Text;
    }

    private static bool IsBrabevexBackend(AIModel model)
    {
        // A missing backend or blank engine is not Brabevex; the engine name match ignores case.
        var backendEngine = model.Backend?.BackendEngine;
        return !string.IsNullOrWhiteSpace(backendEngine)
            && backendEngine.Equals("Brabevex", StringComparison.OrdinalIgnoreCase);
    }
}
