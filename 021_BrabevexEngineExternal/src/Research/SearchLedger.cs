/*
 * Tracks when each tier and topic pair was last searched, so repeat research within a TTL can be
 * detected. Attempts are kept in a dictionary of newest Unix seconds per key. The dictionary is
 * filled lazily from a JSONL file on first use, and each recorded attempt is appended to that file
 * unless the ledger is in-memory. All reads and writes of the dictionary go through one lock.
 */
namespace Brabevex.Engine.External.Research;

/// <summary>
/// Durable record of autonomous searches — THIS is the TTL's single owner
/// (anti-duplication law). Without it a bounded TTL forgets attempts, so a
/// stable prompt re-researches forever. Append-only JSONL.
/// </summary>
public sealed class SearchLedger
{
    /// <summary>
    /// The TTL applies when no TTL is passed to any of the constructors or factories.
    /// </summary>
    public static readonly System.TimeSpan DefaultTtl = System.TimeSpan.FromHours(24);

    private readonly string? _path;
    private readonly System.TimeSpan _ttl;
    /// <summary>
    /// Null until the first lookup or record, then loaded exactly once; later changes to the file
    /// are not read back in.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, long>? _latest; // key → newest Unix seconds
    private readonly object _gate = new();

    public SearchLedger(string path, System.TimeSpan? ttl = null)
    {
        System.ArgumentNullException.ThrowIfNull(path);
        _path = path;
        _ttl = ttl ?? DefaultTtl;
    }

    /// <summary>
    /// An in-memory ledger has no path, so `Record` updates only the dictionary and `LoadLocked`
    /// reads nothing.
    /// </summary>
    private SearchLedger(System.TimeSpan? ttl)
    {
        _path = null;
        _ttl = ttl ?? DefaultTtl;
    }

    /// <summary>Ephemeral study: attempts do not survive process (AUTHORITY 398 phase 2).</summary>
    public static SearchLedger InMemory(System.TimeSpan? ttl = null) => new(ttl);

    /// <summary>
    /// The live user ledger: <c>$BRABEVEX_STATE_DIR/corpora/references/searches.jsonl</c>,
    /// CWD-relative (a bare <c>corpora/references</c> when the variable is unset).
    /// </summary>
    public static SearchLedger OpenDefault(System.TimeSpan? ttl = null)
    {
        var state = System.Environment.GetEnvironmentVariable("BRABEVEX_STATE_DIR");
        var relative = System.IO.Path.Combine("corpora", "references", "searches.jsonl");
        // A blank or whitespace-only `BRABEVEX_STATE_DIR` counts as unset, and surrounding spaces
        // are trimmed from a set value.
        var path = string.IsNullOrWhiteSpace(state)
            ? relative
            : System.IO.Path.Combine(state.Trim(), relative);
        return new SearchLedger(path, ttl);
    }

    /// <summary>True when the same <paramref name="tierTag"/> × topic was attempted within the TTL.</summary>
    public bool TryGetRecentAttempt(string tierTag, string topic, System.DateTimeOffset now, out System.TimeSpan age)
    {
        System.ArgumentNullException.ThrowIfNull(tierTag);
        System.ArgumentNullException.ThrowIfNull(topic);
        lock (_gate)
        {
            LoadLocked();
            // An entry older than the TTL returns false but still reports its real age. A
            // timestamp later than `now` gives a negative age, which counts as recent.
            if (_latest!.TryGetValue(Key(tierTag, topic), out var epoch))
            {
                age = now - System.DateTimeOffset.FromUnixTimeSeconds(epoch);
                return age <= _ttl;
            }
        }

        age = default;
        return false;
    }

    /// <summary>Other run forms' attempts stamp the shared ledger (cross-channel dedup).</summary>
    public void Record(string tierTag, string topic, string outcome, System.DateTimeOffset now)
    {
        System.ArgumentNullException.ThrowIfNull(tierTag);
        System.ArgumentNullException.ThrowIfNull(topic);
        System.ArgumentNullException.ThrowIfNull(outcome);
        lock (_gate)
        {
            LoadLocked();
            // The dictionary is updated before the persistence check, so both in-memory and
            // file-backed ledgers see the attempt immediately.
            _latest![Key(tierTag, topic)] = now.ToUnixTimeSeconds();
            if (_path is null) return; // ephemeral store — no persistence

            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Each attempt becomes one JSON object on one line, with the topic lowercased, for
            // example `{"tier":"web","topic":"solar wind","at":123,"outcome":"ok"}`.
            string line = string.Format(inv,
                "{{\"tier\":{0},\"topic\":{1},\"at\":{2},\"outcome\":{3}}}",
                JsonQuote(tierTag), JsonQuote(topic.ToLowerInvariant()),
                now.ToUnixTimeSeconds(), JsonQuote(outcome));
            System.IO.File.AppendAllText(_path, line + "\n");
        }
    }

    /// <summary>
    /// The topic is case-insensitive and the tier is not: `"Web"` and `"Solar"` give the key
    /// `Web|solar`.
    /// </summary>
    private static string Key(string tierTag, string topic) => tierTag + "|" + topic.ToLowerInvariant();

    private void LoadLocked()
    {
        if (_latest is not null) return;
        _latest = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
        if (_path is null) return; // ephemeral store — nothing durable to load
        string[] lines;
        try
        {
            // A missing file, or one that cannot be read, leaves the dictionary empty rather than
            // throwing.
            if (!System.IO.File.Exists(_path)) return;
            lines = System.IO.File.ReadAllLines(_path);
        }
        catch (System.IO.IOException) { return; } // an unreadable ledger is an empty ledger
        catch (System.UnauthorizedAccessException) { return; }

        // Lines without a tier, topic or numeric `at` field are skipped. When a key appears more
        // than once, the newest timestamp wins.
        foreach (var line in lines)
        {
            var tier = Brabevex.Engine.Research.ResearchEnvelope.ExtractJsonStringField(line, "tier");
            var topic = Brabevex.Engine.Research.ResearchEnvelope.ExtractJsonStringField(line, "topic");
            if (string.IsNullOrEmpty(tier) || string.IsNullOrEmpty(topic)) continue;
            var at = ExtractUnixSeconds(line);
            if (at is null) continue;
            var key = Key(tier!, topic!);
            if (!_latest.TryGetValue(key, out var prev) || at.Value > prev)
                _latest[key] = at.Value;
        }
    }

    /// <summary>
    /// Reads the digits that immediately follow `"at":`. A space or a minus sign after the colon
    /// yields null, so that line is ignored.
    /// </summary>
    private static long? ExtractUnixSeconds(string line)
    {
        const string marker = "\"at\":";
        var p = line.IndexOf(marker, System.StringComparison.Ordinal);
        if (p < 0) return null;
        var start = p + marker.Length;
        var end = start;
        while (end < line.Length && char.IsAsciiDigit(line[end])) end++;
        return end == start ? null : long.Parse(line[start..end], System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string JsonQuote(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.AppendFormat(
                        System.Globalization.CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }

        sb.Append('"');
        return sb.ToString();
    }
}
