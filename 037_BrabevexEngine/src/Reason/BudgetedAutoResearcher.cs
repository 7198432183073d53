using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason;

/// <summary>A monotone-budget guard around an inner <see cref="IAutoResearcher"/>. Adds two clamps:
/// a query cap ("will research up to <c>N</c> subjects") and a fetch cap (counts every fetch
/// across the conversation). Over-cap calls return 0 and leave an audit row —
/// the user always sees what we DIDN'T look up.
///
/// <para>SHAPE: a wrapper, not a subclass — the inner researcher's retrieval machinery stays sealed.
/// The cap is a deterministic guard the rung never sees; its only job is to
/// <em>defer</em> learning, never silently drop demand.</para></summary>
public sealed class BudgetedAutoResearcher : IAutoResearcher
{
    private readonly IAutoResearcher _inner;
    private readonly object _gate = new();
    private int _queriesUsed;
    private int _fetchesUsed;

    public BudgetedAutoResearcher(IAutoResearcher inner, ResearchBudget budget)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        Budget = budget;
    }

    /// <summary>Query cap + fetch cap.</summary>
    public ResearchBudget Budget { get; }

    /// <summary>How many research queries have been issued.</summary>
    public int QueriesUsed { get { lock (_gate) return _queriesUsed; } }

    /// <summary>How many fetches have run across this conversation.</summary>
    public int FetchesUsed { get { lock (_gate) return _fetchesUsed; } }

    /// <summary>True when either the query cap or the fetch cap is reached — the conversational layer
    /// uses this to announce what it didn't look into rather than to silently drop.</summary>
    public bool BudgetExhausted { get { lock (_gate) return _queriesUsed >= Budget.MaxQueries || _fetchesUsed >= Budget.MaxFetches; } }

    public int Research(string subject, string gapOrigin, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(gapOrigin);
        ArgumentNullException.ThrowIfNull(tracer);

        // Query clamp.
        lock (_gate)
        {
            if (_queriesUsed >= Budget.MaxQueries || _fetchesUsed >= Budget.MaxFetches)
            {
                tracer.Record(TraceKind.Refusal,
                    $"budget exhausted: q={_queriesUsed}/{Budget.MaxQueries} f={_fetchesUsed}/{Budget.MaxFetches}");
                return 0;
            }
            _queriesUsed++;
        }

        int planted = _inner.Research(subject, gapOrigin, tracer);
        lock (_gate) _fetchesUsed++;
        return planted;
    }

    /// <summary>The interactive-source path: one fetch of a CHOSEN url, under the same query cap and
    /// fetch cap as the automatic loop.</summary>
    public int ResearchUrl(string url, string subject, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(tracer);

        lock (_gate)
        {
            if (_queriesUsed >= Budget.MaxQueries || _fetchesUsed >= Budget.MaxFetches)
            {
                tracer.Record(TraceKind.Refusal,
                    $"budget exhausted (url): q={_queriesUsed}/{Budget.MaxQueries}");
                return 0;
            }
            _queriesUsed++;
        }
        int planted = _inner.ResearchUrl(url, subject, tracer);
        lock (_gate) _fetchesUsed++;
        return planted;
    }
}
