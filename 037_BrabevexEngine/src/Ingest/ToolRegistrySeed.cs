/*
 * Registers seven fixed tool entries and, for each one, records an Invokes fact in the code store
 * from the tool id to its handler symbol, so every registry row has a matching code edge. Register
 * does both writes, registry first, so the two stores are filled in pairs in the order Seed lists
 * the tools. BrabevexBridgePrimer.Seed calls this after its prose ingest succeeds.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.CodeGraph;
using Brabevex.Engine.Substrate.Tools;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated tool registry entries, each paired with a CLI invoke edge recorded in the
/// code store. Every row carries <c>SourceKind=Curated</c>.
/// </summary>
public static class ToolRegistrySeed
{
    /// <summary>
    /// Written as the SourceFile of every invoke fact this class records.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/brabevex-tools-v1";

    /// <summary>
    /// A fixed Unix-seconds value rather than the current time, stamped on every entry together
    /// with the commit hash "curated", so reseeding writes identical verification data.
    /// </summary>
    private const ulong VerifiedAt = 1_717_200_000UL;

    public static void Seed(ToolRegistry registry, Store code)
    {
        // Both checks run before any registration, so a null argument leaves both stores
        // unwritten.
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(code);

        // readOnly is false for the bootstrap seed, causal seed and code ingest entries, and true
        // for the other four.
        Register(
            registry,
            code,
            "brabevex bootstrap seed",
            "Bootstrap seed",
            "SeedBootstrapCommand",
            argsSchema: "--state <dir>",
            readOnly: false);

        Register(
            registry,
            code,
            "brabevex causal seed",
            "Causal seed",
            "SeedCausalCommand",
            argsSchema: "--state <dir>",
            readOnly: false);

        Register(
            registry,
            code,
            "brabevex respond",
            "Respond",
            "RespondCommand",
            argsSchema: "\"<prompt>\"",
            readOnly: true);

        Register(
            registry,
            code,
            "brabevex code ingest",
            "Code ingest",
            "CodeIngestCommand",
            argsSchema: "--state <dir> [--root path]",
            readOnly: false);

        Register(
            registry,
            code,
            "brabevex brain export",
            "Brain export",
            "BrainExportCommand",
            argsSchema: "<file> --state <dir>",
            readOnly: true);

        // Gaps export and tools proposals take no arguments, shown by the empty schema, and use
        // the InProcess handler kind. The other five fall back to the Cli default.
        Register(
            registry,
            code,
            "brabevex gaps export",
            "Gaps export",
            "GapsExportCommand",
            argsSchema: string.Empty,
            readOnly: true,
            handlerKind: ToolHandlerKind.InProcess);

        Register(
            registry,
            code,
            "brabevex tools proposals",
            "Tool proposals",
            "ToolsProposalsCommand",
            argsSchema: string.Empty,
            readOnly: true,
            handlerKind: ToolHandlerKind.InProcess);
    }

    private static void Register(
        ToolRegistry registry,
        Store code,
        string toolId,
        string displayName,
        string codeSymbol,
        string argsSchema,
        bool readOnly,
        ToolHandlerKind handlerKind = ToolHandlerKind.Cli)
    {
        registry.Register(new ToolEntry
        {
            ToolId = toolId,
            DisplayName = displayName,
            HandlerKind = handlerKind,
            Contract = new ToolContract
            {
                ArgsSchema = argsSchema,
                ReadOnly = readOnly,
            },
            CodeSymbol = codeSymbol,
            Verification = new ToolVerification
            {
                LastTestPassUnix = VerifiedAt,
                CommitHash = "curated",
            },
            SourceKind = ToolSourceKind.Curated,
        });

        // Subject is the tool id, which is the full command string, the same form
        // BrabevexBridgePrimer uses for its Invokes facts.
        code.Record(new CodeFact
        {
            Subject = toolId,
            Relation = CodeRelation.Invokes,
            Object = codeSymbol,
            SourceFile = SourceUrl,
            StartLine = 1,
            EndLine = 1,
            SourceKind = CodeSourceKind.Curated,
        });
    }
}
