using Elvitia.Host.Core.Models;
using Elvitia.Protos.V1;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// Builds the loaded-model report a client sends on each heartbeat.
/// </summary>
public static class LoadedModelHeartbeat
{
    /// <summary>
    /// The subset of local slots with a model resident in memory. Catalog-only slots that
    /// were never loaded are excluded.
    /// </summary>
    public static IEnumerable<LocalModel> GetLoadedModels(IEnumerable<LocalModel> localModels)
    {
        ArgumentNullException.ThrowIfNull(localModels);
        // Lazy filter: the result is re-evaluated on each enumeration, so a model loaded or
        // unloaded in between changes what a later pass sees.
        return localModels.Where(IsLoadedInMemory);
    }

    /// <summary>
    /// Full set of loaded models, identified by name+type — the canonical report a client
    /// sends on every heartbeat so the server can dispatch by name.
    /// </summary>
    public static LoadedModelsReport BuildReport(IEnumerable<LocalModel> localModels)
    {
        ArgumentNullException.ThrowIfNull(localModels);

        var report = new LoadedModelsReport();

        foreach (var m in GetLoadedModels(localModels))
            report.Models.Add(ToLoadedModel(m.AIModel));

        return report;
    }

    /// <summary>
    /// Populates the heartbeat's full loaded-model report (name+type only — inference is
    /// dispatched by model name).
    /// </summary>
    public static void Populate(HeartbeatRequest request, IEnumerable<LocalModel> localModels)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Replaces any LoadedModels already set on the request rather than merging into it.
        request.LoadedModels = BuildReport(localModels);
    }

    /// <summary>
    /// "Available" == resident in memory: the slot has a model handle that reports itself
    /// as loaded.
    /// </summary>
    public static bool IsLoadedInMemory(LocalModel model)
        => model.ModelHandle?.IsLoaded == true;

    /// <summary>Projects a shared AIModel proto to the trimmed availability representation.</summary>
    public static LoadedModel ToLoadedModel(AIModel model)
    {
        var loaded = new LoadedModel
        {
            Name = model.Name ?? string.Empty,
            Id = model.Id ?? string.Empty,
            Type = model.Type
        };

        // Types_ is always filled in the report: when the source list is empty the single Type
        // becomes a one-element list, so a reader can rely on Types_ alone.
        if (model.Types_.Count > 0)
        {
            loaded.Types_.AddRange(model.Types_);
        }
        else
        {
            loaded.Types_.Add(model.Type);
        }

        return loaded;
    }
}
