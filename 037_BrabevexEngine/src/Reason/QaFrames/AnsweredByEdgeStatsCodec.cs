/*
 * Writes AnsweredByEdge rows as compact JSON holding a schema string and an "edges" array, reads
 * them back, and checks that a payload carries only those structural fields. Serialize buffers
 * WriteJson into a byte array, while Deserialize and ReadJson both parse into a JsonDocument and
 * share ReadDocument, which skips malformed rows instead of failing. AnsweredByEdgeStatsStore
 * keeps a list of edges filtered by the same qType and signature rule, filling it from an
 * AnsweredByGraph through ExportStats and pushing it back through ImportStats.
 */
using System.Text;
using System.Text.Json;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Structure-only on-disk codec for <see cref="AnsweredByEdge"/> aggregates (schema v1).
/// </summary>
public static class AnsweredByEdgeStatsCodec
{
    /// <summary>
    /// Written as the "schema" value, but ReadDocument never checks it, so a payload with any
    /// schema string is still read.
    /// </summary>
    public const string Schema = "brabevex.answered-by.edges.v1";

    public static byte[] Serialize(IEnumerable<AnsweredByEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);

        using var ms = new MemoryStream();
        WriteJson(ms, edges);
        return ms.ToArray();
    }

    public static void WriteJson(Stream stream, IEnumerable<AnsweredByEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(edges);

        // Disposing the Utf8JsonWriter flushes it but leaves the caller's stream open, so
        // Serialize can still copy the MemoryStream afterwards.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, SkipValidation = false });
        writer.WriteStartObject();
        writer.WriteString("schema", Schema);
        writer.WriteStartArray("edges");
        foreach (var e in edges)
        {
            // Rows with a null edge or an empty key are dropped silently, the same rule
            // ReadDocument and Replace apply, so a round trip never writes a row the reader would
            // discard.
            if (e is null || string.IsNullOrEmpty(e.QType) || string.IsNullOrEmpty(e.AFrameSignature))
            {
                continue;
            }

            writer.WriteStartObject();
            writer.WriteString("qType", e.QType);
            // The signature is stored under the name "aFrameId", which ReadDocument reads back and
            // IsStructureOnlyPayload allows.
            writer.WriteString("aFrameId", e.AFrameSignature);
            writer.WriteNumber("count", e.Count);
            writer.WriteNumber("fromModelDistill", e.FromModelDistill);
            writer.WriteNumber("fromHumanOrOther", e.FromHumanOrOther);
            writer.WriteNumber("wins", e.Wins);
            writer.WriteNumber("demotions", e.Demotions);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
    }

    /// <summary>Deserializes edges from UTF-8 JSON produced by <see cref="Serialize"/>.</summary>
    public static IReadOnlyList<AnsweredByEdge> Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        // Empty input returns an empty list instead of a parse exception, but whitespace-only
        // input still reaches JsonDocument.Parse and throws.
        if (utf8Json.IsEmpty)
        {
            return Array.Empty<AnsweredByEdge>();
        }

        using var doc = JsonDocument.Parse(utf8Json.ToArray());
        return ReadDocument(doc);
    }

    public static IReadOnlyList<AnsweredByEdge> ReadJson(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var doc = JsonDocument.Parse(stream);
        return ReadDocument(doc);
    }

    /// <summary>
    /// Returns <c>true</c> when the payload is limited to schema + edge count fields
    /// with no string leaks from known text-bearing property names.
    /// </summary>
    public static bool IsStructureOnlyPayload(ReadOnlySpan<byte> utf8Json)
    {
        // The search runs over the whole text, values included, so an edge whose qType is the
        // string "object" also makes this return false.
        var text = Encoding.UTF8.GetString(utf8Json);
        if (text.Contains("\"answer\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"answerText\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"agent\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"userText\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"triple\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"grammar\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"subject\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"predicate\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"object\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"prose\"", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Invalid JSON throws here rather than returning false.
        using var doc = JsonDocument.Parse(utf8Json.ToArray());
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // The root may hold only "schema" and "edges"; "schema" is optional, and "edges" is
            // required just below.
            if (!prop.NameEquals("schema") && !prop.NameEquals("edges"))
            {
                return false;
            }
        }

        if (!doc.RootElement.TryGetProperty("edges", out var edges) || edges.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // An empty edges array passes, so a payload with no edges counts as structure-only.
        foreach (var edgeEl in edges.EnumerateArray())
        {
            if (edgeEl.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var prop in edgeEl.EnumerateObject())
            {
                if (!prop.NameEquals("qType")
                    && !prop.NameEquals("aFrameId")
                    && !prop.NameEquals("count")
                    && !prop.NameEquals("fromModelDistill")
                    && !prop.NameEquals("fromHumanOrOther")
                    && !prop.NameEquals("wins")
                    && !prop.NameEquals("demotions"))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static IReadOnlyList<AnsweredByEdge> ReadDocument(JsonDocument doc)
    {
        // A non-object root, or a missing or non-array "edges", reads as no edges rather than
        // throwing.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<AnsweredByEdge>();
        }

        if (!doc.RootElement.TryGetProperty("edges", out var edges) || edges.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AnsweredByEdge>();
        }

        var list = new List<AnsweredByEdge>();
        foreach (var el in edges.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
            {
                // Non-object array entries are skipped, so one bad entry does not discard the rows
                // around it.
                continue;
            }

            var qType = GetString(el, "qType");
            var sig = GetString(el, "aFrameId");
            if (string.IsNullOrEmpty(qType) || string.IsNullOrEmpty(sig))
            {
                continue;
            }

            list.Add(new AnsweredByEdge(
                qType,
                sig,
                GetInt(el, "count"),
                GetInt(el, "fromModelDistill"),
                GetInt(el, "fromHumanOrOther"),
                GetInt(el, "wins"),
                GetInt(el, "demotions")));
        }

        return list;
    }

    private static string GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String)
        {
            // A missing or non-string value becomes empty, which makes ReadDocument skip that row.
            return string.Empty;
        }

        return p.GetString() ?? string.Empty;
    }

    private static int GetInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number)
        {
            // Missing counts default to zero, so a row holding only qType and aFrameId reads back
            // with Score 0.
            return 0;
        }

        // GetInt32 throws when the number is fractional or outside the int range, for example 1.5
        // or 3000000000, and that aborts the whole read.
        return p.GetInt32();
    }
}

/// <summary>Holds in-memory edge snapshots captured from or applied to an <see cref="AnsweredByGraph"/>.</summary>
public sealed class AnsweredByEdgeStatsStore
{
    /// <summary>
    /// Replace and Clear assign a new list instead of mutating this one, so a list obtained earlier
    /// from All keeps its old contents.
    /// </summary>
    private List<AnsweredByEdge> _edges = new();

    public IReadOnlyList<AnsweredByEdge> All => _edges;
    public int Count => _edges.Count;

    public void Replace(IEnumerable<AnsweredByEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        // Applies the codec's row rule, so any edge that reaches the store can be serialized
        // without being dropped.
        _edges = edges.Where(static e => e is not null && !string.IsNullOrEmpty(e.QType) && !string.IsNullOrEmpty(e.AFrameSignature))
            .Select(static e => e)
            .ToList();
    }

    /// <summary>Snapshot the current graph's edges (idempotent under repeated calls).</summary>
    public void CaptureFrom(AnsweredByGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // Replace overwrites the stored rows, so repeating the capture leaves only the graph's
        // latest export, minus any invalid rows.
        Replace(graph.ExportStats());
    }

    /// <summary>Re-apply this store's edges onto the supplied graph.</summary>
    public void ApplyTo(AnsweredByGraph graph, bool replace = true)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // The replace flag is forwarded unchanged, and the store's own list is left as it is.
        graph.ImportStats(_edges, replace);
    }

    public void Clear()
    {
        _edges = new List<AnsweredByEdge>();
    }
}
