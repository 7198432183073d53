/*
 * Grants exclusive input access. AcquireAsync waits on a one-slot semaphore and returns a
 * disposable that frees the slot, so callers hold it with a using block. While SetRemoteControl
 * has the flag set, every acquisition fails at once.
 */
namespace Zaltaria.Core.Input;

public sealed class InputSerializer : IInputSerializer
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _remote;

    public bool RemoteControlActive => Volatile.Read(ref _remote) != 0;

    public void SetRemoteControl(bool active)
    {
        Volatile.Write(ref _remote, active ? 1 : 0);
    }

    public async Task<IDisposable> AcquireAsync(int timeoutMs, CancellationToken ct = default)
    {
        if (RemoteControlActive)
            throw new TimeoutException("input_busy");

        // A zero or negative timeout becomes 1 ms, so a value such as -1 never turns into an
        // unbounded wait on the semaphore.
        timeoutMs = Math.Max(1, timeoutMs);
        if (!await _lock.WaitAsync(timeoutMs, ct).ConfigureAwait(false))
            throw new TimeoutException("contention");

        return new Releaser(_lock);
    }

    private sealed class Releaser : IDisposable
    {
        private int _disposed;
        private SemaphoreSlim? _semaphore;

        public Releaser(SemaphoreSlim sem) => _semaphore = sem;

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so one acquisition releases the
            // semaphore only once and its count stays at most one.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _semaphore!.Release();
        }
    }
}
