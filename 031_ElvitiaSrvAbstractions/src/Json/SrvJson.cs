using System.Text.Json;
using System.Text.Json.Serialization;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Abstractions.Json;

/// <summary>
/// Single static <see cref="JsonSerializerOptions"/> shared across the
/// process. NativeAOT requires the source-generated context — every wire
/// type must also appear there. Lives in Abstractions so server and client
/// serialize the same wire types through one shared, source-generated context.
/// </summary>
public static class SrvJson
{
    /// <summary>
    /// Nulls are omitted on write, so receivers see absent members; a type missing from
    /// SrvJsonContext throws rather than falling back to reflection.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = SrvJsonContext.Default,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = true,
    };
}
