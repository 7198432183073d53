using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brabevex.Engine.External.Aggregator;

/// <summary>
/// Live policy for Tier 1 promotion. Stored in Cosmos as a
/// singleton document (id = "current") in the
/// tier1_threshold_config container so the operator can edit
/// values without redeploying. Defaults intentionally lenient
/// while Grokipedia load is small; tighten as the dump grows
/// per the spec's "iteratively adjust thresholds" workflow.
/// </summary>
public sealed class Tier1Threshold
{
    /// <summary>
    /// Both the read call and the partition key use the literal "current". A document with another
    /// id is never read as the live threshold.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = "current";

    /// <summary>Minimum number of distinct submitter accounts that must observe the same triple before Tier 1 admits.</summary>
    [JsonProperty("min_distinct_submitters")]
    public int MinDistinctSubmitters { get; set; } = 1;

    /// <summary>Minimum number of distinct source-host hashes (corroboration floor).</summary>
    [JsonProperty("min_distinct_hosts")]
    public int MinDistinctHosts { get; set; } = 1;

    /// <summary>Minimum total observation count for the same triple signature.</summary>
    [JsonProperty("min_total_observations")]
    public int MinTotalObservations { get; set; } = 1;

    /// <summary>
    /// Hosts treated as "trusted" for the strong-corroboration
    /// rule — submissions from these hosts contribute toward the
    /// distinct-trusted-host count.
    /// </summary>
    [JsonProperty("trusted_hosts")]
    public List<string> TrustedHosts { get; set; } = new()
    {
        "grokipedia.com",
        "en.wikipedia.org",
        "arxiv.org"
    };

    /// <summary>Minimum number of distinct trusted hosts that must agree.</summary>
    [JsonProperty("min_distinct_trusted_hosts")]
    public int MinDistinctTrustedHosts { get; set; } = 1;

    /// <summary>
    /// Default is one shared instance. Changing its properties would change the fallback for every
    /// later read that finds no document.
    /// </summary>
    public static Tier1Threshold Default { get; } = new();
}
