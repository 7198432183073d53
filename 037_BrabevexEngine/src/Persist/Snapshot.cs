using System.Collections.Immutable;

namespace Brabevex.Engine.Persist;

using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Vocab;

/// <summary>The persisted brain: vocab, entities, articles, compounds, grammar triples,
/// sense preferences, n-gram oracle, seen sources, fact strengths, the optional code-graph
/// overlay (<see cref="Code"/>), the optional bridge layer (<see cref="Bridge"/>), tools,
/// tool specs, quantities and an optional induced constituent grammar, stamped with the
/// ingest epoch.</summary>
public sealed record Snapshot(
    Vocab Vocab, EntityStore Entities, ArticleStore Articles, CompoundStore Compounds,
    Substrate.GrammarTriples.Store Grammar, SensePreferenceStore Preferences, NgramOracle Ngrams,
    SeenSources Seen, FactStrengthStore Strengths, Substrate.CodeGraph.Store? Code, Substrate.Bridge.Store? Bridge, ToolRegistry Tools,
    ToolSpecStore ToolSpecs, QuantityStore Quantities,
    InducedConstituentGrammar? ConstituentGrammar = null,
    ushort IngestEpoch = 2);

/// <summary>**CR-30** — short tag for a <see cref="SnapshotTier"/>.</summary>
public static class SnapshotTierExtensions
{
    /// <summary>
    /// Any tier value other than Nightly, including undefined enum values, falls back to the
    /// "hourly" tag, so adding a tier needs its own arm here or it will share the hourly label.
    /// </summary>
    public static string Tag(this SnapshotTier tier) => tier switch
    {
        SnapshotTier.Hourly  => "hourly",
        SnapshotTier.Nightly => "nightly",
        _                    => "hourly",
    };
}
