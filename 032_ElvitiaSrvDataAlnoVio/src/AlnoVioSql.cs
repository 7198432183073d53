using System.Globalization;

using System.Text;

using System.Text.Json;

using AlnoVio.Execution;
using AlnoVio.Primitives;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// SQL-construction and result-decoding helpers shared by every
/// <c>AlnoVio</c> sub-store: string/literal quoting, CAST-document payload
/// extraction, bound-parameter query execution, scalar/text cell decoding,
/// and parameter-dictionary composition.
/// </summary>
internal static class AlnoVioSql
{
    // -- literals -------------------------------------------------------------

    /// <summary>Quotes a string literal, doubling embedded single quotes.</summary>
    internal static string Quote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Only single quotes are escaped, so O'Brien becomes 'O''Brien'. Every other character
        // passes through unchanged.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Builds a <c>CAST(... AS json)</c> expression whose document is
    /// <c>{"payload":"&lt;json&gt;"}</c>, with the serialised document
    /// written as a quoted string literal.
    /// </summary>
    internal static string CastPayloadDocument(string systemTextJson)
    {
        ArgumentNullException.ThrowIfNull(systemTextJson);
        var dict = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["payload"] = systemTextJson,
        };
        // The payload is serialised as a JSON string value, so the serializer escapes its quotes.
        // Quote then doubles any single quotes, because the whole document becomes one SQL
        // literal.
        return "CAST(" + Quote(JsonSerializer.Serialize(dict)) + " AS json)";
    }

    // -- execution + bound parameters -----------------------------------------

    internal static QueryResult Exec(ElvitiaDatabase db, string sql)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Execute(sql);
    }

    internal static QueryResult Exec(ElvitiaDatabase db, string sql, IReadOnlyDictionary<string, ElvitiaValue> parameters)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The statement gets its own write transaction. If Execute throws, Commit is skipped and
        // the transaction is disposed uncommitted.
        using var tx = db.BeginTransaction();
        var result = db.Engine.Execute(sql, tx, parameters);
        tx.Commit();
        return result;
    }

    internal static QueryResult Query(ElvitiaDatabase db, string sql)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Query(sql);
    }

    internal static QueryResult Query(ElvitiaDatabase db, string sql, IReadOnlyDictionary<string, ElvitiaValue> parameters)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The read-only transaction is never committed. The result is taken before the using scope
        // disposes it.
        using var tx = db.BeginTransaction(readOnly: true);
        return db.Engine.Execute(sql, tx, parameters);
    }

    /// <summary>Reads a single integer cell (first column of first row).</summary>
    internal static long ScalarInt64(ElvitiaDatabase db, string sql, long defaultValue = 0)
        => ReadScalarInt64(Query(db, sql), defaultValue);

    internal static long ScalarInt64(ElvitiaDatabase db, string sql, IReadOnlyDictionary<string, ElvitiaValue> parameters, long defaultValue = 0)
        => ReadScalarInt64(Query(db, sql, parameters), defaultValue);

    internal static long Int64(ElvitiaValue cell, long defaultValue = 0)
    {
        // Null-like cells yield the caller's default, not 0.
        if (cell.IsNullLike)
        {
            return defaultValue;
        }

        // Double and Decimal truncate toward zero (2.9 gives 2, -2.9 gives -2), and a Decimal
        // beyond the long range throws OverflowException. Strings accept surrounding whitespace
        // and a sign (" -42 " gives -42), while "4.2" falls back to the default.
        return cell.TypeCode switch
        {
            ElvitiaTypeCode.Int64 => cell.AsInt64,
            ElvitiaTypeCode.Double => (long)cell.AsDouble,
            ElvitiaTypeCode.Decimal => (long)cell.AsDecimal,
            ElvitiaTypeCode.Boolean => cell.AsBoolean ? 1L : 0L,
            ElvitiaTypeCode.Utf8 => long.TryParse(cell.AsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : defaultValue,
            _ => defaultValue,
        };
    }

    private static long ReadScalarInt64(QueryResult result, long defaultValue)
    {
        // No rows, or a first row with no columns, gives the default instead of throwing.
        if (result.Rows.Count == 0 || result.Rows[0].Length == 0)
        {
            return defaultValue;
        }

        return Int64(result.Rows[0][0], defaultValue);
    }

    /// <summary>Reads a single text cell (first column of first row).</summary>
    internal static string? ScalarText(ElvitiaDatabase db, string sql)
    {
        var result = Query(db, sql);
        // A missing row and a null cell both return null, so callers cannot tell them apart.
        if (result.Rows.Count == 0 || result.Rows[0].Length == 0)
        {
            return null;
        }

        return Text(result.Rows[0][0]);
    }

    /// <summary>
    /// Renders a cell as text: <c>null</c> for null values, the string itself
    /// for string cells, and <see cref="object.ToString"/> otherwise.
    /// </summary>
    internal static string? Text(ElvitiaValue cell) => cell.TypeCode switch
    {
        ElvitiaTypeCode.Null or ElvitiaTypeCode.Undefined => null,
        ElvitiaTypeCode.Utf8 => cell.AsString,
        _ => cell.ToString(),
    };

    /// <summary>
    /// Picks the JSON payload out of a returned document value and/or an
    /// extract value: the extract value's JSON text wins, then the document's
    /// own JSON text, then the first member of an object document whose value
    /// is JSON text.
    /// </summary>
    internal static string? DocumentPayload(ElvitiaValue document, ElvitiaValue extract)
    {
        // A JSON-looking extract value always wins over the document.
        var extractJson = JsonText(extract);
        if (extractJson is not null)
        {
            return extractJson;
        }

        var docJson = JsonText(document);
        if (docJson is not null)
        {
            return docJson;
        }

        if (document.TypeCode is ElvitiaTypeCode.Object)
        {
            // The first member holding JSON text is returned, in the order AsObject enumerates.
            foreach (var kvp in document.AsObject)
            {
                var text = JsonText(kvp.Value);
                if (text is not null)
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the raw JSON text when the cell is a string that actually
    /// looks like JSON (starts, ignoring whitespace, with <c>[</c> or
    /// <c>{</c>); <c>null</c> otherwise.
    /// </summary>
    private static string? JsonText(ElvitiaValue cell)
    {
        if (cell.TypeCode != ElvitiaTypeCode.Utf8)
        {
            return null;
        }

        var s = cell.AsString;
        var i = 0;
        // Leading whitespace is skipped, and only the first remaining character is tested, so the
        // text is not validated as JSON. Empty or all-whitespace strings give null.
        while (i < s.Length && char.IsWhiteSpace(s[i]))
        {
            i++;
        }

        return i < s.Length && s[i] is '[' or '{' ? s : null;
    }

    // -- parameter composition ------------------------------------------------

    /// <summary>
    /// Builds the <c>IReadOnlyDictionary&lt;string, ElvitiaValue&gt;</c> the
    /// engine's bound-parameter overload expects, using an ordinal key
    /// comparer so casing is significant.
    /// </summary>
    internal static Dictionary<string, ElvitiaValue> P(params (string Name, ElvitiaValue Value)[] pairs)
    {
        // The indexer is used rather than Add, so a repeated name keeps its last value instead of
        // throwing.
        var dict = new Dictionary<string, ElvitiaValue>(pairs.Length, StringComparer.Ordinal);
        foreach (var (name, value) in pairs)
        {
            dict[name] = value;
        }

        return dict;
    }

    /// <summary>Wraps a CLR string as a bound parameter (<c>null</c> becomes a null value).</summary>
    internal static ElvitiaValue Str(string value) => value is null ? ElvitiaValue.Null : ElvitiaValue.FromString(value);

    /// <summary>Wraps a CLR INT64 as a bound parameter.</summary>
    internal static ElvitiaValue Int(long value) => ElvitiaValue.FromInt64(value);

    /// <summary>Wraps a CLR byte array as a bound BLOB parameter.</summary>
    internal static ElvitiaValue Blob(byte[] value) => value is null || value.Length == 0
        ? ElvitiaValue.FromBinary([])
        : ElvitiaValue.FromBinary(value);

    // -- alias sequences --------------------------------------------------------

    /// <summary>
    /// Reserves and returns the next alias number for
    /// <paramref name="kind"/> from the <c>alias_sequence</c> table,
    /// incrementing the stored counter in the same transaction.
    /// </summary>
    internal static int NextAlias(ElvitiaDatabase db, string kind)
    {
        // The read and the increment share one transaction, committed only after the update.
        using var tx = db.BeginTransaction();
        var result = db.Engine.Execute("SELECT \"next\" FROM alias_sequence WHERE kind = @kind", tx,
            P(("@kind", Str(kind))));
        if (result.Rows.Count == 0)
        {
            // Each kind needs a row in alias_sequence beforehand, and this throws before anything
            // is written.
            throw new InvalidOperationException($"alias_sequence has no row for kind '{kind}'.");
        }

        // The stored counter is narrowed to int, and the write-back is computed in 64 bits. A
        // stored 7 returns 7 and stores 8.
        var current = (int)Int64(result.Rows[0][0]);
        db.Engine.Execute("UPDATE alias_sequence SET \"next\" = @n WHERE kind = @kind", tx,
            P(("@n", Int(current + 1L)), ("@kind", Str(kind))));
        tx.Commit();
        return current;
    }

    // -- misc -------------------------------------------------------------------

    /// <summary>Quotes each value as a SQL string literal and joins them with commas, for <c>IN (...)</c> clauses.</summary>
    internal static string JoinSqlStrings(IEnumerable<string> values)
    {
        // Empty input yields an empty string. Each value goes through Quote, so null values throw.
        var sb = new StringBuilder();
        var first = true;
        foreach (var value in values)
        {
            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            sb.Append(Quote(value));
        }

        return sb.ToString();
    }
}
