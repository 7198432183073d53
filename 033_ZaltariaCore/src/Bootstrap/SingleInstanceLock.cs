/*
 * Stops a second host process that uses the same paths from running at the same time. On Windows
 * it claims a named mutex scoped by user name and channel, then writes the process id to the lock
 * file. On other systems it holds the lock file open with no sharing and writes the id into it.
 * Dispose releases whichever is held. While the lock is held, TryAcquire returns true again
 * without doing any work.
 */
using Zaltaria.Core.Config;

namespace Zaltaria.Core.Bootstrap;

public sealed class SingleInstanceLock : ISingleInstanceLock
{
    private readonly ZaltariaPaths _paths;
    private Mutex? _mutex;
    private FileStream? _fileLock;
    private bool _acquired;

    public SingleInstanceLock(ZaltariaPaths paths)
    {
        _paths = paths;
    }

    public bool TryAcquire(out string? failureMessage)
    {
        failureMessage = null;
        if (_acquired)
        {
            return true;
        }

        Directory.CreateDirectory(_paths.Root);

        if (OperatingSystem.IsWindows())
        {
            var user = Environment.UserName;
            var name = $@"Local\ZALTARIA.Host.{user}.{_paths.Channel}";
            _mutex = new Mutex(false, name, out var createdNew);
            try
            {
                // WaitOne(0) checks without blocking; an abandoned mutex, left by a process that
                // exited while holding it, is counted as acquired.
                _acquired = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                _acquired = true;
            }

            if (!_acquired)
            {
                failureMessage =
                    "ZALTARIA host already running (single-instance lock held). Stop the other process or service first.";
                _mutex.Dispose();
                _mutex = null;
                return false;
            }

            // On Windows the PID file is only informational, since the mutex is what excludes
            // other processes.
            WritePidFile();
            return true;
        }

        try
        {
            // The stream stays open in _fileLock until Dispose, and FileShare.None makes any
            // second open fail while it is held.
            _fileLock = new FileStream(
                _paths.InstanceLockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // Truncating first means a shorter id does not leave digits from an earlier, longer id
            // behind.
            _fileLock.SetLength(0);
            var pidBytes = System.Text.Encoding.UTF8.GetBytes(Environment.ProcessId.ToString());
            _fileLock.Write(pidBytes);
            _fileLock.Flush();
            _acquired = true;
            return true;
        }
        catch (IOException)
        {
            // An IOException on open is taken to mean that another process holds the file.
            failureMessage =
                "ZALTARIA host already running (single-instance lock held). Stop the other process or service first.";
            return false;
        }
    }

    private void WritePidFile()
    {
        try
        {
            File.WriteAllText(_paths.InstanceLockPath, Environment.ProcessId.ToString());
        }
        catch
        {
            // best-effort
        }
    }

    public void Dispose()
    {
        if (_mutex is not null)
        {
            if (_acquired)
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch
                {
                    // ignored
                }
            }

            _mutex.Dispose();
            _mutex = null;
        }

        _fileLock?.Dispose();
        _fileLock = null;
        // Clearing the flag lets a later TryAcquire claim the lock again.
        _acquired = false;
    }
}
