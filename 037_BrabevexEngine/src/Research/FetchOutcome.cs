namespace Brabevex.Engine.Research;

/// <summary>Result of <see cref="IResearchFetcher.FetchAsync"/>: the fetched page, or why it failed.</summary>
public abstract record FetchOutcome
{
    private FetchOutcome() { }

    public sealed record Ok(FetchResult Value) : FetchOutcome;

    public sealed record Err(FetchError Error) : FetchOutcome;
}
