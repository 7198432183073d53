namespace Brabevex.Engine.Primers;

/// <summary>
/// A primer describes a sequence of steps that, when executed against a
/// peer's Brabevex knowledge base, leaves that base able to answer a
/// specific class of query the peer couldn't before. See
/// proposal/0035-automatic-knowledge-integration.md.
///
/// Schema v1:
///
///   id: string                          stable id across versions
///   title: string                       human-readable
///   category: string                    free-form discovery tag (e.g. "technology")
///   author: string                      who's selling the primer (e.g. "fenvinor")
///   priceCents: int                     0 = free
///   estimatedMinutes: int
///   estimatedSizeMb: int
///   steps: PrimerStep[]                 ordered execution plan
///   verify: PrimerVerify?               optional success criteria
/// </summary>
public sealed record PrimerDefinition
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Category { get; init; }
    public string Author { get; init; } = "fenvinor";
    /// <summary>
    /// Zero by default, which the schema treats as free.
    /// </summary>
    public int PriceCents { get; init; }
    public int EstimatedMinutes { get; init; } = 5;
    public int EstimatedSizeMb { get; init; } = 5;
    public required IReadOnlyList<PrimerStep> Steps { get; init; }
    /// <summary>
    /// When null, the engine applies a default PrimerVerify, so an unset verify still gates on a
    /// 0.9 ratio.
    /// </summary>
    public PrimerVerify? Verify { get; init; }
}

/// <summary>
/// Optional post-execution verification. A primer "passes" when the
/// ratio of test queries that succeed crosses MinTestsPassedRatio.
/// </summary>
public sealed record PrimerVerify(double MinTestsPassedRatio = 0.9);
