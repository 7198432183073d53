using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Records every process the node spawns, so that a node that is killed without running its
/// own shutdown path can still clean those processes up on the next start.
/// </summary>
/// <remarks>
/// A managed app site's process has to die with the node. Where the platform does not
/// guarantee that, this ledger is what removes the orphan on the next start.
/// </remarks>
public sealed class ChildProcessLedger
{
    /// <summary>
    /// How far apart two readings of the same process's start time may be and still be the
    /// same process.
    /// </summary>
    private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(1);

    private readonly Lock _gate = new();
    /// <summary>
    /// Holds this run's children by pid. It is read and written only under _gate.
    /// </summary>
    private readonly Dictionary<int, Entry> _live = new();

    public ChildProcessLedger(string path, ILogger logger)
    {
        Path = path;
        _logger = logger;
    }

    public string Path { get; }
    private readonly ILogger _logger;

    /// <summary>Records a process the node has started or adopted.</summary>
    public void Record(Process child, string siteId)
    {
        ArgumentNullException.ThrowIfNull(child);
        DateTime started;
        try
        {
            // StartTime throws for a process that has already exited or cannot be inspected. Such
            // a child is never recorded.
            started = child.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return;
        }

        lock (_gate)
        {
            _live[child.Id] = new Entry(child.Id, started, siteId);
            // Written under the lock, so concurrent calls never interleave file writes.
            Flush();
        }
    }

    /// <summary>Stops ledgering a process that has exited on its own.</summary>
    public void Forget(int pid)
    {
        lock (_gate)
        {
            // The file is rewritten only when the pid was actually recorded.
            if (_live.Remove(pid))
            {
                Flush();
            }
        }
    }

    /// <summary>
    /// Kills every process recorded by a previous run of this node that is still alive, then
    /// empties the ledger. Call once, before the launcher exists.
    /// </summary>
    /// <returns>How many such processes were killed.</returns>
    public int ReapPreviousGeneration()
    {
        lock (_gate)
        {
            var killed = 0;
            // Reads the file, so it sees entries left by the previous run, not this one's.
            foreach (var entry in Read())
            {
                if (Kill(entry))
                {
                    killed++;
                }
            }

            // Cleared whether or not each kill succeeded. A process that could not be killed is
            // not tried again.
            _live.Clear();
            try
            {
                File.Delete(Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not clear the child process ledger at {Path}.", Path);
            }

            return killed;
        }
    }

    /// <summary>
    /// Kills the process behind an entry, but only if it is still the process that entry
    /// describes. A pid that has been handed out again to something else must not be killed.
    /// </summary>
    private bool Kill(Entry entry)
    {
        Process process;
        try
        {
            // Throws ArgumentException when no process with that pid is running.
            process = Process.GetProcessById(entry.Pid);
        }
        catch (ArgumentException)
        {
            return false;
        }

        using (process)
        {
            DateTime started;
            try
            {
                started = process.StartTime.ToUniversalTime();
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                return false;
            }

            // Guards against pid reuse. Recorded 10:00:00.2 and read 10:00:00.9 differs by 0.7 s,
            // so it is the same process. Read 10:04:00.0, it is a different one.
            if ((started - entry.Started).Duration() > StartTimeTolerance)
            {
                _logger.LogDebug("Pid {Pid} is now held by a process started at {Started}, not the child of site {Site}; leaving it alone.",
                    entry.Pid, started, entry.SiteId);
                return false;
            }

            try
            {
                // The whole tree, so anything the app itself spawned goes too.
                process.Kill(entireProcessTree: true);
                _logger.LogInformation("Terminated orphaned pid {Pid} for site {Site}, left over from a previous run.", entry.Pid, entry.SiteId);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
            {
                _logger.LogWarning(ex, "Could not terminate orphaned pid {Pid} for site {Site}.", entry.Pid, entry.SiteId);
                return false;
            }
        }
    }

    private List<Entry> Read()
    {
        var entries = new List<Entry>();
        string[] lines;
        try
        {
            // A missing ledger means nothing to reap.
            lines = File.Exists(Path) ? File.ReadAllLines(Path) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read the child process ledger at {Path}.", Path);
            return entries;
        }

        foreach (var line in lines)
        {
            // One entry per line: pid, UTC ticks and site id, tab-separated. Malformed lines are
            // skipped.
            var fields = line.Split('\t');
            if (fields.Length == 3
                && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
                && long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
            {
                entries.Add(new Entry(pid, new DateTime(ticks, DateTimeKind.Utc), fields[2]));
            }
        }

        return entries;
    }

    private void Flush()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var entry in _live.Values)
        {
            builder.Append(entry.Pid.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(entry.Started.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(Printable(entry.SiteId)).Append('\n');
        }

        var temporary = Path + ".tmp";
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(temporary, builder.ToString());
            // Written to a temporary file then moved over the ledger, so a crash mid-write leaves
            // the previous ledger whole.
            File.Move(temporary, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory set stays current, and the next Flush rewrites the full contents.
            _logger.LogWarning(ex, "Could not update the child process ledger at {Path}.", Path);
        }
    }

    /// <summary>A site identifier is a tab-separated field, so it must not contain one.</summary>
    private static string Printable(string value)
    {
        // Stack space for ids up to 128 chars. Control characters such as tab or newline become
        // spaces, so "a\tb" is stored as "a b" and each line keeps exactly three fields.
        Span<char> buffer = value.Length <= 128 ? stackalloc char[value.Length] : new char[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            buffer[i] = char.IsControl(value[i]) ? ' ' : value[i];
        }

        return new string(buffer);
    }

    private readonly record struct Entry(int Pid, DateTime Started, string SiteId);
}
