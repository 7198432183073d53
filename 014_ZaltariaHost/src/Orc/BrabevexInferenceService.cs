/*
 * Serves chat inference for one model, loaded through a sidecar runtime when that starts and
 * otherwise through an in-process text backend. CreateAsync first waits up to eight seconds for
 * the shared warmup task, then binds a new chat to whichever runtime is current and stores it
 * under a fresh inference id. SendAsync streams replies from that chat and updates per-inference
 * token and timing counters, Stats reads those counters, and Close removes and disposes the chat.
 * One semaphore serializes loading, chat creation and the runtime swap, so a swap never lands
 * halfway through binding a chat. A small status class holds a connected flag as an int read and
 * written with volatile access.
 */
using System.Collections.Concurrent;
using Zaltaria.Core.Config;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Elvitia.Inference.Brabevex;
using Elvitia.Protos.V1;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SystemTask = System.Threading.Tasks.Task;
using TaskT = System.Threading.Tasks.Task;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Serves Brabevex chat inference. Loads the Brabevex brain (through the sidecar if it starts,
/// otherwise in-process) and keeps one chat session per open inference.
/// </summary>
public sealed class BrabevexInferenceService
{
    public const string ModelName = "Brabevex";
    public const string BrabevexWebUrl = "https://brabevex.example";

    private readonly ILogger<BrabevexInferenceService> _log;
    private readonly ZaltariaPaths _paths;
    private readonly HostOrcCredentials _credentials;
    private BrabevexSidecarRuntime? _sidecar;
    private readonly BrabevexTextBackend _backend;
    /// <summary>
    /// Open chats keyed by inference id with ordinal comparison; entries are added only by
    /// CreateAsync and removed only by Close.
    /// </summary>
    private readonly ConcurrentDictionary<string, Slot> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Single-permit gate shared by EnsureLoadedAsync, CreateAsync and ApplyDownloadedRuntimeAsync.
    /// </summary>
    private readonly SemaphoreSlim _load = new(1, 1);
    /// <summary>
    /// Non-null once a runtime is ready; EnsureLoadedAsync treats a non-null value as already
    /// loaded.
    /// </summary>
    private IModelHandle? _handle;
    /// <summary>
    /// Cached warmup task, so concurrent callers await the same load instead of starting a second
    /// one.
    /// </summary>
    private SystemTask? _warmup;
    /// <summary>
    /// Count of SendAsync streams in progress, changed only through Interlocked.
    /// </summary>
    private int _inFlight;

    public BrabevexInferenceService(
        ILogger<BrabevexInferenceService> log,
        ZaltariaPaths paths,
        HostOrcCredentials credentials)
    {
        _log = log;
        _paths = paths;
        _credentials = credentials;
        // The backend is built even when the sidecar ends up serving, because
        // RefreshPublicSnapshotAsync and the in-process fallback both go through it.
        _backend = new BrabevexTextBackend(null, new BrabevexPublicBrainOptions
        {
            StateDirectory = _paths.BrabevexDir,
            WebBaseUrl = BrabevexWebUrl,
            PullPublicSnapshot = true,
            FederatePublicDeltas = true,
            AutoResearch = true,
        });
    }

    // ---- queries ------------------------------------------------------------

    public bool HasSession(string inferenceId) =>
        !string.IsNullOrWhiteSpace(inferenceId) && _sessions.ContainsKey(inferenceId);

    public bool HasInFlight => Volatile.Read(ref _inFlight) > 0;

    /// <summary>The version of the sidecar engine serving inference; null while the in-process brain serves.</summary>
    public string? SidecarVersion => _sidecar?.Version;

    /// <summary>
    /// Substring match, so a name such as "brabevex-large" in any case passes.
    /// </summary>
    public static bool IsBrabevex(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.Contains(ModelName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The single model ZALTARIA advertises — the public Brabevex brain.</summary>
    public static AIModel CatalogModel() => new()
    {
        Name = ModelName,
        Id = ModelName,
        Enabled = true,
        IsDefault = true,
        LoadAtStartup = true,
        Type = AIModelTypes.AnyLlm,
        Backend = new BackendSettings { BackendEngine = ModelName },
    };

    // ---- inference ----------------------------------------------------------

    public async Task<CreateInferenceResponse> CreateAsync(
        CreateInferenceRequest request, CancellationToken ct)
    {
        // An empty model name is accepted and treated as Brabevex. Any name containing "Brabevex",
        // ignoring case, also passes.
        if (!string.IsNullOrWhiteSpace(request.ModelName) && !IsBrabevex(request.ModelName))
        {
            throw new InvalidOperationException(
                $"ZALTARIA hosts only {ModelName}, not '{request.ModelName}'.");
        }

        var ready = WarmupAsync();
        // The eight-second delay only caps how long this call waits; the warmup keeps running, so
        // a later retry can succeed.
        var winner = await TaskT.WhenAny(ready, TaskT.Delay(TimeSpan.FromSeconds(8), ct))
            .ConfigureAwait(false);
        if (!ReferenceEquals(winner, ready))
        {
            throw new InvalidOperationException(
                "Brabevex brain is still loading; try again in a few seconds.");
        }
        // WhenAny does not surface the warmup's exception, so awaiting the task again rethrows a
        // load failure here.
        await ready.ConfigureAwait(false);

        IChatSession chat;
        string inferenceId;
        await _load.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_sidecar is not null)
            {
                chat = await _sidecar.CreateChatAsync(request.InitializationPrompt, ct)
                    .ConfigureAwait(false);
            }
            else
            {
                // The null-forgiving operator is backed by the completed warmup, which on success
                // sets _handle before returning.
                chat = await _backend.CreateChatSessionAsync(_handle!, request.InitializationPrompt)
                    .ConfigureAwait(false);
            }
            // "N" formatting gives 32 hex digits with no hyphens, and the first 12 follow the
            // "inf-" prefix.
            inferenceId = "inf-" + Guid.NewGuid().ToString("N")[..12];
            _sessions[inferenceId] = new Slot(chat);
        }
        finally
        {
            _load.Release();
        }

        _log.LogInformation("Brabevex inference {InferenceId} opened.", inferenceId);
        return new CreateInferenceResponse { SessionId = request.SessionId, InferenceId = inferenceId };
    }

    public async IAsyncEnumerable<SendInferenceResponse> SendAsync(
        SendInferenceRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // An unknown or closed id yields one Error chunk with content "unknown_inference" instead
        // of throwing.
        if (!_sessions.TryGetValue(request.InferenceId, out var slot))
        {
            yield return new SendInferenceResponse
            {
                SessionId = request.SessionId,
                InferenceId = request.InferenceId,
                Type = InferenceResponseTypes.Error,
                Content = "unknown_inference",
            };
            yield break;
        }

        Interlocked.Increment(ref _inFlight);
        try
        {
            var start = DateTime.UtcNow;
            // The prompt estimate is counted into SessionTokens before streaming starts, and
            // LastOutputTokens restarts at zero for this message.
            var promptTokens = EstimateTokens(request.Text);
            slot.LastPromptTokens = promptTokens;
            slot.LastOutputTokens = 0;
            slot.SessionTokens += promptTokens;

            await foreach (var chunk in slot.Chat
                .ChatAsync(new ChatMessage(ChatRole.User, request.Text ?? ""), new TextGenerationParams(), ct)
                .ConfigureAwait(false))
            {
                var outputTokens = EstimateTokens(chunk);
                slot.LastOutputTokens += outputTokens;
                slot.SessionTokens += outputTokens;
                // Elapsed time is measured from the start of this send, so the last chunk carries
                // the message's total compute time.
                slot.LastComputeMs = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                yield return new SendInferenceResponse
                {
                    SessionId = request.SessionId,
                    InferenceId = request.InferenceId,
                    Type = InferenceResponseTypes.TokenChunk,
                    Content = chunk,
                    AuthorRole = "assistant",
                    MessageTokenCount = slot.LastOutputTokens,
                    SessionTokenCount = slot.SessionTokens,
                    ComputeTimeMs = slot.LastComputeMs,
                };
            }

            // This step is reached only if the stream runs to its end; if the caller stops
            // enumerating early, the finally block still decrements _inFlight.
            slot.SessionComputeMs += slot.LastComputeMs;
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }
    }

    /// <summary>
    /// Token counts are estimated at ~4 chars/token. Stats are advisory.
    /// </summary>
    internal static int EstimateTokens(string? text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : Math.Max(1, (text.Length + 3) / 4);

    public CloseInferenceResponse Close(CloseInferenceRequest request)
    {
        // An unknown id still reports Success, so closing the same inference twice has the same
        // result as closing it once.
        if (_sessions.TryRemove(request.InferenceId, out var slot))
        {
            slot.Chat.Dispose();
        }
        return new CloseInferenceResponse
        {
            SessionId = request.SessionId,
            InferenceId = request.InferenceId,
            Success = true,
        };
    }

    public InferenceStatsResponse Stats(InferenceStatsRequest request)
    {
        if (!_sessions.TryGetValue(request.InferenceId, out var slot))
        {
            return new InferenceStatsResponse
            {
                SessionId = request.SessionId,
                InferenceId = request.InferenceId,
                Success = false,
            };
        }

        return new InferenceStatsResponse
        {
            SessionId = request.SessionId,
            InferenceId = request.InferenceId,
            Success = true,
            LastMessageTokenCount = slot.LastPromptTokens + slot.LastOutputTokens,
            SessionTokenCount = slot.SessionTokens,
            LastMessageComputeTimeMs = slot.LastComputeMs,
            SessionComputeTimeMs = slot.SessionComputeMs,
        };
    }

    /// <summary>
    /// Start loading the Brabevex brain once; inference waits for this singleton warmup task.
    /// </summary>
    public SystemTask WarmupAsync() =>
        _warmup is { IsFaulted: false } warmup ? warmup : (_warmup = EnsureLoadedAsync());

    /// <summary>
    /// Switch a live service to a background-downloaded sidecar runtime. This is
    /// deliberately deferred while sessions are open or inference is in flight.
    /// </summary>
    public async SystemTask ApplyDownloadedRuntimeAsync(CancellationToken ct)
    {
        // A swap only happens with no open sessions and nothing streaming, because existing chats
        // hold the old sidecar. This check runs under _load, which CreateAsync also holds while
        // binding a new chat to the current runtime.
        await _load.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The swap is skipped, not queued, so a caller must invoke this method again once
            // inference is idle.
            if (_sessions.Count > 0 || HasInFlight)
            {
                _log.LogInformation("Brabevex sidecar swap deferred until inference is idle.");
                return;
            }
            var next = await BrabevexSidecarRuntime.TryStartAsync(_paths, _credentials, _log, ct).ConfigureAwait(false);
            // If the new runtime fails to start, the current runtime and handle stay as they are.
            if (next is null) return;
            // The old sidecar is disposed only after the new one has started, so inference never
            // loses a working runtime during the swap.
            if (_sidecar is not null) await _sidecar.DisposeAsync().ConfigureAwait(false);
            _sidecar = next;
            _handle = new SidecarHandle();
            _log.LogInformation("Switched Brabevex inference to sidecar {Version}.", next.Version);
        }
        finally
        {
            _load.Release();
        }
    }

    /// <summary>Pull the public Brabevex snapshot, then apply it.</summary>
    public async SystemTask RefreshPublicSnapshotAsync(CancellationToken ct)
    {
        await WarmupAsync().ConfigureAwait(false);
        // The client key may arrive after the load finished, so it is pushed to the backend again
        // before each refresh.
        _backend.UpdateZaltariaClientKey(_credentials.ClientKey);
        await _backend.RefreshPublicSnapshotAsync(ct).ConfigureAwait(false);
    }

    private async SystemTask WaitForHostKeyAsync()
    {
        // Polls for at most 40 × 250 ms = 10 seconds, then returns whether or not a key has
        // appeared.
        for (var i = 0; i < 40; i++)
        {
            if (!string.IsNullOrWhiteSpace(_credentials.ClientKey)) return;
            await SystemTask.Delay(250).ConfigureAwait(false);
        }
    }

    private async SystemTask EnsureLoadedAsync()
    {
        // A cheap check outside the gate, repeated inside it because another caller may finish
        // loading while this one waits.
        if (_handle is not null) return;
        await _load.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_handle is not null) return;
            _log.LogInformation("Loading Brabevex brain…");
            // Loading goes ahead after the wait even when no key has arrived.
            await WaitForHostKeyAsync().ConfigureAwait(false);
            // The state directory is created before either runtime starts, and creating it is a
            // no-op when it already exists.
            Directory.CreateDirectory(_paths.BrabevexDir);

            // Sidecar-first; if it doesn't start, load the brain in-process.
            _sidecar = await BrabevexSidecarRuntime.TryStartAsync(_paths, _credentials, _log, CancellationToken.None).ConfigureAwait(false);
            if (_sidecar is not null)
            {
                _log.LogInformation(
                    "Brabevex sidecar {Version} is serving inference.", _sidecar.Version);
                _handle = new SidecarHandle();
                return;
            }

            // Reached only when the sidecar did not start; the brain then loads from the state
            // directory.
            _backend.UpdateZaltariaClientKey(_credentials.ClientKey);
            _handle = await _backend.LoadModelAsync(new ModelLoadRequest
            {
                ModelId = ModelName,
                FilePath = _paths.BrabevexDir,
            }).ConfigureAwait(false);
            _log.LogInformation("Brabevex brain loaded in-process from {Dir}.", _paths.BrabevexDir);
        }
        finally
        {
            _load.Release();
        }
    }

    /// <summary>No in-process brain when serving through the sidecar — a non-null
    /// marker so the model check passes.</summary>
    private sealed class SidecarHandle : IModelHandle
    {
        public string ModelId => ModelName;
        public string FilePath => "";
        public bool IsLoaded => true;
        public void Dispose() { }
    }

    /// <summary>
    /// Per-inference state: the bound chat plus counters written by SendAsync and read by Stats,
    /// with no locking of their own.
    /// </summary>
    private sealed class Slot
    {
        public Slot(IChatSession chat) => Chat = chat;
        public IChatSession Chat { get; }
        public int LastPromptTokens;
        public int LastOutputTokens;
        public int SessionTokens;
        public int LastComputeMs;
        public int SessionComputeMs;
    }
}

/// <summary>Live connection state.</summary>
public sealed class BrabevexOrcStatus
{
    private int _connected;

    /// <summary>
    /// Any non-zero stored value reads as connected, and SetConnected writes only 1 or 0.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _connected) != 0;

    public void SetConnected(bool connected) =>
        Volatile.Write(ref _connected, connected ? 1 : 0);
}
