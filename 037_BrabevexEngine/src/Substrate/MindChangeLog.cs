using System.Globalization;
using System.Text;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Winner tag — rendered as <c>new</c>, <c>existing</c>, or <c>tie</c>
/// in the on-disk JSON to match the legacy wire shape verbatim.
/// </summary>
public enum Winner : byte
{
    /// <summary>The incoming evidence won.</summary>
    New,

    /// <summary>The previously-held evidence won.</summary>
    Existing,

    /// <summary>Scores within <c>5.0</c> of each other — no decisive winner.</summary>
    Tie,
}

/// <summary>Wire helpers for <see cref="Winner"/>.</summary>
public static class WinnerExtensions
{
    /// <summary>Wire tag for this winner — <c>new</c> / <c>existing</c> / <c>tie</c>.</summary>
    public static string Tag(this Winner winner) => winner switch
    {
        Winner.New => "new",
        Winner.Existing => "existing",
        _ => "tie",
    };

    /// <summary>Parse a wire tag; null on miss.</summary>
    public static Winner? FromTag(string? tag) => tag switch
    {
        "new" => Winner.New,
        "existing" => Winner.Existing,
        "tie" => Winner.Tie,
        _ => null,
    };
}

/// <summary>
/// Append-only log of mind-change events, backed by the blob store
/// at <c>mind_changes/&lt;at_zero_padded_20&gt;-&lt;seq_zero_padded_10&gt;.json</c>.
/// The on-disk key sorts naturally by time then sequence so a
/// full-tenant replay is just <c>ListAll</c>.
/// </summary>
/// <remarks>
/// <para>
/// A short-lived recent cache (last 256 events) is maintained
/// in-process for callers that want the freshest window without
/// re-scanning the store.
/// </para>
/// </remarks>
public sealed class MindChangeLog
{
    private readonly List<MindChange> _recent = new();
    private int _recentCap = 256;
    private ulong _nextSeq;

    /// <summary>Last-N events appended during this process's lifetime.</summary>
    public IReadOnlyList<MindChange> Recent => _recent;

    /// <summary>
    /// Configure how many recent events the in-process ring
    /// retains. Default <c>256</c>.
    /// </summary>
    public MindChangeLog WithRecentCap(int cap)
    {
        _recentCap = cap;
        return this;
    }

    /// <summary>Number of events held in the recent ring.</summary>
    public int CachedCount => _recent.Count;

    /// <summary>
    /// Append <paramref name="evt"/> to <paramref name="store"/>.
    /// The store key carries both timestamp and sequence so two
    /// events at the same second don't clobber each other. Returns
    /// the sequence number.
    /// </summary>
    public ulong Append(MindChange evt, IBlobStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return AppendCore(evt, store);
    }

    /// <summary>
    /// Log-only append — used when the caller wants the event
    /// recorded but not stored through a <see cref="IBlobStore"/>.
    /// Returns the sequence number.
    /// </summary>
    public ulong Append(MindChange evt) => AppendCore(evt, store: null);

    private ulong AppendCore(MindChange evt, IBlobStore? store)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // The sequence is taken before the store write, so a Put that throws still uses up the
        // number and the next append gets the following one.
        var seq = _nextSeq;
        _nextSeq++;
        // An At of 0 means "unset" and is replaced with the current time; the stamped copy is what
        // gets stored, cached and keyed.
        var at = evt.At == 0UL ? NowSecs() : evt.At;
        var safeEvt = evt with { At = at };

        if (store is not null)
        {
            // D20 and D10 padding keep ordinal key order equal to numeric (at, seq) order, e.g.
            // at=1700000000, seq=7 gives "mind_changes/00000000001700000000-0000000007.json".
            var key = MakeKey(at, seq);
            var body = RenderEvent(safeEvt);
            // Size is written as 0 here rather than the body length.
            var meta = new BlobMeta
            {
                ContentType = "application/json",
                SourceKind = "mind-change",
                FetchedAt = at,
                Size = 0UL,
                Tier = AccessHint.Hot,
                Extra = new Dictionary<string, string>(),
            };
            store.Put(key, Encoding.UTF8.GetBytes(body), meta);
        }

        // The recent cache takes the event even when no store is given, and after the store write,
        // so a failed Put leaves it uncached.
        _recent.Add(safeEvt);
        // A cap of zero empties the cache on every append; a negative cap makes the drop count
        // exceed the list length, and RemoveRange then throws.
        if (_recent.Count > _recentCap)
        {
            // Drop the oldest entries to keep the ring bounded.
            var drop = _recent.Count - _recentCap;
            _recent.RemoveRange(0, drop);
        }
        return seq;
    }

    /// <summary>
    /// Reconstitute every persisted mind change from
    /// <paramref name="store"/>. Sorted ascending by storage key,
    /// which — given the on-disk format — is also ascending by
    /// <c>(at, seq)</c>.
    /// </summary>
    public IReadOnlyList<MindChange> ListAll(IBlobStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Ordinal-style ordering of the padded keys gives time-then-sequence order. Seq restarts
        // at 0 in each process, so events from different runs that share a second interleave by
        // seq.
        var keys = store.List("mind_changes/").OrderBy(k => k).ToList();
        var result = new List<MindChange>(keys.Count);
        foreach (var key in keys)
        {
            var blob = store.Get(key);
            if (blob is null)
            {
                // Keys that vanish between List and Get are skipped rather than failing the
                // replay.
                continue;
            }
            var text = Encoding.UTF8.GetString(blob.Body);
            // Blobs that fail to parse are dropped silently, so the result can be shorter than the
            // key list.
            if (ParseEvent(text) is { } evt)
            {
                result.Add(evt);
            }
        }

        return result;
    }

    /// <summary>
    /// Pick a winner from the raw scores. A <c>5.0</c> delta is
    /// "small" — within that margin the call is a coin toss because
    /// JEPA's confidence on the boundary is uncalibrated.
    /// </summary>
    public static Winner PickWinner(float newRel, float oldRel)
    {
        // The margin is inclusive: scores exactly 5.0 apart are a Tie, and 5.1 apart are decisive.
        if (MathF.Abs(newRel - oldRel) <= 5.0F)
        {
            return Winner.Tie;
        }

        return newRel > oldRel ? Winner.New : Winner.Existing;
    }

    /// <summary>Build the on-disk key for an event.</summary>
    private static string MakeKey(ulong at, ulong seq) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "mind_changes/{0:D20}-{1:D10}.json",
            at,
            seq);

    /// <summary>Current wall-clock as Unix-seconds.</summary>
    private static ulong NowSecs() =>
        (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Render one event as JSON without pulling in a serializer —
    /// the format is small and stable. Key order is fixed so keys
    /// sort the same way they appear.
    /// </summary>
    public static string RenderEvent(MindChange evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        var sb = new StringBuilder(384);
        sb.Append('{');

        PushField(sb, "subj", JsonQuote(evt.Subj));
        sb.Append(',');
        PushField(sb, "verb", JsonQuote(evt.Verb));
        sb.Append(',');
        PushField(sb, "old_obj", OptQuote(evt.OldObj));
        sb.Append(',');
        PushField(sb, "new_obj", OptQuote(evt.NewObj));
        sb.Append(',');
        PushField(sb, "old_source", RenderSourceOpt(evt.OldSource));
        sb.Append(',');
        // new_source is always rendered as an object. ParseEvent rejects a record without one, so
        // a null NewSource here cannot be round-tripped.
        PushField(sb, "new_source", RenderSource(evt.NewSource));
        sb.Append(',');
        PushField(sb, "winner", JsonQuote(evt.Winner.Tag()));
        sb.Append(',');
        PushField(sb, "reasoning", JsonQuote(evt.Reasoning));
        sb.Append(',');
        // at is written as a bare number, which ScrapeU64 reads back as a run of ASCII digits.
        sb.Append("\"at\":").Append(evt.At.ToString(CultureInfo.InvariantCulture));

        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Parse one event from its on-disk JSON. Lenient: a malformed
    /// file returns null; a missing optional field is treated as
    /// null.
    /// </summary>
    public static MindChange? ParseEvent(string body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Scraping finds the first occurrence of "field": anywhere in the body. It relies on the
        // fixed key order and on escaped quotes inside earlier values, so a value cannot be
        // mistaken for a key.
        var subj = ScrapeString(body, "subj");
        if (subj is null) return null;
        var verb = ScrapeString(body, "verb");
        if (verb is null) return null;
        var oldObj = ScrapeOptionalString(body, "old_obj");
        var newObj = ScrapeOptionalString(body, "new_obj");
        var oldSource = ScrapeOptionalSource(body, "old_source");
        // new_source is required; any event whose source is missing or has an unknown kind is
        // rejected whole.
        var newSource = ScrapeSource(body, "new_source");
        if (newSource is null) return null;
        var winnerTag = ScrapeString(body, "winner");
        if (winnerTag is null) return null;
        var winner = WinnerExtensions.FromTag(winnerTag);
        if (winner is null) return null;
        var reasoning = ScrapeString(body, "reasoning");
        if (reasoning is null) return null;
        var at = ScrapeU64(body, "at");
        if (at is null) return null;

        return new MindChange(subj, verb, oldObj, newObj, oldSource, newSource, winner.Value, reasoning, at.Value);
    }

    /// <summary>Append one <c>"key":value</c> pair with an already-rendered value.</summary>
    private static void PushField(StringBuilder output, string key, string valueAlreadyRendered)
    {
        output.Append('"').Append(key).Append("\":").Append(valueAlreadyRendered);
    }

    /// <summary>Render an opt-quoted string field, <c>null</c> if absent.</summary>
    private static string OptQuote(string? value) =>
        value is null ? "null" : JsonQuote(value);

    /// <summary>Render a non-null source as inline JSON object.</summary>
    private static string RenderSource(Source src)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "{{\"kind\":{0},\"url\":{1},\"fetched_at\":{2}}}",
            JsonQuote(src.Kind.Tag()),
            JsonQuote(src.Url),
            src.FetchedAt);
    }

    /// <summary>Render an optional source — inline object or <c>null</c>.</summary>
    private static string RenderSourceOpt(Source? src) =>
        src is null ? "null" : RenderSource(src);

    /// <summary>Quote and escape a string per JSON string rules.</summary>
    private static string JsonQuote(string s)
    {
        var output = new StringBuilder(s.Length + 2);
        output.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                case '\b':
                case '\f':
                    output.Append(string.Format(
                        CultureInfo.InvariantCulture,
                        "\\u{0:x4}",
                        (int)c));
                    break;
                default:
                    if (c < ' ')
                    {
                        output.Append(string.Format(
                            CultureInfo.InvariantCulture,
                            "\\u{0:x4}",
                            (int)c));
                    }
                    else
                    {
                        output.Append(c);
                    }
                    break;
            }
        }
        output.Append('"');
        return output.ToString();
    }

    /// <summary>Scrape a JSON string field's value from a flat object literal.</summary>
    private static string? ScrapeString(string body, string field)
    {
        // Only matches the compact "field":" form with no whitespace after the colon, which is
        // exactly what RenderEvent writes.
        var pat = "\"" + field + "\":\"";
        var at = body.IndexOf(pat, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        var cursor = at + pat.Length;
        var output = new StringBuilder();
        while (cursor < body.Length)
        {
            var c = body[cursor];
            if (c == '\\' && cursor + 1 < body.Length)
            {
                var nx = body[cursor + 1];
                output.Append(nx switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    '"' => '"',
                    '\\' => '\\',
                    _ => nx,
                });
                cursor += 2;
                continue;
            }
            if (c == '"')
            {
                return output.ToString();
            }
            output.Append(c);
            cursor++;
        }

        // An unterminated string returns what was read so far rather than failing.
        return output.ToString();
    }

    /// <summary>Scrape an optional string field; returns null when <c>null</c>.</summary>
    private static string? ScrapeOptionalString(string body, string field)
    {
        var pat = "\"" + field + "\":";
        var at = body.IndexOf(pat, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        var rest = body[(at + pat.Length)..].TrimStart();
        // A leading "null" means absent. Any other value falls through to ScrapeString, which
        // returns null unless it is a quoted string.
        if (rest.StartsWith("null", StringComparison.Ordinal))
        {
            return null;
        }
        return ScrapeString(body, field);
    }

    /// <summary>Scrape a non-negative integer field.</summary>
    private static ulong? ScrapeU64(string body, string field)
    {
        var pat = "\"" + field + "\":";
        var at = body.IndexOf(pat, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        var rest = body[(at + pat.Length)..].TrimStart();
        var digits = 0;
        while (digits < rest.Length && char.IsAsciiDigit(rest[digits]))
        {
            digits++;
        }
        if (digits == 0)
        {
            return null;
        }
        // NumberStyles.None accepts digits only; a run of more than 20 digits or a value above
        // ulong.MaxValue fails TryParse and yields null.
        if (!ulong.TryParse(rest[..digits], NumberStyles.None, CultureInfo.InvariantCulture, out var v))
        {
            return null;
        }
        return v;
    }

    /// <summary>
    /// Scrape a non-null nested <see cref="Source"/> object — relies
    /// on the single-level nesting <see cref="RenderEvent"/> emits
    /// (no inner <c>}</c>).
    /// </summary>
    private static Source? ScrapeSource(string body, string field)
    {
        var pat = "\"" + field + "\":{";
        var at = body.IndexOf(pat, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        var startInner = at + pat.Length;
        // The first '}' closes the object, so a '}' inside the url or kind string would cut the
        // source short.
        var closeBrace = body.IndexOf('}', startInner);
        if (closeBrace < 0)
        {
            return null;
        }
        var inner = body[startInner..closeBrace];
        var kindTag = ScrapeString(inner, "kind");
        if (kindTag is null)
        {
            return null;
        }
        var kind = SourceKindExtensions.FromTag(kindTag);
        if (kind is null)
        {
            return null;
        }
        // A missing url becomes empty and a missing fetched_at becomes 0; only kind is mandatory.
        var url = ScrapeString(inner, "url") ?? string.Empty;
        var fetchedAt = ScrapeU64(inner, "fetched_at") ?? 0UL;
        return new Source(kind.Value, url, fetchedAt);
    }

    /// <summary>Scrape an optional nested <see cref="Source"/>; null when absent or explicit <c>null</c>.</summary>
    private static Source? ScrapeOptionalSource(string body, string field)
    {
        var pat = "\"" + field + "\":";
        var at = body.IndexOf(pat, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        var rest = body[(at + pat.Length)..].TrimStart();
        if (rest.StartsWith("null", StringComparison.Ordinal))
        {
            return null;
        }
        return ScrapeSource(body, field);
    }
}
