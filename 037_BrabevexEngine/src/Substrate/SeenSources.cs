using System;
using System.Collections.Generic;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// URL × content-hash seen set. A source whose body hash is unchanged counts as already
/// read; an edited source reads again.
/// </summary>
public sealed class SeenSources
{
    /// <summary>
    /// Ordinal keys: urls differing only in case are distinct sources.
    /// </summary>
    readonly Dictionary<string, ulong> _hashes = new(StringComparer.Ordinal);

    /// <summary>Distinct sources tracked.</summary>
    public int Count => _hashes.Count;

    /// <summary>True when nothing has been recorded yet.</summary>
    public bool IsEmpty => _hashes.Count == 0;

    /// <summary>
    /// Record a successful read. Returns true when the source is new or its content hash
    /// changed since the last read; false when unchanged.
    /// </summary>
    public bool RecordIfNew(string url, ulong contentHash)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        // An unchanged hash returns false without writing; a changed hash overwrites, so only the
        // latest hash per url is kept.
        if (_hashes.TryGetValue(url, out var seen) && seen == contentHash) return false;
        _hashes[url] = contentHash;
        return true;
    }

    /// <summary>True when this exact (url, hash) was already read.</summary>
    public bool HasSeen(string url, ulong contentHash) =>
        !string.IsNullOrEmpty(url) && _hashes.TryGetValue(url, out var seen) && seen == contentHash;

    /// <summary>Restore path; last write per url wins.</summary>
    public void Load(string url, ulong contentHash)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        // Unlike RecordIfNew this never reports whether the entry changed, so a restore does not
        // count as a new read.
        _hashes[url] = contentHash;
    }

    /// <summary>Snapshot for persistence, in dictionary enumeration order.</summary>
    public IEnumerable<KeyValuePair<string, ulong>> All => _hashes;

    /// <summary>Forget everything.</summary>
    public void Clear() => _hashes.Clear();

    /// <summary>Drop one source's hash; false when it was absent.</summary>
    public bool Remove(string url)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        return _hashes.Remove(url);
    }
}
