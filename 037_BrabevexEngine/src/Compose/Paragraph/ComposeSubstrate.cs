namespace Brabevex.Engine.Compose.Paragraph;

using System.Numerics;
using System.Runtime.CompilerServices;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

/// <summary>
/// Shared compose-side helpers; the nested Context record carries the stores a compose pass reads
/// from.
/// </summary>
public static class ComposeSubstrate
{
    /// <summary>
    /// Hit-count threshold below which the substrate counts as thin; the comparison that reads it
    /// lives in other files.
    /// </summary>
    public const int ThinSubstrateHits = 50;

    /// <summary>
    /// The optional collaborators default to null, so callers that omit them get the base composer
    /// and Judge falls back to NgramOracle.
    /// </summary>
    public sealed record Context(
        Store Store,
        Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        NgramOracle NgramOracle,
        ILanguage Language,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null,
        INgramOracle? JudgeOracle = null,
        FactStrengthStore? FactStrengths = null,
        IWindowedCooccurrence? Windowed = null)
    {
        /// <summary>The unified-judge oracle, falling back to <see cref="NgramOracle"/> when
        /// no dedicated <see cref="JudgeOracle"/> was injected.</summary>
        internal INgramOracle Judge => JudgeOracle ?? NgramOracle;

        /// <summary>W2-D2 — build the <see cref="SubstrateSubjectQuery.Context"/> with the
        /// unified <see cref="Judge"/> and the loaded <see cref="FactStrengthStore"/>
        /// wired, so the fact re-rank consults the sharpened oracle.</summary>
        internal SubstrateSubjectQuery.Context AsComposerContext()
            => new(
                Store, Vocab, Compounds, Entities, Articles, NgramOracle, Language,
                VerifyOracle: null,
                // Bridging + fact-rank path: the windowed co-occurrence boost
                // sharpens the fact re-rank (W2-D2). Null is the bit-exact back-compat.
                JudgeOracle: Judge,
                FactStrengths: FactStrengths,
                Windowed: Windowed);
    }
}
