/*
 * Tool permission categories, serialized to JSON by name, not number.
 */
using System.Text.Json.Serialization;

namespace Zaltaria.Abstractions.Policy;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ToolPermissionCategory
{
    Screenshot,
    Mouse,
    Keyboard,
    WindowMoveResize,
    Launch,
}
