using Elvitia.Host.Core.Services;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.LlamaSharp;
using Elvitia.Protos.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Host.Tests.HostCore;

public class ModelServiceTests
{
    [Fact]
    public void A_model_its_backend_refuses_keeps_an_unloaded_slot_that_inference_cannot_use()
    {
        var root = Directory.CreateTempSubdirectory("host").FullName;
        var settings = new MemorySettings(root);
        settings.Settings.Model.Models.Add(new AIModel { Id = "1", Name = "llama", FileName = "llama.gguf", Enabled = true, LoadAtStartup = true, IsDefault = true });
        // A disabled model gets no slot at all, hence the single slot below.
        settings.Settings.Model.Models.Add(new AIModel { Id = "2", Name = "off", FileName = "off.gguf", Enabled = false });
        var services = new ServiceCollection().AddSingleton<ITextInferenceBackend, LlamaSharpTextBackend>().BuildServiceProvider();
        var models = new ModelService(settings, services, NullLogger<ModelService>.Instance);
        // The file must exist so the load reaches the backend. Its text content is what the
        // backend refuses.
        File.WriteAllText(models.ResolveModelFilePath("llama.gguf"), "weights");

        models.LoadModels();

        // The refused model still keeps its slot and stays the default, but with a null handle.
        var slot = Assert.Single(models.LocalModels);
        Assert.Same(slot, models.Default);
        Assert.Null(slot.ModelHandle);
        Assert.Equal(StatusCode.FailedPrecondition,
            Assert.Throws<RpcException>(() => InferenceModelResolver.Resolve(models.LocalModels, "llama")).StatusCode);
    }
}
