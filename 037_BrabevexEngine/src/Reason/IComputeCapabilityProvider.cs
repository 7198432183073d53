namespace Brabevex.Engine.Reason;

/// <summary>Answers a question by computation, or returns null when it cannot.</summary>
public interface IComputeCapabilityProvider
{
    /// <summary>
    /// Null means no answer; callers must treat null as a pass and not as an empty answer.
    /// </summary>
    string? TryAnswer(string question);
}
