/*
 * Backs the settings page at /ui/settings by copying the shared settings object into private form
 * fields and writing them back on save. On initialization it takes a console snapshot, loads
 * settings from storage only when no host name is present yet, then calls Read to fill every field
 * with a default for each missing section or value. Save writes the fields into the same loaded
 * settings object, syncs enrollment, persists, and reports the outcome through the message and
 * error fields. CopyConfig puts the snapshot's config root path on the browser clipboard.
 */
using Zaltaria.Host.Ui;
using Zaltaria.Host.Orc;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Zaltaria.Host.Components.Pages;

[Route("/ui/settings")]
public partial class Settings
{
    /// <summary>
    /// Taken once at initialization; in this code it is only read by CopyConfig for its config
    /// root.
    /// </summary>
    private HostSnapshot _s = default!;
    private string _name = "", _secret = "", _orcHost = "";
    private int _orcPort = 443;
    private bool _orcSsl = true;
    private int _maxSessions = 5;
    private string _logLevel = "Information";
    private bool _autoUpdate = true, _showSecret, _toolsOnly;
    /// <summary>
    /// Secret as last loaded or saved; Save compares against it to choose which message to show.
    /// </summary>
    private string _originalSecret = "";

    // Model
    private string _modelFolder = "", _voiceFolder = "", _transcription = "",
        _defaultVoice = "", _llamaPath = "", _llavaPath = "";
    private BackendRuntimes _runtime;
    private bool _autoDownloads = true, _showLogs = true, _autoFallback = true,
        _skipCheck, _enableTts, _enableStt;
    private List<AIModel> _models = [];

    // Peer, storage, drive
    private int _discoveryPort = 4242, _maxPeers = 10;
    private StorageLocations _storageLocation = StorageLocations.Local;
    private string _storagePath = "";
    private string _drivePath = "";
    private double _driveGb = 10;
    private int _maxVectorAccounts = 10;
    private bool _vectorDb = true;

    private string _message = "";
    private bool _error, _saving;
    /// <summary>
    /// Choices for the log level field; Read falls back to "Information" when the stored level is
    /// blank.
    /// </summary>
    private static readonly string[] _logLevels =
        ["Trace", "Debug", "Information", "Warning", "Error", "Critical"];

    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private HostUpdateService Updates { get; set; } = default!;
    [Inject] private NodeEnrollmentStore Enroll { get; set; } = default!;
    [Inject] private ZaltariaHostSettingsService HostSettingsStore { get; set; } = default!;
    [Inject] private ISettingsService SettingsService { get; set; } = default!;
    [Inject] private OperatorConsole Console { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        _s = Console.Snapshot();
        // Reloading is skipped when a host name is already present, so edits held in memory by the
        // service are not overwritten.
        if (SettingsService.Settings.Host == null ||
            string.IsNullOrWhiteSpace(SettingsService.Settings.Host.Name))
            await SettingsService.LoadAsync();
        Read();
    }

    private void Read()
    {
        var s = SettingsService.Settings;
        var h = s.Host;
        _name = h?.Name ?? "";
        _secret = h?.SecretKey ?? "";
        // Snapshot of the stored secret, before any edit, for the change check in Save.
        _originalSecret = _secret;
        _orcHost = h?.OrcIpAddressOrDomain ?? "";
        _orcPort = h?.OrcPort ?? 443;
        _orcSsl = h?.OrcUseSSL ?? true;
        _maxSessions = h?.MaxConcurrentSessions ?? 5;
        _logLevel = string.IsNullOrWhiteSpace(h?.LogLevel) ? "Information" : h!.LogLevel;
        _autoUpdate = h?.AutoUpdate ?? true;
        _toolsOnly = h?.ToolsOnly ?? false;

        var m = s.Model;
        _modelFolder = m?.ModelFolderPath ?? "";
        _voiceFolder = m?.VoiceModelFolderPath ?? "";
        _transcription = m?.TranscriptionModelPath ?? "";
        _defaultVoice = m?.DefaultVoiceId ?? "";
        _runtime = m?.Runtime ?? BackendRuntimes.Auto;
        _llamaPath = m?.LlamaPath ?? "";
        _llavaPath = m?.LlavaPath ?? "";
        _autoDownloads = m?.AutomaticDownloads ?? true;
        _showLogs = m?.ShowLogs ?? true;
        _autoFallback = m?.AutoFallback ?? true;
        _skipCheck = m?.SkipCheck ?? false;
        _enableTts = m?.EnableTTS ?? false;
        _enableStt = m?.EnableSTT ?? false;
        // Copied into a new list so the page works on its own list object rather than the
        // settings' collection.
        _models = m?.Models?.ToList() ?? [];

        _discoveryPort = s.Peer?.DiscoveryPort ?? 4242;
        _maxPeers = s.Peer?.MaxPeers ?? 10;
        _storageLocation = s.Storage?.Location ?? StorageLocations.Local;
        _storagePath = s.Storage?.LocalPath ?? "";
        _drivePath = s.Drive?.DrivePath ?? "";
        // A missing drive section defaults to 10 GiB, which is 10737418240 bytes.
        var bytes = s.Drive?.MaxDriveStorageBytes ?? 10L * 1024 * 1024 * 1024;
        // Converted to GiB for the form, so 10737418240 bytes shows as 10, and 5368709120 shows as
        // 5.
        _driveGb = bytes / (double)(1024 * 1024 * 1024);
        _maxVectorAccounts = s.Drive?.MaxVectorDbAccounts ?? 10;
        _vectorDb = s.Drive?.VectorDbEnabled ?? true;
    }

    private async Task Save()
    {
        // Clears any earlier result so a failed save never shows a stale success message.
        _saving = true; _message = ""; _error = false;
        try
        {
            // Edit the loaded settings so fields this page does not expose
            // are kept rather than wiped by a save.
            var s = SettingsService.Settings;
            // Missing sections are created so the assignments below cannot hit a null section.
            s.Host ??= new HostSettings();
            s.Model ??= new ModelSettings();
            s.Peer ??= new PeerSettings();
            s.Storage ??= new StorageSettings();
            s.Drive ??= new DriveSettings();

            s.Host.Name = _name;
            // Secret and Orc host are trimmed before storing, so surrounding spaces never reach
            // the saved values.
            s.Host.SecretKey = _secret.Trim();
            s.Host.OrcIpAddressOrDomain = _orcHost.Trim();
            s.Host.OrcPort = _orcPort;
            s.Host.OrcUseSSL = _orcSsl;
            s.Host.MaxConcurrentSessions = _maxSessions;
            s.Host.LogLevel = _logLevel;
            s.Host.AutoUpdate = _autoUpdate;
            s.Host.ToolsOnly = _toolsOnly;
            // The host type is forced on every save, whatever it held before.
            s.Host.Type = HostType.ElvitiaHost;

            s.Model.ModelFolderPath = _modelFolder;
            s.Model.VoiceModelFolderPath = _voiceFolder;
            s.Model.TranscriptionModelPath = _transcription;
            s.Model.DefaultVoiceId = _defaultVoice;
            s.Model.Runtime = _runtime;
            s.Model.LlamaPath = _llamaPath;
            s.Model.LlavaPath = _llavaPath;
            s.Model.AutomaticDownloads = _autoDownloads;
            s.Model.ShowLogs = _showLogs;
            s.Model.AutoFallback = _autoFallback;
            s.Model.SkipCheck = _skipCheck;
            s.Model.EnableTTS = _enableTts;
            s.Model.EnableSTT = _enableStt;

            s.Peer.DiscoveryPort = _discoveryPort;
            s.Peer.MaxPeers = _maxPeers;
            s.Storage.Location = _storageLocation;
            s.Storage.LocalPath = _storagePath;
            s.Drive.DrivePath = _drivePath;
            // The double product is truncated toward zero by the cast, so 2.5 GiB is stored as
            // 2684354560 bytes.
            s.Drive.MaxDriveStorageBytes = (long)(_driveGb * 1024 * 1024 * 1024);
            s.Drive.MaxVectorDbAccounts = _maxVectorAccounts;
            s.Drive.VectorDbEnabled = _vectorDb;

            // Runs before SaveAsync, so if it throws nothing is persisted and the catch shows the
            // error.
            var enroll = Enroll.LoadOrCreate();
            HostSettingsStore.SyncToEnrollment(enroll, Enroll);

            await SettingsService.SaveAsync();
            Updates.SetAutoEnabled(_autoUpdate);
            // Ordinal comparison after trimming: changing "abc" to " abc " counts as unchanged,
            // while "abc" to "ABC" counts as a new key.
            _message = string.Equals(_originalSecret, s.Host.SecretKey, StringComparison.Ordinal)
                ? "Saved. Restart the host to apply path and runtime changes."
                : "Saved. The host will reconnect with the new secret key.";
            // Updated so a second save without further edits reports the unchanged-secret message.
            _originalSecret = s.Host.SecretKey;
        }
        catch (Exception ex)
        {
            _error = true;
            // Shows the innermost exception's message, which for a wrapped failure is usually the
            // root cause.
            _message = ex.GetBaseException().Message;
        }
        finally { _saving = false; }
    }

    private async Task CopyConfig()
    {
        // Uses the browser Clipboard API through JS interop; any failure is swallowed, so the page
        // shows no feedback either way.
        try { await Js.InvokeVoidAsync("navigator.clipboard.writeText", _s.ConfigRoot); }
        catch { }
    }
}
