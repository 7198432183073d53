using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Handlers;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Host.Tests.HostCore;

public class PipelineStageCommandHandlerTests
{
    [Fact]
    public async Task Load_without_a_pipeline_backend_answers_its_error()
    {
        // This provider is empty, so no IPipelineBackend is registered.
        var services = new ServiceCollection().BuildServiceProvider();
        var models = new ModelService(new MemorySettings(Directory.CreateTempSubdirectory("host").FullName), services, NullLogger<ModelService>.Instance);
        var handler = new PipelineStageCommandHandler(models, services, NullLogger<PipelineStageCommandHandler>.Instance);
        var replies = Channel.CreateUnbounded<Command>();

        await handler.HandleAsync(new Command
        {
            Name = "LoadPipelineStageRequest",
            RequestId = "r1",
            Payload = Any.Pack(new LoadPipelineStageRequest { PipelineGroupId = "g", Stage = new PipelineStageInfo() }),
        }, replies.Writer);

        // The failure comes back as a reply on the channel, not as an exception, and the reply
        // echoes the request's RequestId.
        Assert.True(replies.Reader.TryRead(out var reply));
        Assert.Equal("r1", reply.RequestId);
        var response = reply.Payload.Unpack<LoadPipelineStageResponse>();
        Assert.False(response.Success);
        Assert.Equal("No pipeline-capable backend available on this host.", response.ErrorMessage);
    }
    /// <summary>
    /// Every stage loads, and its handle returns the same two-float activation for any input.
    /// </summary>
    private sealed class StageBackend : Elvitia.Inference.Interfaces.IPipelineBackend
    {
        public Task<Elvitia.Inference.Interfaces.IPipelineHandle> LoadPipelineStageAsync(Elvitia.Inference.Models.ModelLoadRequest request,
            int startLayer, int endLayer, bool includeEmbedding, bool includeOutputHead) =>
            Task.FromResult<Elvitia.Inference.Interfaces.IPipelineHandle>(new StageHandle());
    }

    private sealed class StageHandle : Elvitia.Inference.Interfaces.IPipelineHandle
    {
        public bool HasTokenizer => false;
        public bool IncludeOutputHead => false;
        public void ResetState() { }
        public IEnumerable<int> Tokenize(string text) => [];
        public IEnumerable<int> GetStopTokenIds() => [];
        public string Detokenize(int tokenId) => "";
        public float[] ProcessActivation(int position, int tokenId, float[]? hiddenState) => [1f, 2f];
        public void Dispose() { }
    }

    [Fact]
    public async Task Activation_answers_locally_after_relay_is_turned_off_and_answers_when_the_relay_fails()
    {
        var services = new ServiceCollection().AddSingleton<Elvitia.Inference.Interfaces.IPipelineBackend, StageBackend>().BuildServiceProvider();
        var models = new ModelService(new MemorySettings(Directory.CreateTempSubdirectory("host").FullName), services, NullLogger<ModelService>.Instance);
        // The stage loads only if the model file exists; empty content is enough here.
        var modelFile = models.ResolveModelFilePath("m.gguf");
        Directory.CreateDirectory(Path.GetDirectoryName(modelFile)!);
        File.WriteAllBytes(modelFile, []);
        var handler = new PipelineStageCommandHandler(models, services, NullLogger<PipelineStageCommandHandler>.Instance);
        var replies = Channel.CreateUnbounded<Command>();
        async Task<ForwardActivationResponse> LoadAndForward(bool relay)
        {
            await handler.HandleAsync(new Command
            {
                Name = "LoadPipelineStageRequest",
                RequestId = "load",
                Payload = Any.Pack(new LoadPipelineStageRequest
                {
                    PipelineGroupId = "g",
                    ModelFileName = "m.gguf",
                    PeerRelayEnabled = relay,
                    Stage = new PipelineStageInfo { NextStageHostIp = "127.0.0.1", NextStageHostPort = 1 },
                }),
            }, replies.Writer);
            // The load reply is read off first so the next read gets the forward's reply.
            Assert.True((await replies.Reader.ReadAsync()).Payload.Unpack<LoadPipelineStageResponse>().Success);
            await handler.HandleAsync(new Command
            {
                Name = "ForwardActivationRequest",
                RequestId = "fwd",
                Payload = Any.Pack(new ForwardActivationRequest { PipelineGroupId = "g", TokenId = 7 }),
            }, replies.Writer);
            // The forward may answer only after its relay attempt, so the read is capped at 10 s.
            var reply = await replies.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("fwd", reply.RequestId);
            return reply.Payload.Unpack<ForwardActivationResponse>();
        }

        // With relay on and failing, a reply still comes back, but with no hidden state.
        Assert.True((await LoadAndForward(relay: true)).HiddenState.IsEmpty);
        // With relay off the stage answers itself: 8 bytes is [1f, 2f] at 4 bytes per float.
        Assert.Equal(8, (await LoadAndForward(relay: false)).HiddenState.Length);
    }
}
