using Elvitia.Inference.Models;

namespace Elvitia.Inference.Interfaces;

/// <summary>A backend that can load a layer range of a model as one stage of a pipeline.</summary>
public interface IPipelineBackend
{
    Task<IPipelineHandle> LoadPipelineStageAsync(ModelLoadRequest request, int startLayer, int endLayer, bool includeEmbedding, bool includeOutputHead);
}
