namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// Config is zero, so an unset candidate kind is treated as a configuration candidate.
/// </summary>
public enum CoreLogicCandidateKind
{
    Config = 0,
    Assembly = 1,
    InProcessHook = 2,
}

#if BRABEVEX_REPEAT_COPY // repeat of enum CoreLogicVerdict; the built copy is Reason/Sandbox/CoreLogicScore.cs
/// <summary>
/// Error is kept apart from Rejected so a failure to evaluate is not counted as a losing score.
/// </summary>
public enum CoreLogicVerdict
{
    Passed = 0,
    Rejected = 1,
    Error = 2,
}
#endif

/// <summary>Loads a core-logic candidate from its spec.</summary>
public interface ICoreLogicCandidateLoader
{
    /// <summary>
    /// Loading and scoring are separate steps; Evaluate takes only a candidate that Load produced.
    /// </summary>
    CoreLogicLoadResult Load(CoreLogicCandidateSpec spec);
}

/// <summary>Scores a loaded core-logic candidate against a suite subset.</summary>
public interface ICoreLogicSandbox
{
    CoreLogicScore Evaluate(CoreLogicLoadedCandidate candidate, CoreLogicSuiteSubset suite, CoreLogicEvaluateOptions? options = null);
}
