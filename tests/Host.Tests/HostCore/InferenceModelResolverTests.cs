using Elvitia.Host.Core.Models;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Grpc.Core;

namespace Host.Tests.HostCore;

public class InferenceModelResolverTests
{
    private static LocalModel Slot(string name, bool isDefault, bool? loaded) =>
        new(new AIModel { Name = name, IsDefault = isDefault, Enabled = true })
        {
            // A null loaded value gives no handle at all; false gives a handle that reports itself
            // unloaded.
            ModelHandle = loaded is null ? null : new LoadedHandle(loaded.Value),
        };

    [Fact]
    public void Empty_name_takes_the_default_loaded_model_and_names_must_match_a_loaded_slot()
    {
        var models = new[] { Slot("a", false, true), Slot("b", true, true), Slot("c", true, null) };

        // "c" is also marked default but has no handle, so the empty name resolves to "b".
        Assert.Equal("b", InferenceModelResolver.Resolve(models, "").AIModel.Name);
        // Name matching ignores case.
        Assert.Equal("a", InferenceModelResolver.Resolve(models, "A").AIModel.Name);
        // An unknown name gives NotFound, while a known but unloaded slot gives
        // FailedPrecondition.
        Assert.Equal(StatusCode.NotFound, Assert.Throws<RpcException>(() => InferenceModelResolver.Resolve(models, "zzz")).StatusCode);
        Assert.Equal(StatusCode.FailedPrecondition, Assert.Throws<RpcException>(() => InferenceModelResolver.Resolve(models, "c")).StatusCode);
    }

    [Fact]
    public void Heartbeat_reports_only_loaded_models_with_their_type_as_a_list()
    {
        var request = new HeartbeatRequest();
        LoadedModelHeartbeat.Populate(request, new[] { Slot("a", false, true), Slot("b", false, false) });

        var only = Assert.Single(request.LoadedModels.Models);
        Assert.Equal("a", only.Name);
        // Types_ is a repeated field and holds TextGeneration here, though Slot sets no type.
        Assert.Equal(new[] { AIModelTypes.TextGeneration }, only.Types_);
    }
}
