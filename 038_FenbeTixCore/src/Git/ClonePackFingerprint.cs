using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTix.Core.Git;

/// Deterministic fingerprint of the ref graph, used to answer "is the cached clone pack
/// still current?" without downloading it. The effective state (refs + HEAD) is the sole
/// input, so the same fingerprint means the same clone.
public static class ClonePackFingerprint
{
    public static string Compute(IReadOnlyDictionary<string, string> refs, string? headSha)
    {
        var sb = new StringBuilder();
        // A null or empty HEAD adds no line, so the two hash the same.
        if (!string.IsNullOrEmpty(headSha))
            sb.Append("HEAD ").Append(headSha).Append('\n');
        // Ordinal ordering makes the hash independent of dictionary enumeration order and culture.
        foreach (var r in refs.OrderBy(r => r.Key, StringComparer.Ordinal))
            sb.Append(r.Key).Append(' ').Append(r.Value).Append('\n');
        // Lowercase hex of a SHA-256 digest is always 64 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }
}
