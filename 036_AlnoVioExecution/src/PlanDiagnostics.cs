namespace AlnoVio.Execution;

/// <summary>Collects, once each, the reasons an access path was not taken.</summary>
public sealed class PlanDiagnostics
{
    public IReadOnlyList<string> Rejections => _rejections;

    public void Reject(string reason)
    {
        // Null, empty or whitespace-only reasons throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // Drops exact ordinal duplicates and keeps first-report order.
        if (!_rejections.Contains(reason)) _rejections.Add(reason);
    }

    private readonly List<string> _rejections = new();
}
