using System.Text;
using System.Text.Json;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Json;

/// <summary>
/// Parses JSON text into DJSON document values, binding member paths in a
/// <see cref="PathDictionary"/>.
/// </summary>
/// <remarks>
/// <para>
/// This is the one supported text format for documents: DJSON is the storage format, but
/// loading rows and queries written as JSON text is what puts the engine to work, and a
/// caller should not have to hand-assemble <see cref="ElvitiaValue"/> trees or hand-number the
/// paths those trees bind.
/// </para>
/// <para>
/// The numeric rule: an exponent number travels as <see cref="ElvitiaTypeCode.Double"/>, a
/// fractional one as <see cref="ElvitiaTypeCode.Decimal"/>, and a whole one that fits 64 bits
/// as <see cref="ElvitiaTypeCode.Int64"/> (wider whole numbers as Decimal), keeping 42 and
/// 42.0 distinct values.
/// </para>
/// </remarks>
public static class JsonText
{
    /// <summary>
    /// Documents nested no deeper than this are accepted -- far above anything a store row
    /// stages, small enough that the object stack a parse walks stays cheap to guard.
    /// </summary>
    public const int MaxDepth = 64;

    /// <summary>
    /// Parses <paramref name="text"/> as a JSON object document: nested objects become nested
    /// document objects, with every member registered in <paramref name="paths"/> under its
    /// full chained name (<c>person.name</c>) -- the same path names
    /// <see cref="PathDictionary.ResolveChained"/> composes, so hand-bound and text-loaded
    /// documents share one addressing scheme.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An array or a bare scalar at the top level is an error, not an empty read: a document
    /// is a member chain and those have no name to bind a path under, which is exactly why
    /// JSON path addressing (<c>$.array[0]</c>) is restricted to <c>$in</c> and shaping.
    /// </para>
    /// <para>
    /// A JSON array under a member becomes a <see cref="ElvitiaTypeCode.Array"/> value bound to
    /// that member's path; objects inside it are read with unnamed members.
    /// </para>
    /// </remarks>
    public static bool TryParse(string text, PathDictionary paths,
        out ElvitiaValue value, out string? error)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(paths);

        value = ElvitiaValue.Undefined;
        error = null;

        // The whole text is transcoded up front because Utf8JsonReader reads UTF-8 bytes. The
        // array passed here is treated as the final block.
        var utf8 = Encoding.UTF8.GetBytes(text);
        var members = new List<KeyValuePair<PathId, ElvitiaValue>>();

        try
        {
            var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
            {
                MaxDepth = MaxDepth,
                CommentHandling = JsonCommentHandling.Skip
            });

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                error = "a document is a JSON object: an array or a bare value binds no path, " +
                    "so there is nothing to store it as";
                return false;
            }

            // Members from every nesting level collect in one flat list under "$"-rooted chained
            // names. For example, {"person":{"name":"x"}} binds "$.person.name".
            if (!ReadObject(ref reader, paths, prefix: "$", members, out error))
                return false;

            // Anything after the top-level object other than whitespace or comments is refused.
            if (reader.Read())
            {
                error = "a document is a single JSON object, but more content follows it";
                return false;
            }
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return false;
        }

        try
        {
            value = ElvitiaValue.FromObject(members);
            return true;
        }
        catch (ArgumentException ex)
        {
            // A duplicate member name after interning -- JSON's own duplicate-key rule
            // (RFC 8259 leaves it undefined; this engine refuses to guess last-wins).
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Reads the members of the current object (its start token already consumed).</summary>
    private static bool ReadObject(
        ref Utf8JsonReader reader,
        PathDictionary paths,
        string prefix,
        List<KeyValuePair<PathId, ElvitiaValue>> members,
        out string? error)
    {
        error = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return true;

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                error = $"expected a member name but found {reader.TokenType}";
                return false;
            }

            // Null-forgiving: PropertyName tokens carry a string value by construction.
            var path = prefix + "." + reader.GetString()!;
            if (!reader.Read())
            {
                error = $"'{path}' has no value";
                return false;
            }

            // A nested object adds no member of its own. Its scalars join the same list under the
            // longer prefix, so an empty nested object leaves no trace.
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                if (!ReadObject(ref reader, paths, path, members, out error))
                    return false;
                continue;
            }

            // Arrays also arrive here and are consumed through their EndArray, so the reader ends
            // on the value's last token either way.
            if (!TryReadValue(ref reader, out var scalar, out error))
            {
                // ??= keeps the more specific message already set by TryReadValue or the readers
                // it calls.
                error ??= $"'{path}' holds something this engine cannot store";
                return false;
            }

            // A path is interned only after its value has parsed, so a member that fails registers
            // no path.
            members.Add(new KeyValuePair<PathId, ElvitiaValue>(paths.Intern(path), scalar));
        }

        // This is reached when tokens run out before this object's EndObject.
        error = "the document ends before its object does";
        return false;
    }

    /// <summary>Converts the current token to a scalar value, leaving the reader on it.</summary>
    private static bool TryReadValue(ref Utf8JsonReader reader, out ElvitiaValue value, out string? error)
    {
        error = null;

        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                value = ElvitiaValue.FromString(reader.GetString()!);
                return true;

            case JsonTokenType.True:
            case JsonTokenType.False:
                value = ElvitiaValue.FromBoolean(reader.TokenType == JsonTokenType.True);
                return true;

            case JsonTokenType.Null:
                value = ElvitiaValue.Null;
                return true;

            case JsonTokenType.Number:
                return TryReadNumber(ref reader, out value, out error);

            case JsonTokenType.StartArray:
                return TryReadArray(ref reader, out value, out error);

            default:
                value = ElvitiaValue.Undefined;
                error = $"a member cannot hold {reader.TokenType}";
                return false;
        }
    }

    /// <summary>
    /// Reads a JSON array (its start token already current) into an array value; object
    /// elements are read through <see cref="TryReadNestedObject"/>.
    /// </summary>
    private static bool TryReadArray(
        ref Utf8JsonReader reader,
        out ElvitiaValue value,
        out string? error)
    {
        var items = new List<ElvitiaValue>();
        value = ElvitiaValue.Undefined;
        error = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                value = ElvitiaValue.FromArray(items);
                return true;
            }

            // Array elements have no name to chain a path from, so objects inside arrays are read
            // with local keys.
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                if (!TryReadNestedObject(ref reader, out var nested, out error))
                    return false;
                items.Add(nested);
                continue;
            }

            if (!TryReadValue(ref reader, out var scalar, out error))
                return false;

            items.Add(scalar);
        }

        error = "the document ends before its array does";
        return false;
    }

    /// <summary>
    /// Reads a nested JSON object (its start token already current) into an object value
    /// whose members all bind <see cref="PathId.None"/>.
    /// </summary>
    private static bool TryReadNestedObject(ref Utf8JsonReader reader, out ElvitiaValue value, out string? error)
    {
        var members = new List<KeyValuePair<PathId, ElvitiaValue>>();
        value = ElvitiaValue.Undefined;
        error = null;

        // A nested object's own keys are local: every nested member binds PathId.None
        // instead of a document path.
        var objectDepth = reader.CurrentDepth;
        while (reader.Read())
        {
            // Inner EndObjects are consumed by the recursive call, so the first EndObject seen at
            // this depth closes this object.
            if (reader.TokenType == JsonTokenType.EndObject &&
                reader.CurrentDepth == objectDepth)
            {
                value = ElvitiaValue.FromObject(members);
                return true;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                error = $"expected a member name but found {reader.TokenType}";
                return false;
            }

            // Null-forgiving: PropertyName tokens carry a string value by construction.
            var name = reader.GetString()!;
            // The key text appears only in error messages. The stored member carries PathId.None.
            if (!reader.Read())
            {
                error = $"'{name}' has no value";
                return false;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                if (!TryReadNestedObject(ref reader, out var nestedObject, out error))
                    return false;
                members.Add(new KeyValuePair<PathId, ElvitiaValue>(PathId.None, nestedObject));
                continue;
            }

            if (!TryReadValue(ref reader, out var scalar, out error))
                return false;

            members.Add(new KeyValuePair<PathId, ElvitiaValue>(PathId.None, scalar));
        }

        error = "the document ends before its object does";
        return false;
    }

    /// <summary>
    /// Reads a JSON number: <see cref="ElvitiaTypeCode.Double"/> when exponent-notated,
    /// <see cref="ElvitiaTypeCode.Decimal"/> when fractional, else Int64, or Decimal when wider.
    /// </summary>
    private static bool TryReadNumber(ref Utf8JsonReader reader, out ElvitiaValue value, out string? error)
    {
        error = null;
        // ValueSpan is the raw literal. The JSON number grammar allows only digits, a sign, '.',
        // and e/E with a sign, so a byte scan is enough to classify it.
        var raw = reader.ValueSpan;

        // An exponent selects a double, a decimal point an exact decimal.
        var hasFraction = false;
        var hasExponent = false;
        foreach (var b in raw)
        {
            if (b == (byte)'e' || b == (byte)'E') hasExponent = true;
            else if (b == (byte)'.') hasFraction = true;
        }

        var text = Encoding.UTF8.GetString(raw);
        // "42" becomes Int64, and "42.0" becomes Decimal with the trailing zero kept in its scale.
        // "1e3" becomes Double 1000, and "1.5e3" is also a Double because the exponent wins.
        if (hasExponent)
        {
            // A whole-with-exponent literal (1e3) is a double in JSON terms -- stay there.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d))
            {
                // An out-of-range literal such as 1e400 parses as infinity rather than failing, so
                // it is stored as a Double infinity.
                value = ElvitiaValue.FromDouble(d);
                return true;
            }
        }
        else if (hasFraction)
        {
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var dec))
            {
                value = ElvitiaValue.FromDecimal(dec); // exact source digits preserved
                return true;
            }
        }
        else
        {
            // "-0" has no sign in Int64 and reads as 0.
            if (long.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var l))
            {
                value = ElvitiaValue.FromInt64(l);
                return true;
            }

            // Integer-looking but wider than 64 bits: Decimal is the exact home.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var big))
            {
                // Whole numbers past 64 bits but within decimal's range land here, for example
                // 18446744073709551616. Larger ones fall through to the error below.
                value = ElvitiaValue.FromDecimal(big);
                return true;
            }
        }

        value = ElvitiaValue.Undefined;
        error = $"'{text}' is a number this engine cannot hold";
        return false;
    }
}
