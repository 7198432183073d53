using System.Collections.Generic;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Delta;

/// <summary>
/// Builds the Tier 1 batch an instance federates to BRABEVEX Academic (§3.14, zero-PII §3.17) — one
/// <see cref="Tier1Delta"/> per triple in the public articles not yet federated, each stamped with
/// its source's host hash and reliability so the receiving end can weigh and de-duplicate without ever
/// seeing an identifier. Embedding-free by construction: the record carries no <c>EmbeddingHandle</c>.
/// Already-federated articles are tracked in the set the caller passes in.
/// </summary>
public sealed class DeltaCollector
{
    /// <summary>
    /// The reliability a trusted-publisher article (Tier S, §3.13) stamps onto its delta regardless of
    /// kind.
    /// </summary>
    public const byte TrustedSourceReliability = 75;

    private readonly ITier2Store _tier2;

    /// <summary>Binds the collector to the Tier 2 store whose articles and triples it federates.</summary>
    public DeltaCollector(ITier2Store tier2)
    {
        ArgumentNullException.ThrowIfNull(tier2);
        _tier2 = tier2;
    }

    /// <summary>
    /// Collects deltas for every public-class article not already in <paramref name="federatedArticleIds"/>
    /// whose source reliability reaches <paramref name="minReliability"/>, up to
    /// <paramref name="maxBatchSize"/> triples. Each article collected in full, or cut off after filling an
    /// otherwise empty batch by itself, is added to
    /// <paramref name="federatedArticleIds"/>. Non-public articles are skipped — personal and customer
    /// data never federates to the academic store.
    /// </summary>
    public IReadOnlyList<Tier1Delta> Collect(DateTimeOffset observedAtHour, byte minReliability = 0, int maxBatchSize = 1000, ISet<uint>? federatedArticleIds = null)
    {
        // Zero or a negative size throws instead of returning an empty batch.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBatchSize);

        // Preallocation is capped at 64, so a large maxBatchSize does not reserve memory up front.
        var deltas = new List<Tier1Delta>(Math.Min(maxBatchSize, 64));

        foreach (var art in _tier2.Articles.All)
        {
            if (art.Origin.Class != SourceClass.Public)
            {
                continue;
            }

            if (federatedArticleIds != null && federatedArticleIds.Contains(art.Id))
            {
                continue;
            }

            // Reliability is inferred from the URL's kind, not stored per article.
            var reliability = SourceKindExtensions.Reliability(SourceKindInfer.FromUrl(art.Origin.Identifier));
            if (reliability < minReliability)
            {
                continue;
            }

            var sourceHostHash = HashHost(art.Origin.Identifier);
            var startedEmpty = deltas.Count == 0;

            foreach (var triple in art.Triples)
            {
                // Returning here skips the Add at the end. A cut-off article is not marked
                // federated, so the next call starts it again from its first triple, unless it
                // filled an empty batch by itself: then it is marked and its remaining triples dropped.
                if (deltas.Count >= maxBatchSize)
                {
                    if (startedEmpty)
                    {
                        federatedArticleIds?.Add(art.Id);
                    }

                    return deltas;
                }

                deltas.Add(new Tier1Delta
                {
                    // Lowercased: the receiving Tier 1 lookup normalizes query surfaces to lowercase.
                    SubjectSurface = triple.Subject.Surface.ToLowerInvariant(),
                    Relation = triple.Relation,
                    VerbLemma = triple.Verb,
                    ObjectSurface = triple.Object?.Surface.ToLowerInvariant(),
                    SourceHostHash = sourceHostHash,
                    ObservedAtHour = observedAtHour,
                    SourceReliability = reliability,
                });
            }

            // An article is marked only after all its triples fit. An article with no triples is
            // still marked.
            federatedArticleIds?.Add(art.Id);
        }

        return deltas;
    }

    /// <summary>
    /// The curator-approved alias edges (§3.12.3 — Berlin/Берлин) of trusted public-class origin at or above
    /// <paramref name="minReliability"/>, as zero-PII records (§3.17), up to <paramref name="maxBatchSize"/>.
    /// Pairs already in <paramref name="federatedAliasKeys"/> are skipped, and each collected pair is added to it.
    /// </summary>
    public IReadOnlyList<Tier1AliasDelta> CollectAliases(DateTimeOffset observedAtHour, byte minReliability = 0, int maxBatchSize = 1000, ISet<string>? federatedAliasKeys = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBatchSize);
        var vocab = _tier2.Vocab;
        var deltas = new List<Tier1AliasDelta>();
        foreach (var (canon, alias, reliability) in _tier2.Entities.TrustedPublicAliasEdges(minReliability))
        {
            // Checked before the next edge is read, so the batch never exceeds maxBatchSize.
            if (deltas.Count >= maxBatchSize)
            {
                break;
            }

            var canonicalSurface = vocab.Surface(id: canon.SurfaceId);
            var aliasSurface = vocab.Surface(id: alias.SurfaceId);
            // Edges with a missing surface are skipped and not recorded in the key set.
            if (string.IsNullOrEmpty(canonicalSurface) || string.IsNullOrEmpty(aliasSurface))
            {
                continue;
            }

            var key = canonicalSurface + '\u0001' + aliasSurface;
            if (federatedAliasKeys != null && federatedAliasKeys.Contains(key))
            {
                continue;
            }

            deltas.Add(new Tier1AliasDelta
            {
                CanonicalSurface = canonicalSurface.ToLowerInvariant(),
                AliasSurface = aliasSurface.ToLowerInvariant(),
                SourceReliability = reliability,
                ObservedAtHour = observedAtHour,
            });
            // The pair is recorded as soon as its record is added; a caller that drops the batch
            // must not keep the set.
            federatedAliasKeys?.Add(key);
        }

        return deltas;
    }

    /// <summary>
    /// 64-bit FNV-1a of the lowercased host of an absolute URL — the only stable, zero-PII handle for a
    /// source the receiving end needs to weigh and de-duplicate. The path never leaves the instance.
    /// Returns 0 for a blank identifier or one that isn't an absolute URL.
    /// </summary>
    public static ulong HashHost(string identifier)
    {
        // Blank and non-absolute identifiers share 0, so the receiving end sees all of them as one
        // source.
        if (string.IsNullOrEmpty(identifier))
        {
            return 0;
        }

        if (!Uri.TryCreate(identifier, UriKind.Absolute, out var uri))
        {
            return 0;
        }

        // Hosts differing only in case hash the same.
        var hostLower = uri.Host.ToLowerInvariant();
        const ulong fnvOffsetBasis = 14695981039346656037UL;
        const ulong fnvPrime = 1099511628211UL;
        var hash = fnvOffsetBasis;
        foreach (var c in hostLower)
        {
            // Each UTF-16 char is XORed whole, not byte by byte; an ASCII host gives the same
            // result as byte-wise FNV-1a.
            hash ^= c;
            // Multiplication wraps modulo 2^64, as FNV-1a requires; overflow is unchecked by
            // default in C#.
            hash *= fnvPrime;
        }

        return hash;
    }
}
