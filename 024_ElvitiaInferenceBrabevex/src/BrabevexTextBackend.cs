using Brabevex.Engine.Substrate;
using Brabevex.Engine.Language.English;

namespace Elvitia.Inference.Brabevex;

using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using global::Brabevex.Engine.Substrate;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using global::Brabevex.Engine.External.Research;
using global::Brabevex.Engine.Language.English;

/// <summary>
/// In-process Brabevex <see cref="ITextInferenceBackend"/> backed by
/// <c>Brabevex.Engine</c> (brabevex-dotnet). No HTTP proxy at inference time.
/// </summary>
public sealed class BrabevexTextBackend : ITextInferenceBackend
{
    private readonly ILogger _logger;
    private readonly BrabevexPublicBrainOptions _public;
    private BrabevexModelHandle? _loaded;

    /// <inheritdoc />
    public string BackendName => "Brabevex";

    /// <summary>Creates the backend.</summary>
    public BrabevexTextBackend(
        ILogger<BrabevexTextBackend>? logger = null,
        BrabevexPublicBrainOptions? publicBrain = null)
    {
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _public = publicBrain ?? new BrabevexPublicBrainOptions();
    }

    /// <inheritdoc />
    public Task ConfigureAsync(BackendConfiguration config) => Task.CompletedTask;

    /// <inheritdoc />
    public Task<IModelHandle> LoadModelAsync(ModelLoadRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        var stateDir = ResolveStateDirectory(string.IsNullOrWhiteSpace(request.FilePath)
            ? _public.StateDirectory
            : request.FilePath);

        var store = LocalTier2.Open(stateDir);
        BrabevexPublicBrainSync? publicSync = null;
        // A sync handle is made only when at least one public feature is on; otherwise the brain
        // stays purely local and makes no HTTP calls.
        if (_public.PullPublicSnapshot || _public.FederatePublicDeltas || _public.AutoResearch)
        {
            // Each load gets its own copy of the options, pointed at the resolved state directory,
            // so the sync sees settings as they are at load time. UpdateZaltariaClientKey pushes later
            // key changes through explicitly.
            publicSync = new BrabevexPublicBrainSync(
                new BrabevexPublicBrainOptions
                {
                    StateDirectory = stateDir,
                    WebBaseUrl = _public.WebBaseUrl,
                    ZaltariaClientKey = _public.ZaltariaClientKey,
                    PullPublicSnapshot = _public.PullPublicSnapshot,
                    FederatePublicDeltas = _public.FederatePublicDeltas,
                    AutoResearch = _public.AutoResearch,
                    SnapshotRefresh = _public.SnapshotRefresh,
                },
                store);
        }

        return LoadWithSyncAsync(request.ModelId, stateDir, store, publicSync);
    }

    private async Task<IModelHandle> LoadWithSyncAsync(
        string modelId,
        string stateDir,
        EncryptedTier2Store store,
        BrabevexPublicBrainSync? publicSync)
    {
        if (publicSync is not null)
        {
            try
            {
                // The first pull runs uncancellable during load. A failure is logged and the load
                // goes on with the local brain only.
                await publicSync.PullSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Public Brabevex snapshot pull failed; using local brain only.");
            }
        }

        var language = new English();

        // With a sync handle, the respond function includes the snapshot and the research fetcher;
        // otherwise it is built from the local store alone.
        var respond = publicSync?.BuildRespond()
            ?? Chat.BuildRespond(store, language);

        _logger.LogInformation(
            "Loaded Brabevex brain {ModelId} from {StateDir} ({ArticleCount} articles)",
            modelId,
            stateDir,
            store.Articles.Count);

        // Only the most recent handle is tracked, so key updates and refreshes affect the last
        // loaded brain only.
        _loaded = new BrabevexModelHandle(modelId, stateDir, store, respond, publicSync);
        return _loaded;
    }

    /// <summary>
    /// Updates the Zaltaria client key on the loaded session (config change without full reload).
    /// </summary>
    public void UpdateZaltariaClientKey(string? clientKey)
    {
        _public.ZaltariaClientKey = clientKey;
        // The stored options are updated too, so a later load uses the new key even when nothing
        // is loaded now.
        _loaded?.PublicSync?.UpdateClientKey(clientKey);
    }

    /// <summary>Force-refresh the public snapshot on the loaded session (if any).</summary>
    public Task RefreshPublicSnapshotAsync(CancellationToken ct) =>
        _loaded?.RefreshPublicSnapshotAsync(ct) ?? Task.CompletedTask;

    /// <inheritdoc />
    public void UnloadModel(IModelHandle handle)
    {
        if (handle is null) throw new ArgumentNullException(nameof(handle));
        handle.Dispose();
    }

    /// <inheritdoc />
    public Task<IChatSession> CreateChatSessionAsync(IModelHandle handle, string? systemPrompt = null)
    {
        if (handle is not BrabevexModelHandle brabevex || !brabevex.IsLoaded)
            throw new InvalidOperationException("Invalid or unloaded Brabevex handle.");
        return Task.FromResult<IChatSession>(new BrabevexChatSession(brabevex, systemPrompt));
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Where the Brabevex brain lives. The in-process backend only ever treats a
    /// path as a local brain directory — never an HTTP URI.
    /// </summary>
    internal static string ResolveStateDirectory(string? filePath)
    {
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            // URIs are rejected outright rather than being treated as relative paths.
            if (filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "BrabevexTextBackend now runs brabevex-dotnet in-process. FilePath must be a brain directory "
                    + "(or .tlosx path), not an HTTP URI.");
            }

            // An existing .tlosx file resolves to its folder. Any other path, existing or not, is
            // used as a directory.
            if (File.Exists(filePath) && filePath.EndsWith(".tlosx", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetDirectoryName(Path.GetFullPath(filePath))
                    ?? throw new InvalidOperationException("Cannot resolve parent directory for " + filePath + ".");
            }

            return Path.GetFullPath(filePath);
        }

        // With no path given, a state directory that Brabevex itself resolves takes priority over the
        // per-user default under local application data.
        var resolved = LocalTier2.ResolveStateDir();
        if (!string.IsNullOrWhiteSpace(resolved))
            return resolved;

        // Profile root: %LOCALAPPDATA%\Elvitia\Brabevex
        var elvitia = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elvitia",
            "Brabevex");
        return elvitia;
    }
}
