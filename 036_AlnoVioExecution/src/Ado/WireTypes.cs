using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using AlnoVio.Values;

namespace AlnoVio.Execution.Ado;

/// <summary>
/// The one encoding a .NET value wears across a JSON query envelope.
///
/// A bare JSON number reads back as a <see cref="double"/>, so without the hint
/// <c>decimal</c> would become a lossy double. DATETIME, GUID and BINARY have no
/// JSON shape of their own either, so they travel tagged the same way.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class WireTypes
{
    /// <summary>
    /// The property that names what a tagged scalar means. Absent, the cell is
    /// taken for a <see cref="string"/>.
    /// </summary>
    public const string TypeProperty = "$t";

    /// <summary>
    /// The payload beside the tag, for example {"$t":"decimal","v":"1.10"}.
    /// </summary>
    public const string ValueProperty = "v";

    /// <summary>The hint for the values the wire can't carry as plain JSON.</summary>
    public static string? Hint(object? value) => value switch
    {
        null => null,
        decimal => "decimal",
        System.Guid => "guid",
        DateTimeOffset => "datetimeoffset",
        DateTime => "datetime",
        byte[] or ReadOnlyMemory<byte> or Memory<byte> => "binary",
        _ => null,
    };

    /// <summary>Writes one scalar value that has a hint in its wire form.</summary>
    public static void WriteValue(Utf8JsonWriter writer, object value)
    {
        ArgumentNullException.ThrowIfNull(writer);
        switch (value)
        {
            case decimal d:
                // As an invariant-culture string the decimal keeps its digits and scale: 1.10m
                // travels as "1.10", never as a double.
                writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                break;
            case System.Guid g:
                writer.WriteStringValue(g);
                break;
            case DateTimeOffset dto:
                writer.WriteStringValue(dto);
                break;
            case DateTime dt:
                writer.WriteStringValue(dt);
                break;
            // The three binary shapes all travel as base64 text and come back as byte[].
            case byte[] b:
                writer.WriteBase64StringValue(b);
                break;
            case ReadOnlyMemory<byte> b:
                writer.WriteBase64StringValue(b.Span);
                break;
            case Memory<byte> b:
                writer.WriteBase64StringValue(b.Span);
                break;
            default:
                // Only types that Hint names reach this method, so anything else is a caller
                // error.
                throw new ArgumentException(
                    $"no wire type for {value.GetType().Name}", nameof(value));
        }
    }

    /// <summary>
    /// Reads one scalar value back to the .NET shape its hint names.
    ///
    /// A hint that isn't one this file defines is a format error, not a value:
    /// a server talking a newer dialect is the case that has to fail by name.
    /// </summary>
    public static object? Read(JsonElement value, string hint)
    {
        // A null or absent payload is null whatever the hint says, even one that Read would
        // otherwise reject.
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        return hint switch
        {
            "decimal" => value.ValueKind == JsonValueKind.Number
                ? value.GetDecimal()
                : decimal.Parse(value.GetString()!, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture),
            "guid" => value.GetGuid(),
            "datetimeoffset" => value.GetDateTimeOffset(),
            "datetime" => value.GetDateTime(),
            "binary" => value.GetBytesFromBase64(),
            _ => throw new FormatException($"parameter type '{hint}' is not one this server understands"),
        };
    }

    /// <summary>
    /// Writes one row cell (an already-converted <c>object?</c>) in the tagged shape.
    /// False for a null cell and for any value without a hint; the caller writes
    /// those itself.
    /// </summary>
    public static bool TryWrite(Utf8JsonWriter writer, object? cell)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var hint = Hint(cell);
        // The hint is null for a null cell and for every type without one, for example int or
        // string.
        if (hint is null)
        {
            return false;
        }

        writer.WriteStartObject();
        writer.WriteString(TypeProperty, hint);
        writer.WritePropertyName(ValueProperty);
        // The hint was non-null, so the cell is not null here.
        WriteValue(writer, cell!);
        writer.WriteEndObject();
        return true;
    }

    /// <summary>
    /// Reads one row cell back to the engine value it names. False when the cell
    /// isn't a tagged one (the caller takes it for a string, which is what an
    /// untagged cell is).
    /// </summary>
    public static bool TryReadCell(JsonElement cell, out ElvitiaValue value)
    {
        value = ElvitiaValue.Null;
        // Only an object with a string "$t" and a "v" property counts as tagged. Anything else is
        // left to the caller.
        if (cell.ValueKind != JsonValueKind.Object
            || !cell.TryGetProperty(TypeProperty, out var hint)
            || hint.ValueKind != JsonValueKind.String
            || !cell.TryGetProperty(ValueProperty, out var raw))
        {
            return false;
        }

        // An unknown hint throws a FormatException out of this Try method instead of returning
        // false.
        switch (Read(raw, hint.GetString()!))
        {
            case null:
                value = ElvitiaValue.Null;
                break;
            case decimal d:
                value = ElvitiaValue.FromDecimal(d);
                break;
            case System.Guid g:
                value = ElvitiaValue.FromGuid(g);
                break;
            case DateTimeOffset dto:
                value = ElvitiaValue.FromDateTimeOffset(dto);
                break;
            // A wall clock without a kind is read as UTC.
            case DateTime t:
                // A Local kind keeps the machine's local offset, and a Utc kind gets offset zero.
                value = ElvitiaValue.FromDateTimeOffset(
                    new DateTimeOffset(t.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(t, DateTimeKind.Utc)
                        : t));
                break;
            case byte[] b:
                value = ElvitiaValue.FromBinary(b);
                break;
            default:
                return false;
        }
        return true;
    }
}
