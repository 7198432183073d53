namespace Elvitia.Srv.Abstractions.Json;

/// <summary>
/// Error body returned on the wire: a machine-readable code, a readable
/// message and, when available, the trace id of the failed request.
/// </summary>
public sealed record ProblemPayload
{
    public required string Code { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Under SrvJson.Options a null trace id is left out of the JSON entirely.
    /// </summary>
    public string? TraceId { get; init; }
}
