using System.Collections.Generic;

namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>One checklist line: a named condition and whether it passed.</summary>
public sealed record CoreLogicPromoteGateItem(string Id, bool Passed, string Detail);

/// <summary>
/// Result of the <c>promote gate</c>: whether a manual promote would even be considered,
/// the stable checklist, and a deterministic status.
/// </summary>
public sealed record CoreLogicPromoteGateResult(
    bool Allowed,
    bool HonestyGreen,
    bool SuitePassed,
    IReadOnlyList<CoreLogicPromoteGateItem> Checklist,
    string Status,
    string Detail)
{
    /// <summary><c>true</c> when auto/manual promote must not proceed for this candidate.</summary>
    public bool BlocksAutoPromote => !Allowed;
}
