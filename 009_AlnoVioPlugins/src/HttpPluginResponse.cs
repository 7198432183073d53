/*
 * Holds an HTTP reply's status code, an optional body and content type, and its headers as JSON
 * text.
 */
namespace AlnoVio.Plugins;

public readonly record struct HttpPluginResponse(int StatusCode, string? Body, string? ContentType, string? HeadersJson);
