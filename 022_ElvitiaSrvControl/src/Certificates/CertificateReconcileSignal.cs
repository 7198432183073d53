namespace Elvitia.Srv.Control.Certificates;

/// <summary>
/// "Something changed, look at the certificates again": raised on every configuration publish,
/// waited on by the renewal loop and the mail-secrets reconciler. A request made while a
/// subscriber is busy is kept until its next wait.
/// </summary>
public sealed class CertificateReconcileSignal
{
    private readonly object _gate = new();
    private readonly List<Subscription> _subscribers = [];

    public void Request()
    {
        lock (_gate)
        {
            foreach (var subscriber in _subscribers) subscriber.Raise();
        }
    }

    public Subscription Subscribe()
    {
        var subscription = new Subscription(this);
        lock (_gate) _subscribers.Add(subscription);
        return subscription;
    }

    private void Remove(Subscription subscription)
    {
        lock (_gate) _subscribers.Remove(subscription);
    }

    public sealed class Subscription : IDisposable
    {
        private readonly CertificateReconcileSignal _owner;
        private readonly SemaphoreSlim _raised = new(0, 1);

        internal Subscription(CertificateReconcileSignal owner) => _owner = owner;

        internal void Raise()
        {
            if (_raised.CurrentCount == 0)
            {
                try { _raised.Release(); } catch (SemaphoreFullException) { }
            }
        }

        /// <summary>Returns when a request arrives or <paramref name="timeout"/> passes, whichever is first.</summary>
        public Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            _raised.WaitAsync(timeout, cancellationToken);

        public void Dispose()
        {
            _owner.Remove(this);
            _raised.Dispose();
        }
    }
}
