using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

[JsonSerializable(typeof(GapRequest))]
[JsonSerializable(typeof(ToolResponse))]
[JsonSerializable(typeof(ToolFeedbackRequest))]
public partial class TransportJsonContext : JsonSerializerContext
{
}
