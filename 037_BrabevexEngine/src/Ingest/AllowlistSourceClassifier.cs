/*
 * Classifies a source identifier by parsing it as an absolute URI and checking its host against an
 * allowlist. The constructor splits the allowlist once into exact hosts and wildcard suffixes, all
 * trimmed and lowercased. Classify and IsPublicHost then compare a lowercased host against both
 * arrays with ordinal equality. Blank identifiers give Unknown. Unparseable identifiers, non-https
 * schemes and host-less URIs give Private. Only an https URI whose host passes the allowlist gives
 * Public.
 */
using System;
using System.Collections.Generic;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// <see cref="ISourceClassifier"/> that uses a <see cref="PublicDomainAllowlist"/> (A.SOURCE.1, T.INGEST.3).
/// https hosts matching the allowlist resolve to <see cref="SourceClass.Public"/>;
/// all other non-empty identifiers resolve to <see cref="SourceClass.Private"/>;
/// empty identifiers resolve to <see cref="SourceTag.Unknown"/>.
/// Per A.SOURCE.5: classification is provenance, not trust.
/// </summary>
public sealed class AllowlistSourceClassifier : ISourceClassifier
{
    private readonly string[] _exactHosts;
    private readonly string[] _wildcardSuffixes;

    public AllowlistSourceClassifier(IReadOnlyList<string>? allowlist = null)
    {
        // A null allowlist falls back to PublicDomainAllowlist.Default, and blank entries are
        // skipped.
        var entries = allowlist ?? PublicDomainAllowlist.Default;
        var exact = new List<string>(entries.Count);
        var wildcards = new List<string>(entries.Count);
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            // Normalising here lets the match helpers use plain ordinal comparison: "
            // *.Wikipedia.ORG" is stored as the wildcard suffix "wikipedia.org".
            var trimmed = entry.Trim().ToLowerInvariant();
            if (trimmed.StartsWith("*.", StringComparison.Ordinal))
                wildcards.Add(trimmed[2..]);
            else
                exact.Add(trimmed);
        }
        _exactHosts = exact.ToArray();
        _wildcardSuffixes = wildcards.ToArray();
    }

    /// <inheritdoc />
    public SourceTag Classify(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return SourceTag.Unknown;
        // A string that is not an absolute URI, such as a bare name or relative path, is still
        // tagged Private with the identifier kept as given.
        if (!Uri.TryCreate(identifier, UriKind.Absolute, out var uri))
            return new SourceTag(SourceClass.Private, identifier);

        var scheme = uri.Scheme;
        if (scheme is "file" or "ftp" or "mailto")
            return new SourceTag(SourceClass.Private, identifier);
        // Every scheme other than https, http included, ends up Private, so the check above
        // changes no result.
        if (scheme != "https")
            return new SourceTag(SourceClass.Private, identifier);

        var host = uri.Host.ToLowerInvariant();
        // An absolute URI can parse without an authority part, leaving Host empty; such
        // identifiers are Private.
        if (host.Length == 0) return new SourceTag(SourceClass.Private, identifier);

        if (IsPublicHost(host))
            return new SourceTag(SourceClass.Public, identifier);

        return new SourceTag(SourceClass.Private, identifier);
    }

    /// <inheritdoc />
    public bool IsPublicHost(string host)
    {
        // The host is trimmed and lowercased again here because IsPublicHost is also callable
        // directly with raw input.
        if (string.IsNullOrWhiteSpace(host)) return false;
        var norm = host.Trim().ToLowerInvariant();
        if (norm.Length == 0) return false;

        if (IsExactMatch(norm)) return true;
        if (IsWildcardMatch(norm)) return true;
        return false;
    }

    private bool IsExactMatch(string host)
    {
        foreach (var exact in _exactHosts)
            if (host == exact) return true;
        return false;
    }

    private bool IsWildcardMatch(string host)
    {
        // For suffix "wikipedia.org" (length 13), "en.wikipedia.org" (length 16) has '.' at index
        // 16-13-1=2 and matches. "evilwikipedia.org" (length 17) has 'l' at index 3 and fails.
        foreach (var suffix in _wildcardSuffixes)
        {
            if (host == suffix) return true;  // bare domain is also matched by *.suffix

            // Subdomain check: prevent "evilwikipedia.org" from matching "*.wikipedia.org".
            if (host.Length > suffix.Length &&
                host.EndsWith(suffix, StringComparison.Ordinal) &&
                host[host.Length - suffix.Length - 1] == '.')
                return true;
        }
        return false;
    }
}
