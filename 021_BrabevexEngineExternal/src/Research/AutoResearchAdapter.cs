using Brabevex.Engine.Language;
using Brabevex.Engine.Research;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// <see cref="Brabevex.Engine.Reason.Thinking.IAutoResearcher"/> over <see cref="AutoResearch"/>:
/// the reasoning side asks about a subject, and this runs one research pass through the fetcher
/// and ingester. Without a fetcher there is nothing to ask, so nothing is admitted.
/// </summary>
public sealed class AutoResearchAdapter : Brabevex.Engine.Reason.Thinking.IAutoResearcher
{
    private readonly IResearchFetcher? _fetcher;
    private readonly IMarkdownCleaner? _cleaner;
    private readonly IResearchIngester _ingester;
    private readonly SearchLedger _ledger;
    private readonly SourceQualificationStore? _qualification;
    private readonly ILanguage _language;

    public AutoResearchAdapter(
        IResearchFetcher? fetcher,
        IMarkdownCleaner? cleaner,
        IResearchIngester ingester,
        SearchLedger? ledger,
        SourceQualificationStore? qualification,
        ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(ingester);
        ArgumentNullException.ThrowIfNull(language);
        _fetcher = fetcher;
        _cleaner = cleaner;
        _ingester = ingester;
        _ledger = ledger ?? SearchLedger.OpenDefault();
        _qualification = qualification;
        _language = language;
    }

    /// <summary>Runs one research pass for <paramref name="subject"/>; returns the records admitted.</summary>
    public int Research(string subject, string gapOrigin, Tracer tracer)
    {
        if (_fetcher is null) return 0;
        var ctx = new AutoResearch.Context(
            _fetcher,
            _cleaner ?? new MarkdownCleaner(),
            _ingester,
            tracer,
            _ledger,
            _qualification,
            _language);
        return AutoResearch.RunAsync(ctx, subject, gapOrigin).GetAwaiter().GetResult();
    }
}
