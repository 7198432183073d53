using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json;
using Brabevex.Engine.Delta;
using Brabevex.Engine.External.CosmosDb;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Aggregator;

/// <summary>
/// Reads completed Tier 1 candidate submissions from the same Cosmos
/// container TheSource writes to, groups them by triple signature,
/// applies the live threshold, and yields the qualifying promotions.
///
/// The promotion logic is intentionally NOT in the database — it
/// runs against rows pulled by the client so the threshold can
/// evolve by editing the config document without redeploying SQL
/// or stored procedures.
///
/// Triage workflow per the spec: aggregation runs when the
/// reviewer asks; new candidates accumulate; thresholds get
/// tweaked between runs as Grokipedia load grows.
/// </summary>
public sealed class Tier1Aggregator
{
    private readonly CosmosClient _cosmos;
    private readonly CosmosOptions _options;

    public Tier1Aggregator(CosmosClient cosmos, CosmosOptions options)
    {
        ArgumentNullException.ThrowIfNull(cosmos);
        ArgumentNullException.ThrowIfNull(options);
        _cosmos = cosmos;
        _options = options;
    }

    /// <summary>Reads the live threshold doc; falls back to <see cref="Tier1Threshold.Default"/> if absent.</summary>
    public async Task<Tier1Threshold> GetThresholdAsync(CancellationToken ct)
    {
        var container = _cosmos.GetDatabase(_options.DatabaseName).GetContainer("tier1_threshold_config");
        try
        {
            var resp = await container.ReadItemAsync<Tier1Threshold>(
                "current",
                new PartitionKey("current"),
                cancellationToken: ct).ConfigureAwait(false);
            return resp.Resource;
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing config document means the defaults apply, not an error. Other Cosmos
            // failures propagate to the caller.
            return Tier1Threshold.Default;
        }
    }

    /// <summary>
    /// Reads the live threshold, then pulls every non-alias Tier 1
    /// candidate, groups the rows by triple signature and keeps the
    /// groups that meet the threshold.
    /// </summary>
    public async Task<IReadOnlyList<PromotionCandidate>> ComputePromotionsAsync(CancellationToken ct)
    {
        var threshold = await GetThresholdAsync(ct).ConfigureAwait(false);
        return await ComputePromotionsAsync(threshold, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The threshold is passed in, so callers can run with unsaved values. Each call reads the
    /// whole candidate set again.
    /// </summary>
    public async Task<IReadOnlyList<PromotionCandidate>> ComputePromotionsAsync(Tier1Threshold threshold, CancellationToken ct)
    {
        var container = _cosmos.GetDatabase(_options.DatabaseName).GetContainer("tier1_candidates");

        // Every row except alias submissions: rows with no `kind`
        // tag and rows whose kind is anything other than 'alias'.
        using var query = container.GetItemQueryIterator<CandidateDocument>(
            "SELECT * FROM c WHERE NOT IS_DEFINED(c.kind) OR c.kind != 'alias'");

        var buckets = new Dictionary<TripleKey, Bucket>();
        // Reads every page before anything is filtered, so the thresholds are applied to whole
        // groups and one run's memory grows with the number of distinct triples.
        while (query.HasMoreResults)
        {
            var page = await query.ReadNextAsync(ct).ConfigureAwait(false);
            foreach (var doc in page)
            {
                // Subject, relation and object form the group key. The verb is not part of it, so
                // rows that differ only in verb share one bucket.
                var k = new TripleKey(doc.Subject, (TripleRelation)doc.Relation, doc.Object);
                if (!buckets.TryGetValue(k, out var b))
                {
                    // The verb is taken from the first row seen for a triple, and later rows never
                    // change it.
                    b = new Bucket(doc.Verb);
                    buckets[k] = b;
                }
                // Total counts every row, including repeats from the same submitter and host. That
                // is why it can exceed both distinct counts.
                b.Total++;
                b.Submitters.Add(doc.Submitter);
                b.Hosts.Add(doc.HostHash);

                // Cross-site corroboration: count submitting
                // hosts whose raw form is in the threshold's
                // trusted list. The doc has the hash; we hash
                // the trusted list once and compare.
            }
        }

        // Pre-compute the trusted-host hashes once.
        var trustedHashes = new HashSet<ulong>();
        // The trusted list holds bare host names while the rows store only hashes, so each name is
        // hashed the same way a submission URL would be, for a match to be possible.
        foreach (var host in threshold.TrustedHosts)
        {
            // Construct a plausible URL form per host so
            // DeltaCollector.HashHost yields the matching hash.
            trustedHashes.Add(DeltaCollector.HashHost($"https://{host}/"));
        }

        var results = new List<PromotionCandidate>(buckets.Count);
        foreach (var (id, b) in buckets)
        {
            var trustedHits = 0;
            // Each distinct host hash counts once. So two rows from the same trusted host add 1,
            // not 2.
            foreach (var h in b.Hosts) if (trustedHashes.Contains(h)) trustedHits++;

            var c = new PromotionCandidate(
                Subject: id.Subject,
                Relation: id.Relation,
                Verb: b.Verb,
                Object: id.Object,
                TotalObservations: b.Total,
                DistinctSubmitters: b.Submitters.Count,
                DistinctHosts: b.Hosts.Count)
            {
                DistinctTrustedHosts = trustedHits
            };

            // Only groups that pass every threshold field are returned. If no rows are found, the
            // result is an empty list.
            if (c.MeetsThreshold(threshold)) results.Add(c);
        }

        return results;
    }

    /// <summary>
    /// Cross-user alias corroboration. Gathers every kind="alias"
    /// candidate row, buckets by (alias, canonical) pair, and promotes
    /// pairs that satisfy BOTH gates:
    ///   - MaxReliability ≥ 75 (any submission carried a source
    ///     reliable enough to approve the pair on its own), and
    ///   - DistinctSubmitters ≥ <see cref="Tier1Threshold.MinDistinctSubmitters"/>
    ///     (live, evolvable corroboration floor).
    /// Promoted rows fold (alias, canonical) into the Tier 0 alias table.
    /// </summary>
    public async Task<IReadOnlyList<AliasPromotion>> ComputeAliasPromotionsAsync(CancellationToken ct)
    {
        var threshold = await GetThresholdAsync(ct).ConfigureAwait(false);
        return await ComputeAliasPromotionsAsync(threshold, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AliasPromotion>> ComputeAliasPromotionsAsync(Tier1Threshold threshold, CancellationToken ct)
    {
        var container = _cosmos.GetDatabase(_options.DatabaseName).GetContainer("tier1_candidates");

        // subj = alias concept, obj = canonical concept.
        using var query = container.GetItemQueryIterator<CandidateDocument>(
            "SELECT * FROM c WHERE c.kind = 'alias'");

        var buckets = new Dictionary<(string alias, string canonical), AliasBucket>();
        while (query.HasMoreResults)
        {
            var page = await query.ReadNextAsync(ct).ConfigureAwait(false);
            foreach (var doc in page)
            {
                // A row with a missing or empty canonical value is skipped, so it adds nothing to
                // any pair's submitters or reliability.
                if (string.IsNullOrEmpty(doc.Object)) continue; // no canonical value
                var key = (doc.Subject, doc.Object);
                if (!buckets.TryGetValue(key, out var b))
                {
                    b = new AliasBucket();
                    buckets[key] = b;
                }
                b.Submitters.Add(doc.Submitter);
                // Reliability keeps the maximum, not an average. A single high-reliability row can
                // satisfy the reliability gate for the whole pair.
                if (doc.SourceReliability > b.MaxReliability) b.MaxReliability = doc.SourceReliability;
            }
        }

        var results = new List<AliasPromotion>(buckets.Count);
        foreach (var ((alias, canonical), b) in buckets)
        {
            // The reliability cut-off of 75 is fixed here, while the submitter floor comes from
            // the editable threshold document.
            if (b.MaxReliability >= 75
                && b.Submitters.Count >= threshold.MinDistinctSubmitters)
            {
                results.Add(new AliasPromotion(alias, canonical));
            }
        }
        return results;
    }

    private sealed class AliasBucket
    {
        public byte MaxReliability { get; set; }
        /// <summary>
        /// Ordinal comparison means submitter ids that differ only in case count as distinct
        /// submitters.
        /// </summary>
        public HashSet<string> Submitters { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A record gives value equality on all three fields, which the dictionary relies on to merge
    /// rows with the same triple.
    /// </summary>
    private sealed record TripleKey(
        string Subject,
        TripleRelation Relation,
        string Object);

    private sealed class Bucket
    {
        public Bucket(string verb)
        {
            Verb = verb;
            Submitters = new HashSet<string>(StringComparer.Ordinal);
            Hosts = new HashSet<ulong>();
        }
        public string Verb { get; }
        public int Total { get; set; }
        public HashSet<string> Submitters { get; }
        public HashSet<ulong> Hosts { get; }
    }
}
