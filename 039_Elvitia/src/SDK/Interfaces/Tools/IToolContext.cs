/*
 * Exposes inference calls, a service provider and an optional session identifier to tools.
 */
using Elvitia.Protos.V1;

namespace Elvitia.SDK.Interfaces.Tools;

public interface IToolContext
{
    Task<SendInferenceResponse> InferAsync(SendInferenceRequest request);
    IServiceProvider Services { get; }
    string? SessionId { get; }
}
