namespace Elvitia.Mail.Host;

/// <summary>
/// Error body returned on the wire: a machine-readable code, a readable message and the trace id
/// of the failed request (the same shape as Elvitia.Srv.Abstractions.Json.ProblemPayload).
/// </summary>
public sealed record ProblemPayload
{
    public required string Code { get; init; }
    public required string Message { get; init; }
    public string? TraceId { get; init; }
}
