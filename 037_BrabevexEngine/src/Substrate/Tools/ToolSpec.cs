namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// One DRAFT-tool row — a descriptor of a tool the agent proposes to create to close a capability gap
/// (Tools.md §5.4 step 5, §5.5.3): "🧪 Drafting tool: <i>desired_effect</i>". The ability to author tools
/// is foundational (§5.5.4) — this record is the substrate's memory of a draft, NOT the tool itself; a
/// draft gets no authority until it's negotiation-approved into a <see cref="ToolEntry"/>
/// (<see cref="ToolSourceKind.UserApproved"/>, §5.5.3). The operator lists drafts via
/// <c>brabevex tools proposals</c>.
/// </summary>
public sealed record ToolSpec(
    string GapKind,
    string Subject,
    string DesiredEffect,
    IReadOnlyList<string> PatternRefs,
    int Hits);
