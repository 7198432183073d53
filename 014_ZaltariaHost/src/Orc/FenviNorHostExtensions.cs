/*
 * Registers the host's services into the dependency-injection container and returns the same
 * collection so calls can be chained. Nearly everything is a singleton: settings, updates, models,
 * inference, tools, embeddings, vector storage, indexing, shards, the text and media inference
 * backends, the command handlers and the Orc container. Nothing is built here; each factory runs
 * on first resolution, so dependencies such as ZaltariaPaths only need to be present by then. The
 * hosted runtime added last is started by the generic host once the provider is built.
 */
using Zaltaria.Core.Config;
using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.CommandServices.Handlers;
using Elvitia.Host.Core.Extensions;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Tools;
using Elvitia.Host.Core.Services.Interfaces;

namespace Zaltaria.Host.Orc;

public static class FenviNorHostExtensions
{
    /// <summary>
    /// Intended to be called once while configuring the host; a second call would add duplicate
    /// registrations, and the last one wins for single resolution.
    /// </summary>
    public static IServiceCollection AddFenviNorHost(this IServiceCollection services)
    {
        services.AddHttpClient();
        // Detailed errors make gRPC put exception messages into the status returned to callers
        // instead of a generic failure.
        services.AddGrpc(o => o.EnableDetailedErrors = true);

        services.AddSingleton<ZaltariaHostSettingsService>();
        // Forwarding to the concrete singleton makes ISettingsService and
        // ZaltariaHostSettingsService resolve to one shared instance; mapping the interface
        // straight to the type would create a second, separate instance.
        services.AddSingleton<ISettingsService>(sp => sp.GetRequiredService<ZaltariaHostSettingsService>());
        // The adapter needs HostUpdateService, which this method does not register, so resolving
        // IUpdateService fails unless it is added elsewhere.
        services.AddSingleton<IUpdateService, HostCoreUpdateAdapter>();
        services.AddHostClientKeyProvider();
        services.AddSingleton<ModelService>();
        // Brabevex inference goes to BrabevexInferenceService (registered by HostApplication).
        services.AddSingleton<InferenceService, ZaltariaInferenceService>();
        services.AddSingleton<ToolService>();
        services.AddSingleton<SkillSyncService>();
        services.AddSingleton<OnnxEmbeddingService>();
        // Same forwarding as settings, so IEmbeddingService and OnnxEmbeddingService share one
        // instance.
        services.AddSingleton<IEmbeddingService>(sp => sp.GetRequiredService<OnnxEmbeddingService>());
        services.AddSingleton<VectorDbService>();
        services.AddSingleton<FileIndexingService>();
        services.AddSingleton<Elvitia.Host.Core.Services.Mcp.McpIngestionService>();
        services.AddSingleton<ShardStorageService>();
        services.AddSingleton<ToolDelegationService>();

        // Text-inference backends; the keyed registrations let a backend be
        // resolved by name:
        //   - LlamaSharp — local GGUF
        //   - OnnxRuntimeGenAI — ONNX text generation
        //   - ElvitiaLlogos — hosted Llogos
        //   - Brabevex — keyed singleton carrying its state/web/federation options.
        services.AddSingleton<Elvitia.Inference.Interfaces.ITextInferenceBackend, Elvitia.Inference.LlamaSharp.LlamaSharpTextBackend>();
        // The keyed and unkeyed LlamaSharp registrations are separate singletons, so resolving by
        // key and resolving without a key give two different instances.
        services.AddKeyedSingleton<Elvitia.Inference.Interfaces.ITextInferenceBackend, Elvitia.Inference.LlamaSharp.LlamaSharpTextBackend>("LlamaSharp");
        services.AddKeyedSingleton<Elvitia.Inference.Interfaces.ITextInferenceBackend, Elvitia.Inference.OnnxRuntime.OnnxRuntimeTextBackend>("OnnxRuntimeGenAI");
        services.AddKeyedSingleton<Elvitia.Inference.Interfaces.ITextInferenceBackend, Elvitia.Inference.ElvitiaLlogos.ElvitiaLlogosTextBackend>("ElvitiaLlogos");
        // Built through a factory because Brabevex needs options; its state directory comes from
        // ZaltariaPaths, which must be registered elsewhere or resolution throws.
        services.AddKeyedSingleton<Elvitia.Inference.Interfaces.ITextInferenceBackend>("Brabevex", (sp, _) =>
            new Elvitia.Inference.Brabevex.BrabevexTextBackend(
                sp.GetService<Microsoft.Extensions.Logging.ILogger<Elvitia.Inference.Brabevex.BrabevexTextBackend>>(),
                new Elvitia.Inference.Brabevex.BrabevexPublicBrainOptions
                {
                    StateDirectory = sp.GetRequiredService<ZaltariaPaths>().BrabevexDir,
                    WebBaseUrl = "https://brain.example",
                    PullPublicSnapshot = true,
                    FederatePublicDeltas = true,
                    AutoResearch = true,
                }));
        // This registers a second ElvitiaLlogosTextBackend singleton, distinct from the keyed
        // "ElvitiaLlogos" text backend instance.
        services.AddSingleton<Elvitia.Inference.Interfaces.IPipelineBackend, Elvitia.Inference.ElvitiaLlogos.ElvitiaLlogosTextBackend>();

        // Non-text generation/speech backends.
        services.AddSingleton<Elvitia.Inference.Interfaces.IImageGenerationBackend,
            Elvitia.Inference.StableDiffusion.StableDiffusionImageBackend>();
        services.AddSingleton<Elvitia.Inference.Interfaces.ISpeechToTextBackend,
            Elvitia.Inference.Whisper.WhisperSpeechToTextBackend>();
        services.AddSingleton<Elvitia.Inference.Interfaces.ITextToSpeechBackend,
            Elvitia.Inference.Piper.PiperTextToSpeechBackend>();

        // Handlers are registered under their concrete types, so consumers must resolve them by
        // class rather than through a shared interface.
        services.AddSingleton<ConnectRequestCommandHandler>();
        services.AddSingleton<SettingsRequestHandler>();
        services.AddSingleton<InferenceRequestCommandHandler>();
        services.AddSingleton<RequiredUpdateCommandHandler>();
        services.AddSingleton<OrcRequestCommandHandler>();
        services.AddSingleton<VectorDbCommandHandler>();
        services.AddSingleton<PeerShardTransferCommandHandler>();
        services.AddSingleton<ToolExecutionCommandHandler>();
        services.AddSingleton<DownloadModelCommandHandler>();
        services.AddSingleton<RemoveModelCommandHandler>();
        services.AddSingleton<PipelineStageCommandHandler>();
        services.AddSingleton<McpSyncCommandHandler>();
        // The Orc's command stream, opened by the runtime once the stack is ready.
        services.AddSingleton<OrcContainer>();

        // A hosted service is started by the generic host when the host starts and stopped when it
        // shuts down.
        services.AddHostedService<ZaltariaHostRuntime>();
        return services;
    }
}
