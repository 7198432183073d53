namespace Zaltaria.Core.Bootstrap;

/// <summary>
/// First-run setup: ensure the data directory exists, generate an admin token if none is stored,
/// and return its plaintext so the caller can print it once.
/// </summary>
public interface IHostBootstrap
{
    /// <summary>
    /// Callers must await this before reading AdminTokenPlaintextForFirstRun.
    /// </summary>
    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when an admin token was already stored, so it is printed only on the first run.
    /// </summary>
    string? AdminTokenPlaintextForFirstRun { get; }
}

/// <summary>
/// Disposing releases the lock for the next instance.
/// </summary>
public interface ISingleInstanceLock : IDisposable
{
    /// <summary>Attempt to acquire; returns false (and populates <paramref name="failureMessage"/>) if another instance owns it.</summary>
    bool TryAcquire(out string failureMessage);
}
