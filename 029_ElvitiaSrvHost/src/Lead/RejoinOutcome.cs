namespace Elvitia.Srv.Host.Lead;

/// <summary>What <see cref="RolloutPlanner.WaitForRejoinAsync"/> saw of a node told to update.</summary>
public enum RejoinOutcome
{
    Rejoined,
    SwapNeverStarted,
    TimedOut,
}
