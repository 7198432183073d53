namespace Elvitia.Srv.Control.Updates;

/// <summary>Wakes the update loops when a new release lands in the cache.</summary>
public sealed class UpdatePulse
{
    private readonly SemaphoreSlim _raised = new(0, 1);

    public void Raise()
    {
        if (_raised.CurrentCount == 0)
        {
            try { _raised.Release(); } catch (SemaphoreFullException) { }
        }
    }

    /// <summary>Returns when raised or after <paramref name="timeout"/>.</summary>
    public Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _raised.WaitAsync(timeout, cancellationToken);
}
