// Stand-in for the Elvitia Llogos text and pipeline-stage backend (native runtime); see
// TextBackendStandIn.cs. Pipeline stages are refused the same way as models.
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;

namespace Elvitia.Inference.ElvitiaLlogos;

public sealed class ElvitiaLlogosTextBackend : TextBackendStandIn, IPipelineBackend
{
    public override string BackendName => "ElvitiaLlogos";

    public Task<IPipelineHandle> LoadPipelineStageAsync(ModelLoadRequest request, int startLayer, int endLayer, bool includeEmbedding, bool includeOutputHead) =>
        Task.FromException<IPipelineHandle>(new NotSupportedException(
            $"{BackendName} runtime is not available on this machine; pipeline stage of {request.ModelId} was not loaded."));
}
