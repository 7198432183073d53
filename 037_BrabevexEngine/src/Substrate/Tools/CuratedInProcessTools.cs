namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// S-3232 — the curated set of <see cref="ToolHandlerKind.InProcess"/> tools the engine provides.
/// The set is NOT a knob: a catalog entry earns <c>InProcess</c> ONLY when this collection ratifies its
/// <c>ToolId</c>, i.e. there is a code-resident handler for it (<see cref="HasHandler"/>).
///
/// <para>The trust boundary stays sound: the catalog declares WHICH kind a tool is, but a tool may take the
/// in-process path only when the curated collection ratifies it, so a contract can never grant in-process
/// execution by naming itself. Collection-driven, zero mined literals (the ids are the engine's own curated
/// tool surface).</para>
/// </summary>
public static class CuratedInProcessTools
{
    public const string GapsExport = "brabevex gaps export";

    public const string ToolsProposals = "brabevex tools proposals";

    /// <summary>The member ids, compared case-insensitively.</summary>
    private static readonly HashSet<string> Ids = new(StringComparer.OrdinalIgnoreCase)
    {
        GapsExport,
        ToolsProposals,
    };

    /// <summary>True iff <paramref name="toolId"/> is a tool the engine PROVIDES an in-process implementation
    /// for. The catalog admits a tool as <see cref="ToolHandlerKind.InProcess"/> only when this holds.</summary>
    public static bool HasHandler(string toolId) => !string.IsNullOrEmpty(toolId) && Ids.Contains(toolId);

    /// <summary>Prefers the in-process path for a READ-ONLY engine tool the handler collection covers
    /// (S-3177 / S-3296 policy, admitted at CATALOG-BUILD time by S-3298): when a tool is
    /// <see cref="ToolContract.ReadOnly"/> AND has an in-process handler, it runs
    /// <c>InProcess</c> (no broker hop); otherwise the entry is unchanged. Collection-driven (read-only AND
    /// handled) — no id special-case, and never reached by a non-read-only or unhandled tool.</summary>
    public static ToolEntry PreferHandler(ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Both conditions are needed: a handled tool that is not read-only keeps its declared
        // kind, and so does a read-only tool with no handler.
        return entry.Contract.ReadOnly && HasHandler(entry.ToolId)
            ? entry with { HandlerKind = ToolHandlerKind.InProcess }
            : entry;
    }
}
