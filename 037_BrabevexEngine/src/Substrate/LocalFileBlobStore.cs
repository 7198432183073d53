/*
 * Stores each blob as a body file plus a hand-built JSON sidecar under one root directory,
 * rejecting any key whose resolved path falls outside that root. Put and Delete go through one
 * lock per instance, while reads take no lock. Head reads only the sidecar once the body is
 * confirmed present, and Get calls Head, so a missing or malformed sidecar yields default metadata
 * rather than an error. List walks the whole tree, skips sidecars and returns root-relative keys
 * with '/' separators.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// File-system backed <see cref="IBlobStore"/>. Lays out each key as a flat-file at
/// <c>{root}/{key}</c> with a JSON sidecar at <c>{root}/{key}.meta</c>. The key is treated
/// as a Brabevex-relative path; nested directories are created on demand.
///
/// Designed for hot/local reads. Walk-throughs of cold or archive tier are the responsibility
/// of a tiered composition root, not this class.
/// </summary>
public sealed class LocalFileBlobStore : IBlobStore
{
    private readonly string _root;
    /// <summary>
    /// Serialises only the writes and deletes made through this instance; other instances or
    /// processes sharing the root are not coordinated by it.
    /// </summary>
    private readonly object _writeLock = new();

    public LocalFileBlobStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        _root = root;
        // Creating the root here means later writes only need to create subdirectories beneath it.
        Directory.CreateDirectory(root);
    }

    public Blob? Get(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var bodyPath = BodyPath(key);

        if (!File.Exists(bodyPath))
        {
            return null;
        }

        byte[] body = File.ReadAllBytes(bodyPath);
        // Head repeats the body check; the fallback covers a body removed between the two reads.
        var meta = Head(key) ?? new BlobMeta();

        return new Blob(body, meta);
    }

    public BlobMeta? Head(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var bodyPath = BodyPath(key);

        if (!File.Exists(bodyPath))
        {
            return null;
        }

        var metaPath = MetaPath(key);

        // A body with no sidecar still counts as present and gets a BlobMeta with default field
        // values.
        if (!File.Exists(metaPath))
        {
            return new BlobMeta();
        }

        return ParseMeta(File.ReadAllText(metaPath));
    }

    public void Put(string key, byte[] body, BlobMeta meta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(meta);

        var bodyPath = BodyPath(key);
        var metaPath = MetaPath(key);

        // Size is always recomputed from the body, so a caller's Size is ignored; a 1,024-byte
        // body is recorded as 1024 whatever meta held.
        var metaWithSize = meta with { Size = (ulong)body.Length };

        lock (_writeLock)
        {
            EnsureParent(bodyPath);

            // The body is written before the sidecar, so a failure between the two leaves the new
            // body beside the previous sidecar or none.
            File.WriteAllBytes(bodyPath, body);
            File.WriteAllText(metaPath, RenderMeta(metaWithSize));
        }
    }

    /// <summary>
    /// Presence is decided by the body file alone, matching Head, which returns null only when the
    /// body is missing.
    /// </summary>
    public bool Exists(string key) => File.Exists(BodyPath(key));

    public void Delete(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        lock (_writeLock)
        {
            // Errors on either file are swallowed, so deleting an absent key completes without
            // throwing.
            TryDelete(BodyPath(key));
            TryDelete(MetaPath(key));
        }
    }

    public IReadOnlyList<string> List(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);

        var results = new List<string>();

        // Covers a root removed after construction.
        if (!Directory.Exists(_root))
        {
            return results;
        }

        // Walk the whole tree, filtered to the prefix. Separator normalised to '/'
        // so the same prefix works on every host.
        var normalisedRoot = _root.Replace('\\', '/').TrimEnd('/');

        foreach (var absolute in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
        {
            // Sidecars are skipped so each blob is listed once, by its body path.
            if (Path.GetFileName(absolute).EndsWith(".meta", StringComparison.Ordinal))
            {
                continue;
            }

            var relative = absolute.Replace('\\', '/');

            // With root "C:\data", the file "C:\data\a\b.bin" becomes "a/b.bin"; the trailing '/'
            // keeps "C:/database/x" from being stripped.
            if (relative.StartsWith(normalisedRoot + '/', StringComparison.Ordinal))
            {
                relative = relative[(normalisedRoot.Length + 1)..];
            }

            // Ordinal and case-sensitive; an empty prefix matches every key.
            if (relative.StartsWith(prefix, StringComparison.Ordinal))
            {
                results.Add(relative);
            }
        }

        return results;
    }

    // ----- internals ----------------------------------------------------------

    private string BodyPath(string key) => ResolveUnderRoot(key, key);
    private string MetaPath(string key) => ResolveUnderRoot(key + ".meta", key);

    private string ResolveUnderRoot(string relative, string key)
    {
        var rootFull = Path.GetFullPath(_root);
        // GetFullPath collapses ".." segments, so a key like "../x" resolves above the root and
        // fails the check below.
        var full = Path.GetFullPath(Path.Combine(rootFull, relative));
        // Requiring a trailing separator stops a sibling such as "/data2/x" from passing as inside
        // root "/data".
        var rootPrefix = Path.EndsInDirectorySeparator(rootFull)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;

        if (!full.StartsWith(rootPrefix, StringComparison.Ordinal))
        {
            throw new ArgumentException("Blob key must resolve to a location inside the store root.", nameof(key));
        }

        return full;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static void EnsureParent(string path)
    {
        var dir = Path.GetDirectoryName(path);

        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Fields are written in a fixed order with Extra keys sorted ordinally and numbers in
    /// invariant culture, so equal metadata always renders to identical text.
    /// </summary>
    private static string RenderMeta(BlobMeta m)
    {
        var sb = new StringBuilder(256);
        sb.Append('{');
        sb.Append("\"content_type\":").Append(JsonQuote(m.ContentType)).Append(',');
        sb.Append("\"source_kind\":").Append(JsonQuote(m.SourceKind)).Append(',');
        sb.Append("\"fetched_at\":").Append(m.FetchedAt.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        sb.Append("\"size\":").Append(m.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        sb.Append("\"tier\":").Append(JsonQuote(TierToString(m.Tier))).Append(',');
        sb.Append("\"extra\":{");

        var first = true;

        foreach (var kv in m.Extra.Keys.OrderBy(s => s, StringComparer.Ordinal))
        {
            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            sb.Append(JsonQuote(kv)).Append(':').Append(JsonQuote(m.Extra[kv]));
        }

        sb.Append("}}");
        return sb.ToString();
    }

    /// <summary>
    /// Missing or wrongly typed fields fall back to empty strings and zero, non-string Extra values
    /// are dropped, and malformed JSON yields a default BlobMeta; only JsonException is caught.
    /// </summary>
    private static BlobMeta ParseMeta(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var contentType = ReadString(root, "content_type");
            var sourceKind = ReadString(root, "source_kind");
            var fetchedAt = ReadUInt64(root, "fetched_at");
            var size = ReadUInt64(root, "size");
            var tier = TierFromString(ReadString(root, "tier"));

            var extra = new Dictionary<string, string>();

            if (root.TryGetProperty("extra", out var extraEl) && extraEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in extraEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        extra[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    }
                }
            }

            return new BlobMeta
            {
                ContentType = contentType,
                SourceKind = sourceKind,
                FetchedAt = fetchedAt,
                Size = size,
                Tier = tier,
                Extra = extra,
            };
        }
        catch (JsonException)
        {
            return new BlobMeta();
        }
    }

    private static string ReadString(JsonElement root, string field) =>
        root.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? string.Empty)
            : string.Empty;

    private static ulong ReadUInt64(JsonElement root, string field) =>
        root.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var n)
            ? n
            : 0UL;

    private static string JsonQuote(string s)
    {
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');

        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20)
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:x4}", (int)ch);
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }

        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Any value other than the three named here, Hot included, is written as "hot".
    /// </summary>
    private static string TierToString(AccessHint t) => t switch
    {
        AccessHint.Warm => "warm",
        AccessHint.Cold => "cold",
        AccessHint.Archive => "archive",
        _ => "hot",
    };

    /// <summary>
    /// Unrecognised or empty strings, such as a missing tier field, read back as Hot, so the four
    /// named tiers round-trip with TierToString.
    /// </summary>
    private static AccessHint TierFromString(string s) => s switch
    {
        "warm" => AccessHint.Warm,
        "cold" => AccessHint.Cold,
        "archive" => AccessHint.Archive,
        _ => AccessHint.Hot,
    };
}
