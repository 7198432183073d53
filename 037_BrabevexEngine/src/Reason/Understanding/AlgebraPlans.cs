namespace Brabevex.Engine.Reason.Understanding;

#if BRABEVEX_REPEAT_COPY // repeat of base record QueryPlan; the built copy is Reason/Understanding/QueryPlan.cs
/// <summary>
/// The thin closed algebra over the
/// <a href="../UnderstandingQueryPlan.md">UnderstandingQueryPlan</a> spine.
///
/// This layer fixes the *execution algebra*: a small closed set of executable
/// plan forms with exhaustive dispatch.
/// </summary>
public abstract record QueryPlan
{
    /// <summary>Deterministic human-readable plan text, for the audit trace.</summary>
    public abstract string Describe();
}
#endif

/// <summary>
/// A difference between two resolved subjects, e.g.
/// "Netherlands vs Germany — who has more roster coverage?".
/// </summary>
public sealed record DifferencePlan(
    string SubjectA,
    string SubjectB,
    string DisplayA,
    string DisplayB) : QueryPlan
{
    /// <summary>
    /// Display names stay out of the text, so the trace depends only on the resolved subjects.
    /// </summary>
    public override string Describe() => $"difference({SubjectA}, {SubjectB})";
}

/// <summary>
/// A comparison of two subjects over one or more <c>Dimensions</c>, carrying the
/// <paramref name="Comparative"/> word that asked for it ("more", "most").
/// </summary>
public sealed record ComparePlan(
    string SubjectA,
    string SubjectB,
    string DisplayA,
    string DisplayB,
    string Comparative,
    IReadOnlyList<string> Dimensions,
    bool More) : QueryPlan
{
    /// <summary>
    /// Neither Dimensions nor More appear, so plans that differ only in those print the same text.
    /// </summary>
    public override string Describe() => $"compare({SubjectA}, {SubjectB}, {Comparative})";
}

/// <summary>
/// A typed arc projection from an anchor — "who leads France?",
/// "who scored against England?".
/// </summary>
public sealed record ProjectPlan(
    string Anchor,
    ProjectDirection Direction,
    string Selector,
    ProjectVia Via,
    string Display) : QueryPlan
{
    /// <summary>
    /// The arrow shows direction: "←" only for Reverse, "→" for every other value.
    /// </summary>
    public override string Describe() =>
        $"project({Anchor}, {(Direction == ProjectDirection.Reverse ? "←" : "→")}{Selector})";
}

/// <summary>
/// A leaf of the algebra read from the running environment, such as today's year.
/// </summary>
public sealed record EnvironmentPlan(EnvironmentInput Input) : QueryPlan
{
    public override string Describe() => Input == EnvironmentInput.TodayYear
        ? "env.todayYear"
        : "env";
}

/// <summary>
/// Add/subtract of two child plans, with an optional plausible range for the result.
/// </summary>
public sealed record ArithmeticPlan(
    QueryPlan Left,
    QueryPlan Right,
    ArithmeticOp Op,
    string Display,
    string Subject,
    (int Min, int Max)? PlausibleRange = null) : QueryPlan
{
    public override string Describe()
    {
        // An unlisted operator prints as "arith" rather than throwing.
        var opLabel = Op switch
        {
            ArithmeticOp.Subtract => "subtract",
            ArithmeticOp.Add => "add",
            _ => "arith",
        };
        // Children describe themselves recursively, so nested arithmetic prints as nested calls.
        return $"{opLabel}({Left.Describe()}, {Right.Describe()})";
    }
}

/// <summary>
/// The conjunction of several plans; two conjunctions are equal when their parts
/// are equal in order.
/// </summary>
public sealed record ConjoinPlan(IReadOnlyList<QueryPlan> Parts) : QueryPlan
{
    /// <summary>
    /// An empty conjunction prints as an empty string.
    /// </summary>
    public override string Describe() => string.Join(" ∧ ", Parts.Select(p => p.Describe()));

    /// <summary>
    /// Record equality on a list property compares references, so this override compares parts
    /// element by element in order instead; parts are compared with their own record equality.
    /// </summary>
    public bool Equals(ConjoinPlan? other) => other is not null && Parts.SequenceEqual(other.Parts);

    /// <summary>
    /// Must agree with Equals: folds each part's hash in order, so equal sequences hash alike and
    /// reordered parts usually differ. An empty list hashes to 0.
    /// </summary>
    public override int GetHashCode() => Parts.Aggregate(0, (h, p) => HashCode.Combine(h, p));
}
