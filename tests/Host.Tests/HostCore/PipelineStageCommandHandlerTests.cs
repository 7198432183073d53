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

        Assert.True(replies.Reader.TryRead(out var reply));
        Assert.Equal("r1", reply.RequestId);
        var response = reply.Payload.Unpack<LoadPipelineStageResponse>();
        Assert.False(response.Success);
        Assert.Equal("No pipeline-capable backend available on this host.", response.ErrorMessage);
    }
}
