namespace Brabevex.Engine.Reason;

/// <summary>The caps a <see cref="BudgetedAutoResearcher"/> enforces: how many queries and how many
/// fetches may run.</summary>
public readonly record struct ResearchBudget(int MaxQueries, int MaxFetches)
{
    /// <summary>The default caps: 3 queries, 5 fetches.</summary>
    public static ResearchBudget Default { get; } = new(3, 5);

    /// <summary>Build a budget, taking each cap from <see cref="Default"/> when not given.</summary>
    public static ResearchBudget Of(int? maxQueries, int? maxFetches)
        => new(maxQueries ?? Default.MaxQueries, maxFetches ?? Default.MaxFetches);
}
