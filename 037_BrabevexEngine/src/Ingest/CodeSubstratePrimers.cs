using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.Tools;

namespace Brabevex.Engine.Ingest;

/// <summary>The code-substrate primers as one bootstrap tier: BrabevexBridgePrimer provides the
/// executable membrane; BrabevexArchitecturePrimer provides the semantic/causal layer. Bridge depends
/// on code nodes/calls and tool registry.</summary>
public static class CodeSubstratePrimers
{
    /// <summary>
    /// Arguments are null-checked here as well as inside the primers, so a missing store fails
    /// before anything is seeded.
    /// </summary>
    public static IngestOutcome SeedAll(
        ArticleIngester.ResearchContext ctx,
        Substrate.Bridge.Store bridge,
        Substrate.CodeGraph.Store code,
        ToolRegistry tools,
        ulong fetchedAt)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(tools);

        // The bridge primer runs first because it relies on code nodes, calls and tools already
        // present.
        var bridgeOutcome = BrabevexBridgePrimer.Seed(ctx, bridge, code, tools, fetchedAt);
        // A bridge rejection skips the architecture primer entirely.
        if (bridgeOutcome is IngestOutcome.Rejected) return bridgeOutcome;

        return BrabevexArchitecturePrimer.Seed(ctx, fetchedAt);
    }
}
