using System.Text.Json;
using System.Text.Json.Serialization;
using Brabevex.Engine.Primers;

namespace Brabevex.Engine.External.Primers;

/// <summary>
/// Tolerant JSON reader for <c>*.primer.json</c> (snake_case, enum names, missing optional fields).
/// </summary>
public static class PrimerJsonReader
{
    /// <summary>Default options (<c>PropertyNameCaseInsensitive</c>, string enums).</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Reads from disk with UTF-8 tolerance.</summary>
    public static PrimerDefinition ReadFile(string path)
    {
        // An unreadable file is not caught here; the I/O exception reaches the caller.
        ArgumentException.ThrowIfNullOrEmpty(path);
        var json = File.ReadAllText(path);
        return ReadString(json);
    }

    /// <summary>Parses JSON text.</summary>
    public static PrimerDefinition ReadString(string json)
    {
        ArgumentException.ThrowIfNullOrEmpty(json);
        // The literal JSON text "null" deserializes to null, which is turned into an
        // InvalidDataException so callers never receive a null definition.
        return JsonSerializer.Deserialize<PrimerDefinition>(json, Options)
            ?? throw new InvalidDataException("Primer JSON deserialized to null.");
    }
}
