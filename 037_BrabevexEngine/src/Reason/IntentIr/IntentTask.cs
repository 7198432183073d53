using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// The reasoning surface: a reasoning task expressed at the stable <i>task</i> level (the query being reasoned about: a
/// describe, a holds, a count, a naming, a projection, a comparison, a difference, a conjunction) and not at the
/// <i>representation</i> level that produced it. It is the IR of <em>what is being asked</em>, independent of the surface
/// language the question came in. Its lowering (<see cref="ToQueryPlan"/>) produces the <see cref="QueryPlan"/> the
/// existing Answerer computes. Nested variants.
/// </summary>
public abstract record IntentTask
{
    /// <summary>Render this reasoning task as a short, language-neutral description.</summary>
    public abstract string Describe();

    /// <summary>LOWER this task to the QueryPlan the existing Answerer answers — the engine's single lowering endpoint for
    /// the tasks.</summary>
    public abstract QueryPlan ToQueryPlan();

    // DescribeTask(Subject, Display) — a description of a known entity
    public sealed record DescribeTask(string Subject, string Display) : IntentTask
    {
        /// <summary>Describe: a known entity.</summary>
        public override string Describe() => $"describe({Subject})";

        /// <summary>LOWERS to <see cref="DescribePlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new DescribePlan(Subject, Display);
    }

    // HoldsTask(Subject, Property, Display, Negated, SubjectPlural) — quality: "Is The Doctor intelligent?"
    public sealed record HoldsTask(string Subject, string Property, string Display, bool Negated = false,
        bool SubjectPlural = false) : IntentTask
    {
        /// <inheritdoc />
        public override string Describe() => $"holds({Subject}, {Property}{(Negated ? ", negated" : "")})";

        /// <summary>LOWERS to <see cref="HoldsPlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new HoldsPlan(Subject, Property, Display, Negated, SubjectPlural);
    }

    /// <summary>Cardinality of a set: "How many Time Lords are there?"</summary>
    public sealed record CountTask(SetExpr Set) : IntentTask
    {
        /// <inheritdoc />
        public override string Describe() => $"count({Set.Describe()})";

        /// <summary>LOWERS to <see cref="CountPlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new CountPlan(Set);
    }

    /// <summary>Identity/naming over a set: "Who are the Time Lords?" — names the members of a known set.</summary>
    public sealed record NameTask(SetExpr Set, bool Plural) : IntentTask
    {
        /// <summary>Name: identity/naming (the *who?* over a set).</summary>
        public override string Describe() => $"name({Set.Describe()})";

        /// <summary>LOWERS to <see cref="NamePlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new NamePlan(Set, Plural);
    }

    /// <summary>
    /// Projection task: <c>project(Anchor, ←/→Selector)</c>, in/out over a single-relation dependency ("Whose?", "What of?").
    /// </summary>
    /// <remarks>
    /// Nested variant (Anchor, Direction, Selector, Via, Display).
    /// </remarks>
    public sealed record ProjectTask(string Anchor, ProjectDirection Direction, string Selector,
        ProjectVia Via, string Display) : IntentTask
    {
        /// <summary>Project: in/out over a single-relation dependency.</summary>
        public override string Describe() => $"project({Anchor}, {(Direction == ProjectDirection.Reverse ? "←" : "→")}{Selector})";

        /// <summary>LOWERS to <see cref="ProjectPlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new ProjectPlan(Anchor, Direction, Selector, Via, Display);
    }

    /// <summary>Comparison task: two sides compared by a comparative adjective ("Who is more intelligent?"), over one or
    /// more dimensions; see <see cref="ComparePlan"/> for how it is answered.
    /// </summary>
    /// <remarks>Nested variant (SubjectA, SubjectB, DisplayA, DisplayB, Comparative, Dimensions, More).</remarks>
    public sealed record CompareTask(string SubjectA, string SubjectB, string DisplayA, string DisplayB,
        string Comparative, IReadOnlyList<string> Dimensions, bool More) : IntentTask
    {
        /// <summary>Compare: relational-copulative disclosure with a comparative adjective.</summary>
        public override string Describe() => $"compare({SubjectA}, {SubjectB}, {Comparative})";

        /// <summary>LOWERS to <see cref="ComparePlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new ComparePlan(SubjectA, SubjectB, DisplayA, DisplayB, Comparative, Dimensions, More);
    }

    /// <summary>Difference task ("What is the difference between X and Y?"). The two sides are
    /// <see cref="SubjectA"/>/<see cref="SubjectB"/>; <see cref="DisplayA"/>/<see cref="DisplayB"/> are the preserved
    /// surface phrasings.
    /// </summary>
    /// <remarks>Nested variant (SubjectA, SubjectB, DisplayA, DisplayB).</remarks>
    public sealed record DifferenceTask(string SubjectA, string SubjectB, string DisplayA, string DisplayB) : IntentTask
    {
        /// <summary>Difference: what distinguishes the two sides.</summary>
        public override string Describe() => $"difference({SubjectA}, {SubjectB})";

        /// <summary>LOWERS to <see cref="DifferencePlan"/>.</summary>
        public override QueryPlan ToQueryPlan() => new DifferencePlan(SubjectA, SubjectB, DisplayA, DisplayB);
    }

    // ConjoinTask(IReadOnlyList<IntentTask>) — a conjunction ("... and ...")
    /// <summary>A conjunction of reasoning tasks ("X and Y").</summary>
    public sealed record ConjoinTask(IReadOnlyList<IntentTask> Parts) : IntentTask
    {
        /// <summary>Conjoin of described parts.</summary>
        public override string Describe() => string.Join(" ∧ ", Parts.Select(p => p.Describe()));

        /// <summary>LOWERS each conjunct to its plan and collects the non-null ones: two or more become a
        /// <see cref="ConjoinPlan"/>; a single one lowers to ITSELF; none resolved → null.</summary>
        public override QueryPlan? ToQueryPlan()
        {
            // Capacity is Parts.Count because at most one plan is kept per conjunct; conjuncts
            // that lower to null are dropped, so the final count can be smaller. An empty Parts
            // list gives zero plans and ends up as null.
            var resolved = new List<QueryPlan>(Parts.Count);
            foreach (var p in Parts)
            {
                // Lowering can yield null, because a nested ConjoinTask returns null when none of
                // its own parts resolve. The property pattern skips those, so one conjunct that
                // fails to lower never drops the whole conjunction. For example, three parts where
                // one lowers to null leave two plans and still form a ConjoinPlan.
                if (p.ToQueryPlan() is { } qp)
                {
                    // Resolved plans stay in the order of Parts, so the ConjoinPlan lists its
                    // conjuncts in the order the question gave them.
                    resolved.Add(qp);
                }
            }
            // With zero resolved plans the result is null, so callers of a conjunction must handle
            // a null plan. With exactly one, that plan is returned unwrapped, so a conjunction
            // that reduces to one part answers exactly as that part would alone, with no
            // single-item ConjoinPlan. Two or more are wrapped together. A nested ConjoinTask that
            // resolves to a ConjoinPlan is added as one item here and is not flattened into this
            // list.
            return resolved.Count switch
            {
                0 => null,
                1 => resolved[0],
                _ => new ConjoinPlan(resolved),
            };
        }
    }

    // ResidualTask(QueryPlan) — a task carried directly as the plan it lowers to.
    /// <summary>A reasoning task that wraps an already-built query plan.</summary>
    public sealed record ResidualTask(QueryPlan Plan) : IntentTask
    {
        /// <summary>Describe the wrapped plan.</summary>
        public override string Describe() => Plan.Describe();

        /// <summary>
        /// LOWERS to the WRAPPED plan.
        /// </summary>
        public override QueryPlan ToQueryPlan() => Plan;
    }
}
