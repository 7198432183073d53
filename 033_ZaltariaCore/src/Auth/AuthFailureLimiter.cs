/*
 * Tracks recent authentication failures in a sliding time window, with a separate queue for the
 * agent plane and the admin plane. IsLimited and RecordFailure first drop timestamps older than
 * the window, then count or add one. Reset empties one plane, and a single lock guards both
 * queues.
 */
namespace Zaltaria.Core.Auth;

public sealed class AuthFailureLimiter
{
    private readonly object _gate = new();
    private readonly Queue<DateTimeOffset> _agentFailures = new();
    private readonly Queue<DateTimeOffset> _adminFailures = new();

    public bool IsLimited(Plane plane, int windowSeconds, int maxAttempts)
    {
        lock (_gate)
        {
            Prune(plane, windowSeconds);
            // With maxAttempts 5 and five failures still inside the window, this returns true.
            return QueueFor(plane).Count >= maxAttempts;
        }
    }

    public void RecordFailure(Plane plane, int windowSeconds)
    {
        lock (_gate)
        {
            Prune(plane, windowSeconds);
            QueueFor(plane).Enqueue(DateTimeOffset.UtcNow);
        }
    }

    public void Reset(Plane plane)
    {
        lock (_gate)
        {
            QueueFor(plane).Clear();
        }
    }

    private Queue<DateTimeOffset> QueueFor(Plane plane)
    {
        return plane == Plane.Agent ? _agentFailures : _adminFailures;
    }

    private void Prune(Plane plane, int windowSeconds)
    {
        // A window of zero or less seconds is treated as one second.
        var cutoff = DateTimeOffset.UtcNow.AddSeconds(-Math.Max(1, windowSeconds));
        var queue = QueueFor(plane);
        while (queue.Count > 0 && queue.Peek() < cutoff)
        {
            queue.Dequeue();
        }
    }

    public enum Plane
    {
        Agent,
        Admin
    }
}
