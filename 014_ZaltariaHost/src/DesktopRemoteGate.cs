using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Policy;

namespace Zaltaria.Host;

/// <summary>
/// Operator switches for remote desktop, kept in the policy's DesktopRemote section. Pausing or
/// disabling cancels <see cref="AbortToken" />, so running streams stop.
/// </summary>
public sealed class DesktopRemoteGate
{
    private readonly IPolicyStore _policy;
    private readonly object _gate = new();
    private CancellationTokenSource _abort = new();

    public DesktopRemoteGate(IPolicyStore policy)
    {
        _policy = policy;
    }

    /// <summary>
    /// A missing section reads as defaults but is only stored once an Update runs.
    /// </summary>
    private DesktopRemoteSettings Current => _policy.Current.DesktopRemote ?? new DesktopRemoteSettings();

    public bool IsEnabled => Current.Enabled;
    public bool IsPaused => Current.Paused;
    public bool AllowAgents => Current.AllowAgents;
    public bool AgentFullControl => Current.AgentFullControl;

    public CancellationToken AbortToken
    {
        // Tokens taken before an Abort are cancelled by it; tokens taken after it belong to the
        // new source.
        get { lock (_gate) { return _abort.Token; } }
    }

    public void SetPaused(bool paused)
    {
        Update(d => d.Paused = paused);
        // Only pausing aborts; unpausing leaves the current token as it is.
        if (paused)
        {
            Abort();
        }
    }

    public void SetAllowAgents(bool allow) => Update(d => d.AllowAgents = allow);

    public void SetAgentFullControl(bool fullControl) => Update(d => d.AgentFullControl = fullControl);

    private void Update(Action<DesktopRemoteSettings> change)
    {
        lock (_gate)
        {
            var doc = _policy.Current;
            doc.DesktopRemote ??= new DesktopRemoteSettings();
            change(doc.DesktopRemote);
            _policy.Save(doc);
        }
    }

    private void Abort()
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            old = _abort;
            _abort = new CancellationTokenSource();
        }
        // Cancel runs after the swap and outside the lock, so new callers already get the fresh
        // token while old callbacks run.
        old.Cancel();
        old.Dispose();
    }
}
