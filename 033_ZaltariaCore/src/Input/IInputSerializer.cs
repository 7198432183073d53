namespace Zaltaria.Core.Input;

/// <summary>
/// Process-wide mutex around input emission. Guarantees that two
/// agents (or two SDK tasks) cannot interleave fine-grained key events, which would corrupt the
/// compositional key state. Every platform adapter that emits OS input MUST take this lock for the
/// duration of the low-level send.
/// </summary>
public interface IInputSerializer
{
    /// <summary>
    /// Acquire the process-wide input mutex with the given timeout. Returns an <see cref="IDisposable"/>
    /// that releases the mutex.
    /// </summary>
    Task<IDisposable> AcquireAsync(int timeoutMs, CancellationToken ct = default);

    /// <summary>Set while a remote-control action is running.</summary>
    bool RemoteControlActive { get; }

    /// <summary>
    /// Toggles RemoteControlActive; it is separate from the mutex and does not take it.
    /// </summary>
    void SetRemoteControl(bool active);
}
