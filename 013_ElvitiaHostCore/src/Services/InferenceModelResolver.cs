using Elvitia.Host.Core.Models;
using Elvitia.Protos.V1;
using System.Linq;
using Grpc.Core;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// Pure model-selection helpers for inference dispatch (env-free, independently testable).
/// </summary>
public static class InferenceModelResolver
{
    /// <summary>
    /// Resolves the model to use for an inference request, matching on the server's AIModel
    /// Name (not the file name). An empty model name selects the client's default loaded,
    /// in-memory model for the modality; a name that fails to match — or matches an unloaded
    /// slot — throws an RpcException.
    /// </summary>
    public static LocalModel Resolve(
        IEnumerable<LocalModel> localModels,
        string modelName,
        AIModelTypes preferredType = default)
    {
        ArgumentNullException.ThrowIfNull(localModels);
        // Materialize once so the enumerable is not walked twice when both the default path and
        // the name path would otherwise re-enumerate it.
        var candidates = localModels as IList<LocalModel> ?? localModels.ToList();

        // Whitespace-only names count as empty, so "  " also takes the default-model path.
        if (string.IsNullOrWhiteSpace(modelName))
        {
            var selected = GetDefaultLoaded(candidates, preferredType);
            if (selected is null)
                throw new RpcException(new Status(StatusCode.FailedPrecondition,
                    $"ELVITIA: No loaded {preferredType} model available to use as default."));
            return selected;
        }

        // Name match is case-insensitive and the first match wins; a duplicate name later in the
        // list is never reached, even if it is loaded and the first one is not.
        var byName = candidates.FirstOrDefault(m =>
            string.Equals(m.AIModel.Name, modelName, StringComparison.OrdinalIgnoreCase));

        // NotFound means no slot carries the name; an existing but unloaded slot gets
        // FailedPrecondition below instead.
        if (byName is null)
            throw new RpcException(new Status(StatusCode.NotFound, $"model not available: {modelName}"));

        if (!LoadedModelHeartbeat.IsLoadedInMemory(byName))
            throw new RpcException(new Status(StatusCode.FailedPrecondition, $"model not available: {modelName} (not loaded)"));

        return byName;
    }

    /// <summary>
    /// Selects the client's default loaded, in-memory model for a modality: default wins,
    /// then first enabled, then first at all. Returns null when none is loaded.
    /// </summary>
    public static LocalModel? GetDefaultLoaded(IEnumerable<LocalModel> localModels, AIModelTypes type)
    {
        var loaded = localModels
            .Where(LoadedModelHeartbeat.IsLoadedInMemory)
            .Where(m => MatchesType(m.AIModel, type))
            .ToList();

        if (loaded.Count == 0)
            return null;

        // Priority order: a model flagged default, then one flagged enabled, then the first loaded
        // one, each taken in input order.
        return loaded.FirstOrDefault(m => m.AIModel.IsDefault)
            ?? loaded.FirstOrDefault(m => m.AIModel.Enabled)
            ?? loaded.First();
    }

    public static bool MatchesType(AIModel model, AIModelTypes type)
    {
        // A non-empty Types_ list overrides the single Type field; Type is only consulted when the
        // list is empty.
        if (model.Types_.Count > 0)
            return model.Types_.Contains(type);

        return model.Type == type;
    }
}
