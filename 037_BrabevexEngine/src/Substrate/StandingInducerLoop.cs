namespace Brabevex.Engine.Substrate;

/// <summary>
/// Standing verify-then-adopt loop over induced relation signatures. Each tick re-induces the
/// signatures from the live store and re-solves the preserve set (questions the adopted rules
/// currently answer); the candidate rule set is adopted only when the preserve set is non-empty
/// and no preserved answer is lost or changed, otherwise the adopted set stays as it was (rolled
/// back). Ticks stop after <see cref="MaxTicks"/>.
/// </summary>
public sealed class StandingInducerLoop
{
    /// <summary>One question the adopted rules must keep answering: subject, goal type, answer.</summary>
    public sealed record Probe(string Subject, CoarseType Goal, string ExpectedAnswer);

    /// <summary>What a tick did; <see cref="Detail"/> says why a candidate was not adopted.</summary>
    public sealed record Outcome(bool Adopted, bool RolledBack, string Detail);

    private readonly IReadOnlyList<Probe> _preserve;
    private readonly int _maxLen;
    private int _ticks;

    public StandingInducerLoop(IReadOnlyList<Probe> preserve, int maxTicks = 8, int maxLen = 3)
    {
        ArgumentNullException.ThrowIfNull(preserve);
        _preserve = preserve;
        MaxTicks = maxTicks;
        _maxLen = maxLen;
    }

    public int MaxTicks { get; }

    /// <summary>The signature rules adopted so far (empty until a tick adopts).</summary>
    public IReadOnlyList<RelationSignatureInducer.Signature> AdoptedRules { get; private set; } =
        Array.Empty<RelationSignatureInducer.Signature>();

    public Outcome ReDeriveSignatures(EntityTyper.Context typer)
    {
        ArgumentNullException.ThrowIfNull(typer);
        if (_ticks >= MaxTicks) return new Outcome(false, false, "tick cap reached");
        _ticks++;
        if (_preserve.Count == 0) return new Outcome(false, false, "empty preserve set");

        var candidate = RelationSignatureInducer.Induce(typer);
        var planner = new TypedChainPlanner.Context(typer, candidate);
        foreach (var probe in _preserve)
        {
            var solution = TypedChainPlanner.Solve(planner, probe.Subject, probe.Goal, _maxLen);
            if (!solution.Verified || !string.Equals(solution.Answer, probe.ExpectedAnswer, StringComparison.OrdinalIgnoreCase))
                return new Outcome(false, true,
                    $"regression on \"{probe.Subject}\": expected \"{probe.ExpectedAnswer}\", got \"{solution.Answer}\"");
        }
        AdoptedRules = candidate;
        return new Outcome(true, false, $"{candidate.Count} rule(s) kept all {_preserve.Count} preserved answer(s)");
    }
}
