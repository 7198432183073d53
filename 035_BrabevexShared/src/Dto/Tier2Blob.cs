/*
 * Defines JSON records for reading and writing a blob, which carry its bytes as base64 text
 * alongside an etag string.
 */
using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

public sealed record Tier2BlobResponse(
    [property: JsonPropertyName("bytes_base64")] string BytesBase64,
    [property: JsonPropertyName("etag")] string ETag,
    [property: JsonPropertyName("exists")] bool Exists);

/// <summary>
/// IfMatch is nullable, so a write request may carry no etag.
/// </summary>
public sealed record Tier2BlobWriteRequest(
    [property: JsonPropertyName("bytes_base64")] string BytesBase64,
    [property: JsonPropertyName("if_match")] string? IfMatch);

public sealed record Tier2BlobWriteResponse(
    [property: JsonPropertyName("etag")] string ETag);
