using System.Text.Json.Serialization;

namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// S-3232 — the typed I/O contract of a discovered tool, projected from its declared surface.
///
/// <para><b>Minimal + sound.</b> <c>ArgsSchema</c> is an opaque argument BRIEF, <c>ReadOnly</c> marks a
/// tool without mutation surface and <c>RequiresAccount</c> marks a tool that needs a tenant/account
/// context. Defaults are fail-safe: an unclassified tool is read-only and account-free.</para>
/// </summary>
public sealed record ToolContract
{
    /// <summary>The free-form argument BRIEF. It is catalog/model context, not a code-enforced
    /// invariant.</summary>
    public required string ArgsSchema { get; init; }

    /// <summary>True when the tool exposes no mutation — the tool is LIKELY read-only. Defaults to
    /// <c>true</c>.</summary>
    public bool ReadOnly { get; init; } = true;

    /// <summary>True when a live run REQUIRES a tenant/account context. Defaults to <c>false</c> until the
    /// tool surface declares an account binding.</summary>
    public bool RequiresAccount { get; init; }
}
