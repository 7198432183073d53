/*
 * Tracks a reliability score per source kind that moves toward 100 or 0 as outcomes are recorded,
 * falling back to the kind's built-in value until a kind is first observed. RecordOutcome updates
 * the in-memory map, and Save and Load round-trip it through a blob store under one fixed key as a
 * flat JSON object of tag to score. The parser only reads that flat shape back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Per-source-kind EMA-smoothed reliability. Separate from per-claim Beta-Bernoulli in
/// <see cref="SubstrateClaimStore"/>. Persisted as JSON at the canonical key.
/// </summary>
public sealed class SourceRegistry
{
    public const string StoreKey = "source_reliability/scores.json";
    /// <summary>
    /// At 0.05, a Corroborated outcome from 80 gives 0.95*80 + 0.05*100 = 81.
    /// </summary>
    private const float EmaAlpha = 0.05f; // strong / adversarial signals
    /// <summary>
    /// A NoYield outcome from 80 gives 0.9875*80 = 79, a quarter of the Contradicted step.
    /// </summary>
    private const float EmaAlphaNoYield = 0.0125f; // weak empty-fetch penalty

    private readonly Dictionary<SourceKind, float> _scores = new();

    public SourceRegistry() { }

    /// <summary>
    /// Takes the parsed dictionary as its own backing store without copying.
    /// </summary>
    private SourceRegistry(Dictionary<SourceKind, float> scores)
    {
        _scores = scores;
    }

    public float Reliability(SourceKind kind)
        => _scores.TryGetValue(kind, out var v) ? v : kind.Reliability();

    public void RecordOutcome(SourceKind kind, SourceOutcome outcome)
    {
        var prev = Reliability(kind);
        // Unlisted outcomes use alpha 0, which leaves the score unchanged but still stores it, so
        // the kind then counts toward ObservedCount.
        var (alpha, target) = outcome switch
        {
            SourceOutcome.Corroborated => (EmaAlpha, 100f),
            SourceOutcome.Contradicted => (EmaAlpha, 0f),
            SourceOutcome.NoYield => (EmaAlphaNoYield, 0f),
            _ => (0f, prev),
        };
        var next = (1f - alpha) * prev + alpha * target;
        _scores[kind] = Math.Clamp(next, 0f, 100f);
    }

    /// <summary>
    /// Removing the entry makes Reliability fall back to the kind's built-in value.
    /// </summary>
    public void Reset(SourceKind kind) => _scores.Remove(kind);

    public int ObservedCount => _scores.Count;

    public IEnumerable<(SourceKind Kind, float Score)> Iter()
        => _scores.Select(kv => (kv.Key, kv.Value));

    public void Save(IBlobStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var json = RenderScores(_scores);
        // FetchedAt records the save time in Unix seconds.
        var meta = new BlobMeta { ContentType = "application/json", SourceKind = "registry", FetchedAt = NowSecs(), Tier = AccessHint.Hot, Extra = new Dictionary<string, string>() };
        store.Put(StoreKey, Encoding.UTF8.GetBytes(json), meta);
    }

    public static SourceRegistry Load(IBlobStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var blob = store.Get(StoreKey);
        // A missing blob yields an empty registry, so every kind reports its built-in reliability.
        if (blob is null)
            return new SourceRegistry();
        var body = Encoding.UTF8.GetString(blob.Body);
        return new SourceRegistry(ParseScores(body));
    }

    private static string RenderScores(Dictionary<SourceKind, float> scores)
    {
        // Ordering by byte value makes the rendered JSON stable across runs regardless of
        // dictionary order.
        var entries = scores.Select(kv => (Entry: kv.Key, kv.Value)).OrderBy(p => p.Entry.ToByte()).ToList();
        var sb = new StringBuilder(entries.Count * 32);
        sb.Append('{');
        for (var i = 0; i < entries.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('\"').Append(entries[i].Entry.Tag()).Append("\":");
            // Four decimals in invariant culture, so the decimal point is always '.', matching the
            // invariant parse in ParseScores.
            sb.Append(entries[i].Value.ToString("F4", CultureInfo.InvariantCulture));
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static Dictionary<SourceKind, float> ParseScores(string body)
    {
        var map = new Dictionary<SourceKind, float>();
        var bytes = Encoding.UTF8.GetBytes(body);
        var cursor = 0;
        // Scans byte by byte for quoted key, colon and value; a truncated body stops the loop and
        // keeps the pairs read so far.
        while (cursor < bytes.Length)
        {
            while (cursor < bytes.Length && bytes[cursor] != '\"') cursor++;
            if (cursor >= bytes.Length) break;
            cursor++;
            var keyStart = cursor;
            while (cursor < bytes.Length && bytes[cursor] != '\"') cursor++;
            if (cursor >= bytes.Length) break;
            var key = Encoding.UTF8.GetString(bytes, keyStart, cursor - keyStart);
            cursor++;
            while (cursor < bytes.Length && bytes[cursor] != ':') cursor++;
            if (cursor >= bytes.Length) break;
            cursor++;
            var valStart = cursor;
            while (cursor < bytes.Length && bytes[cursor] != ',' && bytes[cursor] != '}')
                cursor++;
            var valText = Encoding.UTF8.GetString(bytes, valStart, cursor - valStart).Trim();
            // An unparseable value becomes 0 rather than being skipped.
            if (!float.TryParse(valText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                value = 0f;
            // Unknown tags are dropped, and loaded values are clamped to the same 0 to 100 range
            // RecordOutcome enforces.
            if (SourceKindExtensions.FromTag(key) is { } k)
                map[k] = Math.Clamp(value, 0f, 100f);
        }
        return map;
    }

    private static ulong NowSecs()
        => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

/// <summary>
/// Typed source identifier — a class plus its free-form identifier (URL, name, key).
/// </summary>
public sealed record SourceTag(SourceClass Class, string Identifier)
{
    /// <summary>
    /// Shared sentinel whose identifier is the empty string.
    /// </summary>
    public static SourceTag Unknown { get; } = new(SourceClass.Unknown, string.Empty);
}
