namespace FenbeTix.Core;

/// <summary>
/// Thrown when an issue number is already used in the repo.
/// </summary>
public class DuplicateNumberException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException so callers catching that type also catch duplicates.
    /// </summary>
    public DuplicateNumberException(string message) : base(message)
    {
    }
}
