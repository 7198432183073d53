/*
 * Maps a topic to a canonical source URL, maps that URL to a file under corpora/references/url,
 * and writes or reads a JSONL cache of sentences there. WriteResearchCache and ReadResearchCache
 * meet only through CachePathForSource, so both must get the same URL and cache root. The file
 * holds one header object followed by one object per sentence; it is written by hand with
 * JsonQuote and read back with System.Text.Json. Fnv1a32, Fnv1a64 and DecodePercent are standalone
 * byte-level utilities.
 */
namespace Brabevex.Engine.Ingest;

using System.Text;
using System.Text.Json;

using Brabevex.Engine.Substrate;

/// <summary>
/// Shared provenance, canonical AQCESU source paths (<c>corpora/references/url/</c>), JSON quoting,
/// and cache-file helpers used by both <see cref="Ingest"/> and <see cref="IngestEncyclopedia"/> (§11.9).
/// </summary>
public static class IngestHelpers
{
    /// <summary>
    /// Builds the same canonical encyclopedia URL <see cref="Transparency.FetchCachedEncyclopedia"/> and
    /// <see cref="Transparency.FetchGrokipediaArticle"/> use when writing cache paths. Does not open connections.
    /// </summary>
    public static string CanonicalSourceUrl(SourceKind kind, string topic)
    {
        ArgumentNullException.ThrowIfNull(topic);
        // Only outer whitespace is trimmed and inner spaces become underscores, so ' Rust language
        // ' gives the slug Rust_language. Other characters are kept as they are, and any kind
        // without a case yields null.
        string slug = topic.Trim().Replace(' ', '_');
        return kind switch
        {
            SourceKind.Wikipedia => "https://en.wikipedia.org/wiki/" + slug,
            SourceKind.Grokipedia => "https://grokipedia.com/page/" + slug,
            _ => null
        };
    }

    /// <summary>Path under a cache root where research sentences for this canonical URL are stored.</summary>
    public static string CachePathForSource(string sourceUrl, string cacheRoot = null)
    {
        ArgumentNullException.ThrowIfNull(sourceUrl);
        string safeUrl = sourceUrl;
        if (safeUrl.StartsWith("https://", StringComparison.Ordinal))
            safeUrl = safeUrl[8..];
        else if (safeUrl.StartsWith("http://", StringComparison.Ordinal))
            safeUrl = safeUrl[7..];
        safeUrl = safeUrl.Replace('/', '_');

        // A blank cacheRoot falls back to BRABEVEX_STATE_DIR; if that is unset too, the path stays
        // relative to the working directory.
        string root = string.IsNullOrWhiteSpace(cacheRoot)
            ? Environment.GetEnvironmentVariable("BRABEVEX_STATE_DIR")
            : cacheRoot;
        string relative = Path.Combine("corpora", "references", "url", safeUrl + ".jsonl");
        // A non-blank cacheRoot always wins over the environment variable, and whichever root is
        // used is trimmed before combining.
        return string.IsNullOrWhiteSpace(root)
            ? relative
            : Path.Combine(root.Trim(), relative);
    }

    public sealed record CachedPage(string Text, ulong FetchedAt);

    /// <summary>Writes the §11.9-shaped JSONL sidecar for an ingested page.</summary>
    public static string WriteResearchCache(
        string sourceUrl,
        IReadOnlyList<string> sentences,
        ulong fetchedAt,
        string cacheRoot = null)
    {
        ArgumentNullException.ThrowIfNull(sourceUrl);
        ArgumentNullException.ThrowIfNull(sentences);

        string path = CachePathForSource(sourceUrl, cacheRoot);
        string dir = Path.GetDirectoryName(path);
        // CreateDirectory creates every missing level and does nothing if the directory already
        // exists.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        using StreamWriter writer = new(path, append: false)
        {
            NewLine = "\n",
        };
        // The URL is quoted once and reused in the header and in every sentence line.
        string src = JsonQuote(sourceUrl);
        // The header line comes first, and ReadResearchCache skips it by matching the literal text
        // "header":true.
        writer.WriteLine("{\"header\":true,\"source\":" + src + ",\"categories\":[]}");
        // append: false means each call replaces any earlier file. sent_idx is the position in the
        // input list, so blank sentences leave gaps: ['a', ' ', 'b'] writes indexes 0 and 2.
        for (int i = 0; i < sentences.Count; i++)
        {
            string s = sentences[i].Trim();
            if (s.Length == 0)
                continue;
            // Invariant culture keeps the numbers independent of the machine's culture, and
            // doubled braces in the format string emit literal JSON braces.
            writer.WriteLine(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{{\"source\":{0},\"fetched_at\":{1},\"sent_idx\":{2},\"sent_start\":0,\"text\":{3}}}",
                src,
                fetchedAt,
                i,
                JsonQuote(s)));
        }

        return path;
    }

    public static CachedPage ReadResearchCache(string sourceUrl, string cacheRoot = null)
    {
        ArgumentNullException.ThrowIfNull(sourceUrl);
        string path = CachePathForSource(sourceUrl, cacheRoot);
        // A missing file yields null rather than an empty page.
        if (!File.Exists(path))
            return null;

        StringBuilder sb = new();
        ulong ts = 0;
        foreach (string line in File.ReadLines(path))
        {
            if (line.Length == 0)
                continue;
            // This is a plain substring test, so any line containing "header":true is skipped
            // without being parsed.
            if (line.Contains("\"header\":true", StringComparison.Ordinal))
                continue;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("text", out JsonElement textEl))
                    continue;
                string t = textEl.GetString();
                if (t is null or { Length: 0 })
                    continue;
                // Every sentence is followed by '. ', including the last, so texts 'a' and 'b'
                // give 'a. b. '.
                sb.Append(t).Append(". ");
                // The timestamp comes from the first line with a readable unsigned fetched_at.
                // While ts is still 0, later lines are tried.
                if (ts == 0 && root.TryGetProperty("fetched_at", out JsonElement tsEl) && tsEl.TryGetUInt64(out ulong v))
                    ts = v;
            }
            catch (JsonException)
            {
                // tolerate partial lines / other writers
            }
        }

        // A file holding only a header or only malformed lines gives null, the same as a missing
        // file.
        return sb.Length == 0 ? null : new CachedPage(sb.ToString(), ts);
    }

    /// <summary>JSON string literal for logic-plane pages.</summary>
    public static string JsonQuote(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        StringBuilder sb = new(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    if (c < 32)
                        sb.Append($"\\u{(int)c:x4}");
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    public static uint Fnv1a32(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Hashes the UTF-8 bytes with the standard FNV-1a 32-bit offset basis and prime. The
        // multiply wraps modulo 2^32, and an empty string returns the offset basis.
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        uint h = 0x811C9DC5u;
        foreach (byte b in bytes)
        {
            h ^= b;
            h *= 0x01000193u;
        }
        return h;
    }

    public static ulong Fnv1a64(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // This is the same loop as Fnv1a32 with the 64-bit FNV-1a constants, wrapping modulo 2^64.
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        ulong h = 0xcbf29ce484222325ul;
        foreach (byte b in bytes)
        {
            h ^= b;
            h *= 0x100000001b3ul;
        }
        return h;
    }

    public static string DecodePercent(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Decoding works on UTF-8 bytes so that multi-byte escapes recombine: '%C3%A9' gives 'é'.
        // The output is decoded as UTF-8 at the end, so invalid sequences become replacement
        // characters.
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        List<byte> outB = new(bytes.Length);
        int i = 0;
        while (i < bytes.Length)
        {
            // A '%' is decoded only when two more bytes exist and both are hex digits. Otherwise
            // it is copied literally, so '%zz' and a trailing '%4' stay as written, and '+' is
            // never turned into a space.
            if (bytes[i] == (byte)'%' && i + 2 < bytes.Length)
            {
                byte? hi = HexNibble(bytes[i + 1]);
                byte? lo = HexNibble(bytes[i + 2]);
                if (hi is not null && lo is not null)
                {
                    outB.Add((byte)((hi.Value << 4) | lo.Value));
                    i += 3;
                    continue;
                }
            }

            outB.Add(bytes[i]);
            i++;
        }
        return Encoding.UTF8.GetString(outB.ToArray());
    }

    /// <summary>
    /// Hex digits in either case map to 0–15, and any other byte gives null.
    /// </summary>
    private static byte? HexNibble(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => (byte)(b - (byte)'0'),
        >= (byte)'a' and <= (byte)'f' => (byte)(b - (byte)'a' + 10),
        >= (byte)'A' and <= (byte)'F' => (byte)(b - (byte)'A' + 10),
        _ => null,
    };
}
