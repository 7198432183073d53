using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// One reference case as the wire sees it: the reference inputs, the
/// expected output and the tolerance for a "same answer".
/// </summary>
public sealed record ReferenceCaseDto(
    [property: JsonPropertyName("inputs")] IReadOnlyList<double> Inputs,
    [property: JsonPropertyName("expected")] double Expected,
    [property: JsonPropertyName("tolerance")] double Tolerance);

/// <summary>
/// Operator / overseer request for a runtime tool.
/// </summary>
public sealed record GapRequest(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("args")] IReadOnlyList<double>? Args = null);

/// <summary>
/// Response to a `GapRequest`. Callers branch on `Status` to choose
/// between the success path (`ToolIr` + `Args` + `References` +
/// `Provenance`) and the rejection path (`FailureReason`).
/// </summary>
public sealed record ToolResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("tool_ir")] string? ToolIr = null,
    [property: JsonPropertyName("args")] IReadOnlyList<double>? Args = null,
    [property: JsonPropertyName("references")] IReadOnlyList<ReferenceCaseDto>? References = null,
    [property: JsonPropertyName("provenance")] string? Provenance = null,
    [property: JsonPropertyName("failure_reason")] string? FailureReason = null,
    [property: JsonPropertyName("signature")] string? Signature = null);
