using System.Text.Json.Serialization;

namespace AlnoVio.Server.Update;

/// <summary>
/// Source-generated JSON serialization metadata for <see cref="ReleaseManifest"/>.
/// </summary>
[JsonSerializable(typeof(ReleaseManifest))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class UpdateJsonContext : JsonSerializerContext
{
}
