using Elvitia.Srv.Domains.Cloudflare;
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Domains.Cloudflare;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]

[JsonSerializable(typeof(CloudflareEnvelope<IReadOnlyList<CloudflareZone>>))]
[JsonSerializable(typeof(CloudflareEnvelope<IReadOnlyList<CloudflareRecord>>))]
[JsonSerializable(typeof(CloudflareEnvelope<CloudflareRecord>))]
[JsonSerializable(typeof(CloudflareEnvelope<object>))]
[JsonSerializable(typeof(CloudflareRecordWrite))]
[JsonSerializable(typeof(CloudflareOriginCaRequest))]
[JsonSerializable(typeof(CloudflareEnvelope<CloudflareOriginCaCertificate>))]
[JsonSerializable(typeof(CloudflareSslSettingWrite))]
[JsonSerializable(typeof(CloudflareEnvelope<CloudflareSslSettingWrite>))]
internal sealed partial class CloudflareJsonContext : JsonSerializerContext
{
}
