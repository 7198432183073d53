using System.Linq;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Per-blob metadata. Persisted alongside the body in the blob store. Polyglot-safe
/// (JSON sidecar with a documented schema) so other Brabevex implementations can read
/// blobs Brabevex.Engine wrote and vice versa.
/// </summary>
public sealed record BlobMeta
{
    /// <summary>
    /// Content type for the body. Convention: "text/plain; charset=utf-8",
    /// "application/json", "text/markdown"; defaults sensibly when unknown.
    /// </summary>
    public string ContentType { get; init; } = string.Empty;

    /// <summary>
    /// Where the bytes came from. Convention: "inhale", "vault", "derived:{hash of source}".
    /// </summary>
    public string SourceKind { get; init; } = string.Empty;

    /// <summary>Wall-clock unix timestamp the blob was written.</summary>
    public ulong FetchedAt { get; init; }

    /// <summary>Length in bytes. Useful for archive-tier decisions and partial fetches.</summary>
    public ulong Size { get; init; }

    /// <summary>
    /// Access-tier hint. Stores may place hot/warm/archive blobs differently;
    /// what you do for archive depends entirely on the backing store
    /// (retention class, cold tier, tape, etc.).
    /// </summary>
    public AccessHint Tier { get; init; }

    /// <summary>Free-form tagged metadata. Polyglot-safe: serialises as a string-string map.</summary>
    public IReadOnlyDictionary<string, string> Extra { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// Body-plus-meta value type used by <see cref="IBlobStore.Put"/>, <see cref="IBlobStore.Get"/>,
/// and <see cref="IBlobStore.Head"/>. Lets callers route a blob on body kind without committing
/// to a particular on-disk layout.
/// </summary>
public sealed record Blob(byte[] Body, BlobMeta Meta);

/// <summary>
/// Storage-agnostic blob store. Every consumer in Brabevex.Engine talks to this interface and
/// never to a concrete file-system, tape, or cloud API. Backends are swapped at the
/// composition root.
/// </summary>
public interface IBlobStore
{
    /// <summary>Read the body and metadata for a key. Returns <see langword="null"/> if absent.</summary>
    Blob? Get(string key);

    /// <summary>
    /// Read just the metadata for a key. Default implementation in terms of <see cref="Get"/>;
    /// cheap backends (filesystem with sidecar files, sha-indexed RPC) override this to skip
    /// the body read when only metadata is needed.
    /// </summary>
    BlobMeta? Head(string key) => Get(key)?.Meta;

    /// <summary>Write a blob. Atomic from the caller's perspective.</summary>
    void Put(string key, byte[] body, BlobMeta meta);

    /// <summary>True if the key exists in this store.</summary>
    bool Exists(string key) => Head(key) is not null;

    /// <summary>Remove the blob stored under <paramref name="key"/>.</summary>
    void Delete(string key);

    /// <summary>List all keys whose string form begins with <paramref name="prefix"/>. Case-sensitive.</summary>
    IReadOnlyList<string> List(string prefix);
}
