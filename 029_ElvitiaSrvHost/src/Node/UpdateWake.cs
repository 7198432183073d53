namespace Elvitia.Srv.Host.Node;

/// <summary>
/// A wake-up for the update prefetcher, fired when the lead announces a release. Without this a
/// node would sit the announcement out for up to its whole poll interval before it started staging.
/// </summary>
public sealed class UpdateWake
{
    /// <summary>
    /// A maximum count of 1 collapses any number of requests made before a wait into a single wake.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Asks the prefetcher to look now. Safe to call any number of times.</summary>
    public void Request()
    {
        try
        {
            // A release beyond the maximum count throws instead of queuing, which is what keeps
            // repeated requests to one pending wake.
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already asked for. One pending wake is all it needs.
        }
    }

    /// <summary>Waits for a wake-up, or for the timeout to elapse.</summary>
    public Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _signal.WaitAsync(timeout, cancellationToken);
}
