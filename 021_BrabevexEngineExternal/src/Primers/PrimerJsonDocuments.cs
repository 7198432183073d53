using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brabevex.Engine.Primers;

namespace Brabevex.Engine.External.Primers;

/// <summary>
/// Cosmos-shaped JSON envelope for a primer (<c>id</c> is the natural key, not a Guid).
/// </summary>
public sealed class PrimerCosmosDocument
{
    /// <summary>Natural key primer id.</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Category bucket.</summary>
    [JsonProperty("category")]
    public string Category { get; set; } = string.Empty;

    /// <summary>Title.</summary>
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>Author label.</summary>
    [JsonProperty("author")]
    public string Author { get; set; } = "fenvinor";

    /// <summary>Minimum price in cents (0 = free).</summary>
    [JsonProperty("price_cents")]
    public int PriceCents { get; set; }

    /// <summary>Dev-server duration estimate.</summary>
    [JsonProperty("estimated_minutes")]
    public int EstimatedMinutes { get; set; } = 5;

    /// <summary>Storage estimate.</summary>
    [JsonProperty("estimated_size_mb")]
    public int EstimatedSizeMb { get; set; } = 5;

    /// <summary>Ordered join steps.</summary>
    [JsonProperty("steps")]
    public List<PrimerStepDocument> Steps { get; set; } = [];

    /// <summary>Join gate thresholds.</summary>
    [JsonProperty("verify")]
    public PrimerVerifyDocument? Verify { get; set; }

    /// <summary>Created timestamp (Cosmos <c>_ts</c> is server-owned; this mirrors payload).</summary>
    [JsonProperty("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Updated timestamp.</summary>
    [JsonProperty("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Cosmos / disk wire shape for one primer step.
/// </summary>
public sealed class PrimerStepDocument
{
    /// <summary>Step action token (<c>fetch</c>, <c>start_server</c>, …).</summary>
    [JsonProperty("action")]
    public string Action { get; set; } = string.Empty;

    /// <summary>Fetch URL when applicable.</summary>
    [JsonProperty("url")]
    public string? Url { get; set; }

    /// <summary>Converse prompt when applicable.</summary>
    [JsonProperty("prompt")]
    public string? Prompt { get; set; }

    /// <summary>Optional substring assertion.</summary>
    [JsonProperty("expect_contains")]
    public string? ExpectContains { get; set; }

    /// <summary>Optional support floor for Converse.</summary>
    [JsonProperty("min_support")]
    public int? MinSupport { get; set; }
}

/// <summary>
/// Wire shape for <see cref="PrimerVerify"/>.
/// </summary>
public sealed class PrimerVerifyDocument
{
    /// <summary>Pass ratio floor.</summary>
    [JsonProperty("min_tests_passed_ratio")]
    public double MinTestsPassedRatio { get; set; } = 0.9;
}
