using System.Collections.Concurrent;
using System.Diagnostics;

namespace Elvitia.Srv.Host.Node;

/// <summary>Holds the node's child processes so none outlives the node.</summary>
public interface IChildProcessGuard : IDisposable
{
    /// <summary>Says, for the log, how children are held.</summary>
    string Description { get; }

    /// <summary>Adjusts a start before it runs.</summary>
    void Prepare(ProcessStartInfo start);

    /// <summary>Adopts a started child.</summary>
    void Register(Process process);
}

/// <summary>
/// Keeps every adopted child and ends its whole process tree when the node stops: on dispose
/// (host shutdown) and on process exit. A child left by a killed node is reaped on the next start
/// by <see cref="ChildProcessLedger.ReapPreviousGeneration"/>.
/// </summary>
public sealed class ChildProcessGuard : IChildProcessGuard
{
    private readonly ConcurrentDictionary<int, Process> _children = new();
    private readonly ILogger _logger;
    private int _disposed;

    private ChildProcessGuard(ILogger logger)
    {
        _logger = logger;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    public static IChildProcessGuard ForThisPlatform(ILogger logger) => new ChildProcessGuard(logger);

    public string Description => "the node's child list, ended with the node (ledger reaps after a crash)";

    public void Prepare(ProcessStartInfo start)
    {
        // A child must not inherit a console it could hold open after the node has gone.
        start.UseShellExecute = false;
    }

    public void Register(Process process)
    {
        _children[process.Id] = process;
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => _children.TryRemove(process.Id, out _);
    }

    private void OnProcessExit(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        foreach (var (pid, process) in _children)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                _logger.LogDebug("Child {Pid} was already gone: {Message}", pid, ex.Message);
            }
        }
        _children.Clear();
    }
}
