namespace Brabevex.Engine.Primers;

/// <summary>Fetches the text of a primer source.</summary>
public interface IPrimerFetcher
{
    /// <summary>
    /// Returns the fetched body as text; the token should cancel a slow fetch.
    /// </summary>
    Task<string> FetchTextAsync(string url, CancellationToken ct = default);
}
