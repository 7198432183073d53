namespace Brabevex.Engine.Tracing;

/// <summary>
/// One inference the reasoner made: its mode, the premises it rested on with a citation for
/// each, the conclusion, and the rule that licensed the step.
/// </summary>
public sealed record InferenceRecord(
    ReasoningMode Mode,
    IReadOnlyList<string> Premises,
    IReadOnlyList<string> PremiseCitations,
    string Conclusion,
    string RuleLabel)
{
    /// <summary>One trace line: "Mode: premise; premise ⇒ conclusion [rule] (citations)".</summary>
    public string Describe()
    {
        var premises = Premises.Count == 0 ? "(no premises)" : string.Join("; ", Premises);
        var line = $"{Mode}: {premises} ⇒ {Conclusion}";
        if (!string.IsNullOrEmpty(RuleLabel)) line += $" [{RuleLabel}]";
        if (PremiseCitations.Count > 0) line += $" ({string.Join("; ", PremiseCitations)})";
        return line;
    }
}
