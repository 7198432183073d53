namespace AlnoVio.Buffers;

/// <summary>
/// Work the engine does between transactions rather than inside them.
///
/// Checkpointing, background page writes and catalog reclamation had to run somewhere,
/// and putting them in front of a write is what made a small write pay for all of them
/// at once — a checkpoint writes every dirty page the pool holds regardless of how many
/// there are, because that is what bounds what recovery has to replay. None of them is
/// required for correctness (every one can fail or be skipped and the data is still
/// there), so they belong in the time between writes.
/// </summary>
public interface IMaintenanceTask
{
    string Name { get; }

    /// <summary>
    /// Does at most a bounded amount of work and says whether it did any.
    ///
    /// Reporting false is how a task turns the loop's backoff on — without it a task
    /// with nothing to do spins, which left an idle engine pinning a core.
    /// </summary>
    bool TryDoWork(long budgetMicroseconds);
}

/// <summary>
/// Runs maintenance tasks off the write path, yielding between them.
/// </summary>
public sealed class MaintenanceLoop : IAsyncDisposable
{
    /// <summary>How long a task may hold the thread before other work gets a turn.</summary>
    public const long BudgetMicroseconds = 5_000;

    /// <summary>
    /// The list is guarded by _gate. Tasks hands out a copy, so a pass runs without the lock, and a
    /// task added mid-pass joins on the next pass.
    /// </summary>
    private readonly List<IMaintenanceTask> _tasks = [];
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _stopping = new();
    private Thread? _thread;
    private readonly TimeSpan _idleDelay;
    private long _failures;

    public MaintenanceLoop(TimeSpan? idleDelay = null)
    {
        // By default an idle loop sleeps 20 ms between passes.
        _idleDelay = idleDelay ?? TimeSpan.FromMilliseconds(20);
    }

    public IReadOnlyList<IMaintenanceTask> Tasks
    {
        get
        {
            lock (_gate)
            {
                return _tasks.ToArray();
            }
        }
    }

    /// <summary>Tasks that have thrown. A task that keeps failing shows as a count that climbs.</summary>
    public long Failures => Interlocked.Read(ref _failures);

    /// <summary>The most recent failure, for a caller that wants to surface it.</summary>
    public Exception? LastFault { get; private set; }

    public bool IsRunning => _thread is { IsAlive: true };

    public void Add(IMaintenanceTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        lock (_gate)
        {
            _tasks.Add(task);
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_thread is not null)
            {
                return;
            }

            // As a background thread it does not keep the process alive, and below-normal priority
            // lets foreground threads win the core.
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "elvitia maintenance",
                Priority = ThreadPriority.BelowNormal
            };
            _thread.Start();
        }
    }

    /// <summary>One pass over every task, for callers that drive maintenance themselves.</summary>
    /// <returns>How many had something to do.</returns>
    public int RunOnce()
    {
        int active = 0;
        // Cancellation is checked only between passes, so a pass that has started still visits
        // every task.
        foreach (IMaintenanceTask task in Tasks)
        {
            // A task that throws must not take the loop with it — that would be the whole
            // maintenance system going down because one task hit a transient error. A task
            // that throws every time is counted and kept, so anyone holding the engine can
            // see a task that never succeeds.
            try
            {
                if (task.TryDoWork(BudgetMicroseconds))
                {
                    active++;
                }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _failures);
                LastFault = ex;
            }
        }

        return active;
    }

    private void Run()
    {
        while (!_stopping.IsCancellationRequested)
        {
            // The loop sleeps only when no task did anything. One task reporting work is enough to
            // run the next pass immediately.
            if (RunOnce() == 0)
            {
                // Waiting on the token's handle means disposal wakes a sleeping loop at once
                // rather than after the idle delay.
                _stopping.Token.WaitHandle.WaitOne(_idleDelay);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first wakes a sleeping thread, so the Join below is not left waiting out the
        // idle delay.
        await _stopping.CancelAsync().ConfigureAwait(false);

        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
            _thread = null;
        }

        // The wait is bounded to 5 seconds.
        // A thread still running after it keeps reading the token, so the source is left undisposed.
        if (thread?.Join(TimeSpan.FromSeconds(5)) ?? true)
        {
            _stopping.Dispose();
        }
    }
}
