using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>A single fact and its materialized signals — for the diagnostics dump.</summary>
public sealed record SignalDump(
    GrammarTriples.Record Record,
    LensSignals Signals);

/// <summary>A lens's selection from the pool, with top-N for rendering/inspection.</summary>
public sealed record LensSelection(
    string LensId,
    int Covered,                                              // pool size post-selection predicate.
    IReadOnlyList<(GrammarTriples.Record Record, double Score)> Top);

/// <summary>
/// What a brainstorm lens is allowed to see: the Brabevex P1-P4 package.
/// No conversation history. No recent document references. No cross-turn
/// state. A fresh lens is re-material from this object on every invocation.
/// </summary>
public sealed record BrainstormContext(
    Vocab.Vocab Vocab,
    GrammarTriples.Store Grammar,
    ArticleStore Articles,
    CompoundStore Compounds,
    EntityStore Entities,
    NgramOracle Ngrams,
    FactStrengthStore FactStrengths,
    ILanguage Language,
    ulong NowUnix)
{
    /// <summary>The single FromStore path — the ONLY assembler of a
    /// BrainstormContext from a store. Tier-2 consolidation initializes its
    /// proposing brainstorm THROUGH this (Overall-Architecture: one brainstorm,
    /// passed context; §9.3 anti-bloat — consolidation must not grow a
    /// parallel ctx path).</summary>
    public static BrainstormContext FromStore(ITier2Store store, ILanguage language, ulong nowUnix)
    {
        // FromStore copies each store reference across as it stands, so the context sees later
        // changes to those stores rather than a snapshot.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(language);
        // NowUnix is taken from the caller rather than read from a clock, so two contexts built
        // with the same value reason over the same moment.
        return new BrainstormContext(
            store.Vocab, store.Grammar, store.Articles, store.Compounds, store.Entities,
            store.Ngrams, store.FactStrengths, language, nowUnix);
    }
}
