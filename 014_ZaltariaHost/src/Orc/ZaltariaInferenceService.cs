using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;

namespace Zaltaria.Host.Orc;

/// <summary>
/// The host core's <see cref="InferenceService"/> as the inference command handler reaches it:
/// inference for Brabevex (a Brabevex or empty model name, then that inference's id) goes to
/// <see cref="BrabevexInferenceService"/>, the rest to the loaded text models as before.
/// </summary>
public sealed class ZaltariaInferenceService(ModelService models, ILogger<InferenceService> logger, BrabevexInferenceService brabevex)
    : InferenceService(models, logger)
{
    public override Task<CreateInferenceResponse> CreateAsync(CreateInferenceRequest request) =>
        string.IsNullOrWhiteSpace(request.ModelName) || BrabevexInferenceService.IsBrabevex(request.ModelName)
            ? brabevex.CreateAsync(request, CancellationToken.None)
            : base.CreateAsync(request);

    public override IAsyncEnumerable<SendInferenceResponse> SendAsync(SendInferenceRequest request, CancellationToken cancellationToken = default) =>
        brabevex.HasSession(request.InferenceId) ? brabevex.SendAsync(request, cancellationToken) : base.SendAsync(request, cancellationToken);

    public override InferenceStatsResponse GetStats(InferenceStatsRequest request) =>
        brabevex.HasSession(request.InferenceId) ? brabevex.Stats(request) : base.GetStats(request);

    public override CloseInferenceResponse Close(CloseInferenceRequest request) =>
        brabevex.HasSession(request.InferenceId) ? brabevex.Close(request) : base.Close(request);
}
