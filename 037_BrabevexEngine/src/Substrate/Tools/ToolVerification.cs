namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// Readonly-chain verification metadata for a PRE-TRUSTED builtin handler (Tools.md §2.2 readonly rule,
/// Tools.md §5.5.3). Attached to <see cref="ToolEntry"/>'s <c>Verification</c> initialiser — null on
/// tool rows that still need to be attested; present on shipping readonly builtins so the replay path
/// has a verification surface (Tools.md §5.3).
/// </summary>
public sealed record ToolVerification
{
    /// <summary>
    /// Timestamp of the most recent passing test run against the shipping commit, in unix seconds.
    /// Zero means no test run has been recorded — callers MUST treat this as "negative signal,
    /// not affirmative" (doc/5.TOOLS.md §5.5.3), so the registry-check path never invents a pass.
    /// </summary>
    public ulong LastTestPassUnix { get; init; }

    /// <summary>The commit hash at which the last green test run was recorded, or null if untracked.</summary>
    public string? CommitHash { get; init; }
}
