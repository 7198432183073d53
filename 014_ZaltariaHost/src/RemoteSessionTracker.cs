namespace Zaltaria.Host;

/// <summary>Counts live remote viewers of the desktop stream; Changed fires when the first joins or the last leaves.</summary>
public sealed class RemoteSessionTracker
{
    private int _viewers;

    public event Action<bool>? Changed;

    public bool IsRemoteConnected => Volatile.Read(ref _viewers) > 0;

    public void BeginViewer()
    {
        if (Interlocked.Increment(ref _viewers) == 1)
        {
            Changed?.Invoke(true);
        }
    }

    public void EndViewer()
    {
        if (Interlocked.Decrement(ref _viewers) == 0)
        {
            Changed?.Invoke(false);
        }
    }
}
