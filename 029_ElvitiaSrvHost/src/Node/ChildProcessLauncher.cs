using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Starts the processes that back each site's workload, off the host's main thread, and holds
/// each one for as long as the node is alive.
/// </summary>
public sealed class ChildProcessLauncher : IDisposable
{
    private readonly IChildProcessGuard _guard;
    private readonly ChildProcessLedger _ledger;
    private readonly Func<ProcessStartInfo, Process> _spawn;
    private readonly Thread _thread;
    /// <summary>
    /// Work items run in the order they were queued.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private int _disposed;

    public ChildProcessLauncher(ChildProcessLedger ledger, ILogger<ChildProcessLauncher> logger,
        IChildProcessGuard? guard = null, Func<ProcessStartInfo, Process>? spawn = null)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(logger);
        _ledger = ledger;
        _guard = guard ?? ChildProcessGuard.ForThisPlatform(logger);
        // Process.Start can return null. It is turned into an exception so callers always get a
        // process or a fault.
        _spawn = spawn ?? (start => Process.Start(start) ?? throw new InvalidOperationException("Process.Start returned null."));
        // Every spawn happens on this one thread. As a background thread it never keeps the host
        // process alive.
        _thread = new Thread(Run) { Name = "srv-child-launcher", IsBackground = true };
        _thread.Start();
        logger.LogInformation("Managed app children are held by: {Guard}.", _guard.Description);
    }

    public int LauncherThreadId => _thread.ManagedThreadId;

    /// <summary>
    /// Starts a process and returns once it is running. Throws if it could not be started
    /// or could not be adopted by the node's guard: a child outside the guard would outlive
    /// a killed node.
    /// </summary>
    public Task<Process> StartAsync(ProcessStartInfo start, string siteId)
    {
        ArgumentNullException.ThrowIfNull(start);
        // Continuations run asynchronously, so an awaiter's code never runs on the launcher thread
        // and holds up later starts.
        var started = new TaskCompletionSource<Process>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Add throws InvalidOperationException once CompleteAdding has been called, which is
            // mapped to a shutdown error below.
            _queue.Add(() =>
            {
                try
                {
                    // Recording comes before Register, so if adoption throws, the pid is still in
                    // the ledger and gets reaped on the next start.
                    _guard.Prepare(start);
                    var process = _spawn(start);
                    _ledger.Record(process, siteId);
                    _guard.Register(process);
                    started.SetResult(process);
                }
                catch (Exception ex)
                {
                    // Any failure faults the caller's task instead of ending the launcher thread.
                    started.SetException(ex);
                }
            });
        }
        catch (InvalidOperationException)
        {
            started.TrySetException(new InvalidOperationException("The node is shutting down."));
        }

        return started.Task;
    }

    /// <summary>Stops ledgering a child that has exited, so its pid is no longer treated as ours.</summary>
    public void Forget(int pid) => _ledger.Forget(pid);

    public void Dispose()
    {
        // Only the first call disposes anything.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _queue.CompleteAdding();
        // Waits at most 5 seconds for queued starts. The guard and queue are disposed even if the
        // thread is still running.
        _thread.Join(TimeSpan.FromSeconds(5));
        _guard.Dispose();
        _queue.Dispose();
    }

    private void Run()
    {
        // The loop ends once adding is complete and the queue is drained. A queue disposed after
        // the join timeout ends it too.
        try
        {
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                work();
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
