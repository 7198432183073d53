/*
 * Hosts one layer range of a model per pipeline group and runs it as a stage in a multi-host
 * forward pass. HandleAsync sends each command by name to a handler. The load handler finds or
 * downloads the model files, asks an IPipelineBackend for a stage handle, and records the handle,
 * the relay flag and the next-stage address in three dictionaries keyed by PipelineGroupId. The
 * forward, reset, tokenize, detokenize and unload handlers look the stage up by that same key, so
 * a group must be loaded before any of them can do work. Forward activations run the local stage
 * and may relay a hidden state over gRPC to the next stage's host before replying on the response
 * queue.
 */
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Elvitia.Protos.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using static Elvitia.Protos.V1.PipelinePeersProto;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>
/// Handles ElvitiaChain pipeline stage commands from ORC target clients.
/// Loads the assigned layer range through a pipeline-capable backend and keeps
/// the loaded stages in memory, keyed by PipelineGroupId.
/// </summary>
public class PipelineStageCommandHandler : IHostCommandHandler
{
    private readonly ModelService _modelService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PipelineStageCommandHandler> _logger;

    // loaded pipeline stages keyed by PipelineGroupId
    private readonly Dictionary<string, IPipelineHandle> _stages;

    // per pipeline group peer route (to the next stage)
    private readonly Dictionary<string, (string Ip, int Port)> _nextStagePeers;

    // per pipeline group P2P flag
    private readonly Dictionary<string, bool> _peerRelayEnabled;

    public PipelineStageCommandHandler(
        ModelService modelService,
        IServiceProvider serviceProvider,
        ILogger<PipelineStageCommandHandler> logger)
    {
        _modelService = modelService;
        _serviceProvider = serviceProvider;
        _logger = logger;
        // Starts empty: a group appears here only after a successful load, and leaves on unload or
        // DisposeAll.
        _stages = new Dictionary<string, IPipelineHandle>();
        _nextStagePeers = new Dictionary<string, (string, int)>();
        _peerRelayEnabled = new Dictionary<string, bool>();
    }

    /// <summary>
    /// Command names not in this switch fall through and get no response. Only the load is awaited,
    /// so the caller waits for file checks, downloads and backend loading to finish.
    /// </summary>
    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        switch (command.Name)
        {
            case "LoadPipelineStageRequest":
                await HandleLoadPipelineStage(command, responseQueue);
                break;

            case "ForwardActivationRequest":
                // Not awaited: responds on the queue when the activation (and any relay) completes
                HandleForwardActivation(command, responseQueue);
                break;

            case "PipelineResetStateRequest":
                // Reset, tokenize, detokenize and unload run synchronously; reset and unload never
                // write a response.
                HandleResetState(command, responseQueue);
                break;

            case "PipelineTokenizeRequest":
                HandleTokenize(command, responseQueue);
                break;

            case "PipelineDetokenizeRequest":
                HandleDetokenize(command, responseQueue);
                break;

            case "UnloadPipelineStageRequest":
                HandleUnload(command, responseQueue);
                break;
        }
    }

    private async Task HandleLoadPipelineStage(Command command, ChannelWriter<Command> responseQueue)
    {
        // The synthetic ModelId below is built from group and stage index, so group "g1" stage 2
        // gives "pipeline-g1-stage2". A ContextSize of zero or less falls back to 4096.
        var req = command.Payload.Unpack<LoadPipelineStageRequest>();
        var stage = req.Stage;

        _logger.LogInformation(
            "ElvitiaChain: Loading pipeline stage {GroupId} [{Start},{End}) embed={Embed} head={Head}",
            req.PipelineGroupId, stage.StartLayer, stage.EndLayer, stage.IncludeEmbedding, stage.IncludeOutputHead);

        try
        {
            // A null backend means no IPipelineBackend is registered, so the load fails with
            // Success=false before any file is touched.
            var backend = _serviceProvider.GetService<IPipelineBackend>();
            if (backend is null)
            {
                SendError(responseQueue, command, req.PipelineGroupId,
                    "No pipeline-capable backend available on this host.");
                return;
            }

            var loadRequest = new ModelLoadRequest
            {
                // Synthetic id per pipeline group and stage
                ModelId = $"pipeline-{req.PipelineGroupId}-stage{stage.StageIndex}",
                ContextSize = (uint)(req.ContextSize > 0 ? req.ContextSize : 4096),
            };

            // The sharded path needs both the flag and at least one shard name; the flag with an
            // empty list falls through to the single-file path.
            if (req.UseShardedDownload && req.ShardFileNames.Count > 0)
            {
                // Download missing shards to the local shard directory
                var shardDir = _modelService.GetShardDirectory(req.ModelFileName);
                // Every shard name and the header name are checked before any disk access or
                // download. For example, "../other.bin" resolves above the shard directory and
                // rejects the whole request.
                if (req.ShardFileNames.Any(s => !IsWithinDirectory(shardDir, s))
                    || !IsWithinDirectory(shardDir, req.ModelFileName + ".header"))
                {
                    SendError(responseQueue, command, req.PipelineGroupId,
                        "Shard file names must resolve inside the shard directory.");
                    return;
                }

                // Only shards absent on disk are downloaded, so a retry after a partial download
                // fetches just the rest; the header file is not part of this list.
                var missingShards = req.ShardFileNames
                    .Where(s => !File.Exists(Path.Combine(shardDir, s)))
                    .ToList();

                if (missingShards.Count > 0)
                {
                    _logger.LogInformation("ElvitiaChain: Downloading {Count} missing shard files", missingShards.Count);
                    // CancellationToken.None means the download runs to completion or failure
                    // regardless of cancellation; any exception it throws ends up in the catch
                    // below.
                    await _modelService.DownloadModelShardsAsync(
                        req.ModelBaseUrl, missingShards, req.ModelFileName, CancellationToken.None);
                }

                var headerPath = Path.Combine(shardDir, req.ModelFileName + ".header");
                // For sharded models the backend gets the header file as FilePath plus the
                // directory holding the shard files.
                loadRequest.FilePath = headerPath;
                loadRequest.ShardDirectory = shardDir;
            }
            else
            {
                // Single-file model — must already be downloaded
                var filePath = _modelService.ResolveModelFilePath(req.ModelFileName);
                // The single-file path never downloads; a missing file ends the load with an error
                // response.
                if (!File.Exists(filePath))
                {
                    _logger.LogInformation("ElvitiaChain: Model file not found locally, checking ORC for download...");
                    SendError(responseQueue, command, req.PipelineGroupId,
                        $"Model file '{req.ModelFileName}' not found. Ensure it is downloaded first.");
                    return;
                }
                loadRequest.FilePath = filePath;
            }

            // The new stage is loaded before the old one is disposed, so if this call throws, the
            // group keeps its previous stage and the catch reports the error.
            var handle = await backend.LoadPipelineStageAsync(
                loadRequest, stage.StartLayer, stage.EndLayer,
                stage.IncludeEmbedding, stage.IncludeOutputHead);

            if (_stages.TryGetValue(req.PipelineGroupId, out var existingStage))
            {
                // Replace any stage already loaded for this group
                existingStage.Dispose();
            }
            _stages[req.PipelineGroupId] = handle;
            // A reload that turns relay off or omits a valid next-stage address removes any earlier
            // route from _nextStagePeers.
            _peerRelayEnabled[req.PipelineGroupId] = req.PeerRelayEnabled;

            // Set up next-stage route for P2P relay
            if (req.PeerRelayEnabled && !string.IsNullOrEmpty(stage.NextStageHostIp) && stage.NextStageHostPort > 0)
            {
                // Relay needs the flag on, a non-empty IP and a positive port; an empty IP or port
                // 0 takes the else branch and clears the route.
                _nextStagePeers[req.PipelineGroupId] = (stage.NextStageHostIp, stage.NextStageHostPort);
                _logger.LogInformation(
                    "ElvitiaChain: P2P relay enabled for group {GroupId} → {NextIp}:{NextPort}",
                    req.PipelineGroupId, stage.NextStageHostIp, stage.NextStageHostPort);
            }
            else
            {
                // Remove is a no-op when the group had no route.
                _nextStagePeers.Remove(req.PipelineGroupId);
            }

            _logger.LogInformation("ElvitiaChain: Pipeline stage loaded successfully for {GroupId}", req.PipelineGroupId);

            // The success reply carries only Success=true; any failure goes through SendError with
            // the same response name and RequestId.
            responseQueue.TryWrite(new Command
            {
                Name = "LoadPipelineStageResponse",
                RequestId = command.RequestId,
                Payload = Any.Pack(new LoadPipelineStageResponse { Success = true })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ElvitiaChain: Failed to load pipeline stage for {GroupId}", req.PipelineGroupId);
            // GetBaseException gives the innermost exception's message, so a wrapped backend or
            // download failure reports its root cause.
            SendError(responseQueue, command, req.PipelineGroupId, ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Runs this host's stage, then, when a next-stage route exists and the output is a hidden
    /// state, sends it to that peer and uses the peer's reply as the response. Exactly one
    /// ForwardActivationResponse is written per call, except when no stage is loaded.
    /// </summary>
    private async void HandleForwardActivation(Command command, ChannelWriter<Command> responseQueue)
    {
        var req = command.Payload.Unpack<ForwardActivationRequest>();

        try
        {
            var response = ProcessActivationDirect(req);
            // Null means no stage is loaded for the group; the error was already logged, and no
            // response is written to the queue.
            if (response is null) return;

            var nextPeerInfo = GetNextStagePeerInfo(req.PipelineGroupId);

            // Try P2P relay to next stage
            if (nextPeerInfo is not null && !response.HasLogits)
            {
                // This stage produced a hidden state → relay to next stage
                var relayRequest = new ForwardActivationRequest
                {
                    PipelineGroupId = req.PipelineGroupId,
                    SessionId = req.SessionId,
                    InferenceId = req.InferenceId,
                    StageIndex = req.StageIndex + 1,
                    Position = req.Position,
                    HiddenState = response.HiddenState,
                    IsPromptEnd = req.IsPromptEnd,
                };

                // A new gRPC channel is opened for each relayed activation and disposed when this
                // block ends; the next stage gets StageIndex+1, the same position and this stage's
                // output bytes unchanged.
                using var client = GrpcChannel.ForAddress($"http://{nextPeerInfo.Value.Ip}:{nextPeerInfo.Value.Port}");
                var peerClient = new PipelinePeersProtoClient(client);
                // The peer's reply replaces the local one, so the caller receives whatever the
                // next stage returned rather than this stage's hidden state.
                response = await peerClient.ForwardActivationAsync(relayRequest);
            }
            // Else: this is the tail stage (has logits) or no relay is configured → return response

            responseQueue.TryWrite(new Command
            {
                Name = "ForwardActivationResponse",
                SessionId = req.SessionId,
                RequestId = command.RequestId,
                Payload = Any.Pack(response)
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "ElvitiaChain: Forward activation failed for group {GroupId} stage {Stage}",
                req.PipelineGroupId, req.StageIndex);
            // The failure reply carries only the identifiers, with no hidden state or logits and
            // HasLogits false, so the caller can tell it apart from a real result only by those
            // empty fields.
            responseQueue.TryWrite(new Command
            {
                Name = "ForwardActivationResponse",
                SessionId = req.SessionId,
                RequestId = command.RequestId,
                Payload = Any.Pack(new ForwardActivationResponse
                {
                    PipelineGroupId = req.PipelineGroupId,
                    SessionId = req.SessionId,
                    InferenceId = req.InferenceId,
                    StageIndex = req.StageIndex,
                })
            });
        }
    }

    private void HandleResetState(Command command, ChannelWriter<Command> responseQueue)
    {
        var req = command.Payload.Unpack<PipelineResetStateRequest>();

        // An unknown group is ignored without logging or reply.
        if (_stages.TryGetValue(req.PipelineGroupId, out var stage))
        {
            stage.ResetState();
            _logger.LogInformation("ElvitiaChain: Reset state for group {GroupId}", req.PipelineGroupId);
        }
    }

    private void HandleTokenize(Command command, ChannelWriter<Command> responseQueue)
    {
        var req = command.Payload.Unpack<PipelineTokenizeRequest>();

        // A missing stage and a stage without a tokenizer are treated alike: an error is logged
        // and no reply is written.
        if (!_stages.TryGetValue(req.PipelineGroupId, out var stage) || !stage.HasTokenizer)
        {
            _logger.LogError("ElvitiaChain: No tokenizer available for group {GroupId}",
                req.PipelineGroupId);
            return;
        }

        var tokenIds = stage.Tokenize(req.Text);
        // Stop token ids travel with every tokenize reply, so the caller gets both lists from one
        // round trip.
        var stopIds = stage.GetStopTokenIds();

        var response = new PipelineTokenizeResponse();
        response.TokenIds.AddRange(tokenIds);
        response.StopTokenIds.AddRange(stopIds);

        responseQueue.TryWrite(new Command
        {
            Name = "PipelineTokenizeResponse",
            RequestId = command.RequestId,
            Payload = Any.Pack(response),
        });
    }

    private void HandleDetokenize(Command command, ChannelWriter<Command> responseQueue)
    {
        var req = command.Payload.Unpack<PipelineDetokenizeRequest>();

        if (!_stages.TryGetValue(req.PipelineGroupId, out var stage) || !stage.HasTokenizer)
        {
            _logger.LogError("ElvitiaChain: No tokenizer available for group {GroupId}",
                req.PipelineGroupId);
            return;
        }

        // Converts one token id per request into its text.
        var text = stage.Detokenize(req.TokenId);

        responseQueue.TryWrite(new Command
        {
            Name = "PipelineDetokenizeResponse",
            RequestId = command.RequestId,
            Payload = Any.Pack(new PipelineDetokenizeResponse { Text = text }),
        });
    }

    /// <summary>
    /// Processes an activation through this stage's forward pass.
    /// Returns null if no stage is loaded for the pipeline group.
    /// </summary>
    public ForwardActivationResponse? ProcessActivationDirect(ForwardActivationRequest req)
    {
        if (!_stages.TryGetValue(req.PipelineGroupId, out var stage))
        {
            _logger.LogError(
                "ElvitiaChain P2P: No loaded pipeline stage for group {GroupId}",
                req.PipelineGroupId);
            return null;
        }

        // If the request sets neither TokenId nor HiddenState, the stage is called with tokenId -1
        // and null input.
        float[]? inputHidden = null;
        int tokenId = -1;
        var inputCase = req.InputCase;

        // Deserialize input
        if (inputCase == ForwardActivationRequest.InputOneofCase.TokenId)
        {
            tokenId = req.TokenId;
        }
        else if (inputCase == ForwardActivationRequest.InputOneofCase.HiddenState)
        {
            // The hidden state arrives as raw float bytes produced by SerializeFloats on the
            // previous stage.
            inputHidden = DeserializeFloats(req.HiddenState);
        }

        // Run forward pass
        var outputHidden = stage.ProcessActivation(req.Position, tokenId, inputHidden);
        var bytes = SerializeFloats(outputHidden);

        var response = new ForwardActivationResponse
        {
            PipelineGroupId = req.PipelineGroupId,
            SessionId = req.SessionId,
            InferenceId = req.InferenceId,
            StageIndex = req.StageIndex,
        };

        // HasLogits set here is what HandleForwardActivation checks to stop relaying, so the
        // output-head stage is always the last one relayed to.
        if (stage.IncludeOutputHead)
        {
            response.HasLogits = true;
            response.Logits = bytes;
        }
        else
        {
            response.HiddenState = bytes;
        }

        return response;
    }

    /// <summary>
    /// Returns the P2P next-stage address cached from the load command, or null.
    /// </summary>
    public (string Ip, int Port)? GetNextStagePeerInfo(string pipelineGroupId)
    {
        // Returns null when the group has no route, which covers relay disabled, an invalid
        // address or a group never loaded.
        return _nextStagePeers.TryGetValue(pipelineGroupId, out var info) ? info : null;
    }

    private void HandleUnload(Command command, ChannelWriter<Command> responseQueue)
    {
        var req = command.Payload.Unpack<UnloadPipelineStageRequest>();

        // Only the stage handle is removed; the group's relay flag and route stay until a later
        // load of the same group overwrites them.
        if (_stages.TryGetValue(req.PipelineGroupId, out var stage))
        {
            stage.Dispose();
            _stages.Remove(req.PipelineGroupId);
            _logger.LogInformation("ElvitiaChain: Unloaded pipeline stage for group {GroupId}", req.PipelineGroupId);
        }
    }

    /// <summary>
    /// Disposes every loaded pipeline stage across all pipeline groups.
    /// </summary>
    public void DisposeAll()
    {
        // Clears only the stage handles, not the relay dictionaries.
        foreach (var stage in _stages.Values)
            stage.Dispose();
        _stages.Clear();
    }

    private static bool IsWithinDirectory(string baseDirectory, string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return false;

        // An empty base directory resolves to the current directory. A trailing separator is added
        // so that a sibling such as "shards2" cannot pass as inside "shards".
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // If fileName is absolute, Path.Combine returns it unchanged, so an absolute path outside
        // the root fails the prefix test. A name such as "." resolves to the root itself without
        // its trailing separator and is rejected too.
        var fullPath = Path.GetFullPath(Path.Combine(root, fileName));
        // The ordinal comparison is case-sensitive, so a path that differs from the root only in
        // letter case does not count as inside.
        return fullPath.StartsWith(prefix, StringComparison.Ordinal);
    }

    private static ByteString SerializeFloats(float[] data)
    {
        // Each float takes 4 bytes in the host's memory layout, so 4096 floats become 16384 bytes;
        // both stages must use the same byte order.
        var bytes = new byte[data.Length * sizeof(float)];
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        return ByteString.CopyFrom(bytes);
    }

    private static float[] DeserializeFloats(ByteString bytes)
    {
        // The reverse of SerializeFloats: 16384 bytes give back 4096 floats. ToByteArray makes a
        // copy that BlockCopy then reads.
        var data = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes.ToByteArray(), 0, data, 0, bytes.Length);
        return data;
    }

    private void SendError(ChannelWriter<Command> responseQueue, Command command, string groupId, string error)
    {
        // The reply is always named LoadPipelineStageResponse, which fits because every caller is
        // inside the load handler; groupId is accepted but not placed in the reply.
        responseQueue.TryWrite(new Command
        {
            Name = "LoadPipelineStageResponse",
            RequestId = command.RequestId,
            Payload = Any.Pack(new LoadPipelineStageResponse
            {
                Success = false,
                ErrorMessage = error,
            }),
        });
    }
}
