/*
 * Holds the executor's shared constants, the Context record and the TopicGroup record. Context
 * bundles the stores and services a plan run reads, and its As…Context methods project subsets of
 * them into the narrower context types each collaborator takes. Optional members default to null,
 * which turns off research, store rebuilds, gap recording, coordinate computes and quantity-store
 * lookups.
 */
using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

public static partial class PlanExecutor
{
    /// <summary>
    /// The minimum source reliability that counts. It is checked against article reliability in
    /// ranking and scanning, against quantity-store entries, and as the passage composers' minimum.
    /// </summary>
    private const byte ReliabilityFloor = 80;
    /// <summary>
    /// Qualifier tokens that start with this prefix are causal role tokens. The prefix is stripped
    /// before use, and all other tokens are treated as values.
    /// </summary>
    private const string CausalRolePrefix = "\u0001causal:";

    /// <summary>Working-memory slot for 1-based plan step N → <c>step1</c>, <c>step2</c>, …</summary>
    public static string StepSlotName(int stepNumber) =>
        string.Create(CultureInfo.InvariantCulture, $"step{stepNumber}");

    /// <summary>
    /// All substrate-side collaborators the plan executor reads from, bundled into a single record
    /// and threaded into the executor.
    /// </summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        Substrate.GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        IComposeRunner ComposeRunner,
        Brabevex.Engine.Compose.Paragraph.CausalPassageComposer.IArticleRawSentences RawSentences,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null,
        CapabilityGapStore? CapabilityGaps = null,
        ToolSpecStore? ToolSpecs = null,
        Substrate.CodeGraph.Store? Code = null,
        Substrate.Bridge.Store? Bridge = null,
        IComputeGapFiller? ComputeGap = null,
        QuantityStore? QuantityFacts = null,
        WorkingMemoryScratch? Scratch = null,
        ReasonAudience Audience = ReasonAudience.User)
    {
        /// <summary>
        /// The subject-gather view leaves out the language and the raw-sentence source.
        /// </summary>
        internal SubjectGather.Context AsSubjectGatherContext() =>
            new(GrammarTriples, Vocab, Compounds, Entities, Articles, NgramOracle);

        /// <summary>
        /// The causal passage view is the only projection that carries the raw-sentence source,
        /// which the passage composers read article text through.
        /// </summary>
        internal CausalPassageComposer.Context AsCausalContext() =>
            new(Vocab, Compounds, Entities, Articles, NgramOracle, Language, RawSentences);

        internal CausalReasoner.Context AsCausalChainContext() =>
            new(GrammarTriples, Vocab, Compounds, Entities, Articles, NgramOracle, Language);

        internal ArticleResolver.Context AsArticleResolverContext() =>
            new(Vocab, Compounds, Entities, Articles, NgramOracle, Language);

        /// <summary>
        /// The gate view also carries the researcher and maintenance hooks, so the gates can
        /// research missing topics and rebuild stores.
        /// </summary>
        internal SubstrateGate.Context AsGateContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle,
                AutoResearcher, Maintenance);
    }

    /// <summary>
    /// A group of topic tokens searched together when gathering a quantity, optionally with
    /// words a sentence must mention to count.
    /// </summary>
    private sealed record TopicGroup(
        IReadOnlyList<string> Topics,
        IReadOnlyList<string>? MustMention = null);
}
