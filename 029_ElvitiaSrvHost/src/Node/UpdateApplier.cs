using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Control;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Lays a published release's bytes on disk and swaps the running binaries for them. The lead
/// published the release; this is how a node gets there.
/// </summary>
public sealed class UpdateApplier : IUpdateApplier
{
    private readonly SrvOptions _options;
    private readonly ILogger<UpdateApplier> _logger;
    private readonly AlnoVioSiteHandler? _ddbSites;

    /// <summary>
    /// One stage at a time. Two stages running at once would race in the same directory.
    /// </summary>
    private readonly SemaphoreSlim _staging = new(1, 1);

    public UpdateApplier(SrvOptions options, ILogger<UpdateApplier> logger, AlnoVioSiteHandler? ddbSites = null)
    {
        _options = options;
        _logger = logger;
        _ddbSites = ddbSites;
    }

    /// <summary>
    /// Where staged releases live, alongside the state this node already manages. It persists
    /// across restarts. The installed tree itself is replaced wholesale, so it is the wrong home.
    /// </summary>
    private string StagingRoot => Path.Combine(_options.StateDirectory, "updates");

    /// <summary>The name of the binary a swap restarts. <c>srvd.exe</c> on Windows.</summary>
    private static string ExecutableName => OperatingSystem.IsWindows() ? "srvd.exe" : "srvd";

    /// <inheritdoc />
    public async Task<string?> StageAsync(
        Stream archive, string version, string? expectedHash, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        // Waits before touching the directory, so a second caller for the same version queues
        // behind the first rather than deleting the tree it is extracting into. If the wait is
        // cancelled it throws before the try, so the finally never releases a slot that was not
        // taken.
        await _staging.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await StageCoreAsync(archive, version, expectedHash, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _staging.Release();
        }
    }

    /// <inheritdoc />
    public string? FindStaged(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        var directory = Path.Combine(StagingRoot, version);
        // A stage counts only if its executable is there. A directory left by an extract that
        // stopped before the binary reads as not staged and is fetched again.
        return File.Exists(Path.Combine(directory, ExecutableName)) ? directory : null;
    }

    private async Task<string?> StageCoreAsync(
        Stream archive, string version, string? expectedHash, CancellationToken cancellationToken)
    {
        var staging = Path.Combine(StagingRoot, version);
        try
        {
            // Restaging a version starts from an empty directory, so files from an earlier attempt
            // never mix into the new tree.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
            Directory.CreateDirectory(staging);

            // The zip sits beside the version directory, not inside it, so extracting never writes
            // over the archive being read.
            var downloaded = Path.Combine(StagingRoot, version + ".zip");
            await using (var file = new FileStream(
                downloaded, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // Hash what was written, not what the network reported: they should agree, and if they
                // do not there is no reason to unzip at all.
                await archive.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
                // Rewinds so that the hash, or the extract when there is no hash, reads the whole
                // file just written.
                file.Position = 0;

                // With no hash offered, the executable and stamp checks below are all that stand
                // between the download and the swap.
                if (expectedHash is not null)
                {
                    var bytes = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
                    // The expected form is "sha256:" and 64 hex digits. Case is ignored, so an
                    // upper-case digest from the lead still matches.
                    var actual = "sha256:" + Convert.ToHexStringLower(bytes);
                    if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError(
                            "Refusing release {Version}: it hashes to {Actual}, not the {Expected} the lead reported.",
                            version, actual, expectedHash);
                        return null;
                    }
                    file.Position = 0;
                }

                // The directory was emptied above, so overwriteFiles only matters for duplicate
                // entries in the archive. A malformed archive throws InvalidDataException, which
                // the catch below turns into a refused stage.
                ZipFile.ExtractToDirectory(file, staging, overwriteFiles: true);
            }
            TryDelete(downloaded);

            if (!File.Exists(Path.Combine(staging, ExecutableName)))
            {
                // A binary missing is the one defect that cannot be repaired in place: the restart points at it.
                _logger.LogError("Refusing release {Version}: it contains no {Executable}.", version, ExecutableName);
                return null;
            }

            // The version inside the binary is the only evidence that survives a fetch, a rename and
            // whatever happened in transit. Check it here, where refusing is free: the bytes still exist
            // to hash and there is nothing to back out.
            var stamp = Path.Combine(staging, "srvd.dll");
            // Going by the branches below, null means the stamp matches, "missing" means there is
            // none to read, and anything else is the stamp that was found.
            var stampProblem = UpdateHealth.StampMismatch(stamp, version);
            if (stampProblem is "missing")
            {
                // Pre-stamp releases never recorded one. Those predate the health gate as well, so
                // holding them to it would mean hand-installing every older node.
                _logger.LogWarning(
                    "Release {Version} has no srvd.dll to read a stamp from; relying on the hash and the post-restart check.",
                    version);
            }
            else if (stampProblem is not null)
            {
                _logger.LogError("Refusing release {Version}: its srvd.dll is stamped {Actual}.", version, stampProblem);
                return null;
            }

            _logger.LogInformation("Staged release {Version}.", version);

            // Pruning runs only after a successful stage, so a refused release never costs the
            // node the one staged before it.
            Prune(version);
            return staging;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogError(ex, "Could not stage release {Version}.", version);
            return null;
        }
    }

    /// <inheritdoc />
    public bool BeginSwap(string staging, string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(staging);

        // BaseDirectory ends with a separator. Trimming it lets the script append "\" and "\*"
        // without doubling it.
        var installed = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Outside both directories it is about to rewrite: once swapping, the installed one.
        var script = Path.Combine(StagingRoot, "apply-" + version + ".cmd");

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                _logger.LogWarning(
                    "Update staged at {Staging} but automatic swap is implemented for Windows only. "
                    + "Apply it by hand, or restart under a unit that swaps on start.", staging);
                return false;
            }

            // Drops the executable path and keeps the arguments, so a direct restart relaunches
            // with the same switches.
            var restart = Environment.GetCommandLineArgs().Skip(1).ToArray();
            // Only the AlnoVio sites that are actually running count.
            var drain = _ddbSites?.DescribeAll()
                .Where(s => s.Phase == WorkloadPhase.Ready)
                .Select(s => s.SiteId);
            // Database directories are passed to the script only when Prepare says the data
            // binaries are being refreshed. Otherwise the list is empty.
            var refreshDdbBinaries = DdbBinaryRefresh.Prepare(
                installed, staging, StagingRoot, version, _logger, drain);
            var ddbDirectories = refreshDdbBinaries
                ? (_ddbSites?.DatabaseDirectories() ?? Array.Empty<(string, string)>())
                : Array.Empty<(string, string)>();

            // Where the swapped-out data binaries go, so an adoption that rejects a binary does not
            // have to keep the whole stage directory alive just to hold them.
            string? dataBackupRoot = null;
            if (refreshDdbBinaries)
            {
                DdbBinaryRefresh.PruneDataBackups(StagingRoot, _logger);
                dataBackupRoot = DdbBinaryRefresh.ChooseDataBackupRoot(StagingRoot, version);
            }

            File.WriteAllText(
                script,
                WindowsSwapScript(
                    installed,
                    staging,
                    version,
                    restart,
                    _options.StateDirectory,
                    refreshDdbBinaries,
                    ddbDirectories,
                    dataBackupRoot),
                System.Text.Encoding.ASCII);

            // The script path is quoted because the state directory may contain spaces.
            var info = new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = StagingRoot,
            };
            var helper = Process.Start(info);
            if (helper is null)
            {
                _logger.LogError("Could not start the update helper.");
                return false;
            }
            // This releases only the handle. The helper keeps running and outlives this process,
            // and it has to, because it waits for this process to exit.
            helper.Dispose();

            // The helper waits for this pid to exit before it touches a file.
            _logger.LogWarning("Applying release {Version}; this process will now stop and be restarted into it.", version);
            // True tells the caller to stop now. If this process has not exited after about 120
            // seconds, the helper exits and changes nothing.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _logger.LogError(ex, "Could not begin the swap to release {Version}.", version);
            return false;
        }
    }

    /// <summary>
    /// The helper waits for this process to be gone before touching anything. It backs up the
    /// installed release, copies the staged one over it, and restores the backup if the copy fails.
    /// <para>
    /// <paramref name="stateDirectory"/> is the node's own writable state and is never part of an
    /// update, so it stays out of the copy. When it lives beside the installation rather than
    /// inside it, copying the installation over the top could not touch it anyway.
    /// </para>
    /// <para>
    /// <paramref name="ddbData"/> rides in with <paramref name="drainDdb"/> so a binary that fails
    /// to adopt can be put back where the data uses it, not where the new build puts its own copy.
    /// </para>
    /// </summary>
    internal static string WindowsSwapScript(
        string installed, string staging, string version,
        IReadOnlyList<string>? arguments = null, string? stateDirectory = null,
        bool drainDdb = false,
        IReadOnlyList<(string SiteId, string Directory)>? ddbData = null,
        string? ddbBackupRoot = null)
    {
        // Every copy, restore and start below has to pass over it identically, so it is computed
        // once. A directory that is under the installation but is not part of it: state the node
        // kept inside its own directory, or a sibling it was asked to copy to.
        var excluded = UpdateHealth.ExcludedFolders(installed, stateDirectory, UpdateHealth.SrvdForeignFolders);

        var parent = Path.GetDirectoryName(staging.TrimEnd(Path.DirectorySeparatorChar))!;
        var backup = Path.Combine(parent, "previous-" + version);
        var marker = UpdateHealth.MarkerPath(parent, "srvd", version);

        // When the caller chose no root, a default is derived under the same parent from the
        // version.
        ddbBackupRoot ??= DdbBinaryRefresh.DataBackupRoot(parent, version);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("setlocal");
        // The pid is fixed when the script is written, so the script only ever waits on the
        // process that wrote it.
        sb.AppendLine($"set PID={Environment.ProcessId}");
        // Bounded by iterations rather than a wall-clock wait: ~120 polls at one second is long
        // enough for any clean exit.
        sb.AppendLine("set /a TRIES=0");
        sb.AppendLine(":wait");
        // find sets errorlevel 1 when the pid is not listed, so errorlevel 1 here means the
        // process has gone.
        sb.AppendLine("tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul");
        sb.AppendLine("if errorlevel 1 goto gone");
        sb.AppendLine("set /a TRIES+=1");
        // After 120 polls the script exits with code 1 before deleting the marker or copying
        // anything.
        sb.AppendLine("if %TRIES% GEQ 120 goto giveup");
        sb.AppendLine("timeout /t 1 /nobreak >nul");
        sb.AppendLine("goto wait");
        sb.AppendLine(":giveup");
        sb.AppendLine("exit /b 1");
        sb.AppendLine(":gone");
        // The outcome is decided by what the new build answers, below, and by nothing this process
        // filed on its way down.
        sb.AppendLine($"del \"{marker}\" 2>nul");
        if (drainDdb)
        {
            // Before the copy, so the release being stopped is the one that was running.
            sb.Append(DdbBinaryRefresh.DrainCommands(installed, parent, version));
            sb.Append(DdbBinaryRefresh.DataBackupCommands(ddbBackupRoot, ddbData ?? Array.Empty<(string, string)>()));
        }
        sb.Append(UpdateHealth.BackupCommands(
            installed, backup, ExecutableName, "srvd.dll", excluded));
        // /e includes subdirectories and /y overwrites without asking. Files present only in the
        // installation are left alone. The trailing backslash marks the target as a directory, so
        // xcopy never stops to ask.
        sb.AppendLine($"xcopy /e /y /q \"{staging}\\*\" \"{installed}\\\" >nul");
        sb.AppendLine("if errorlevel 1 goto failed");
        // If a service named srvd exists, it is started through the service manager. Otherwise the
        // binary is launched directly with the original arguments.
        sb.AppendLine("sc query srvd >nul 2>&1");
        sb.AppendLine("if errorlevel 1 goto direct");
        sb.AppendLine("sc start srvd >nul 2>&1");
        sb.AppendLine("goto verify");
        sb.AppendLine(":direct");
        var launch = string.Join(' ', (arguments ?? Array.Empty<string>()).Select(QuoteForCmd));
        // The empty "" is the window title. Without it, start would take the quoted executable
        // path as the title. TrimEnd drops the trailing space when there are no arguments.
        sb.AppendLine($"start \"\" /d \"{installed}\" \"{Path.Combine(installed, ExecutableName)}\" {launch}".TrimEnd());
        sb.AppendLine("goto verify");
        sb.AppendLine(":verify");
        var verifyParent = Path.GetDirectoryName(staging.TrimEnd(Path.DirectorySeparatorChar))!;
        // The new build has to stay up and answer on its tunnel before the backup is thrown away;
        // without this a bad swap reports chosen and the replaced build is unrecoverable.
        sb.Append(UpdateHealth.VerifyFragment(
            installed, backup, "srvd", Path.Combine(installed, ExecutableName),
            UpdateHealth.MarkerPath(verifyParent, "srvd", version),
            UpdateHealth.OutcomePath(verifyParent, "srvd"),
            version, launch,
            excluded));
        if (drainDdb)
        {
            sb.Append(DdbBinaryRefresh.DataBackupFailedBlock(
                UpdateHealth.OutcomePath(verifyParent, "srvd"), version,
                $"start \"\" /d \"{installed}\" \"{Path.Combine(installed, ExecutableName)}\" {launch}".TrimEnd(),
                ddbBackupRoot));
        }
        // Reached by the goto after a failed xcopy.
        sb.AppendLine(":failed");
        sb.AppendLine(UpdateHealth.RestoreCommand(backup, installed, excluded));
        sb.AppendLine($"> \"{UpdateHealth.OutcomePath(Path.GetDirectoryName(staging.TrimEnd(Path.DirectorySeparatorChar))!, "srvd")}\" echo failed {version} copy failed, previous restored");
        sb.AppendLine("sc start srvd >nul 2>&1");
        sb.AppendLine(":done");
        // The failed path falls through to here as well, so a failed swap also deletes the stage.
        // Retrying that version means downloading it again.
        sb.AppendLine($"rmdir /s /q \"{staging}\" 2>nul");
        sb.AppendLine("endlocal");
        // The script deletes itself once it is done.
        sb.AppendLine("(goto) 2>nul & del \"%~f0\"");
        return sb.ToString();
    }

    private static string QuoteForCmd(string argument)
    {
        // Every argument is wrapped in quotes so spaces survive. Embedded quotes become \", which
        // the started program's command-line parser reads as a literal quote.
        var escaped = argument.Replace("\"", "\\\"", StringComparison.Ordinal);
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Keeps the release being applied and discards anything older. Without this the staging
    /// root grows by a release per update, forever, on a machine that may rarely be restarted.
    /// Only directories matching the lead's version form are touched, so an unrelated folder a
    /// node has been asked to put here is never deleted.
    /// </summary>
    private void Prune(string keep)
    {
        try
        {
            // Swapped-out data binaries from earlier swaps are reclaimed here as well.
            foreach (var entry in Directory.GetDirectories(StagingRoot).Concat(Directory.GetFiles(StagingRoot, "ddb-swapped-*")))
            {
                var name = Path.GetFileName(entry);
                if (name.StartsWith("ddb-swapped-", StringComparison.Ordinal)
                    && !string.Equals(name, "ddb-swapped-" + keep, StringComparison.Ordinal))
                {
                    File.Delete(entry);
                }
                else if (SrvVersion.IsStamp(name) && !string.Equals(name, keep, StringComparison.Ordinal))
                {
                    Directory.Delete(entry, recursive: true);
                    _logger.LogDebug("Removed release {Version}, staged earlier and never applied.", name);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not remove earlier staged releases.");
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a stale zip is harmless, and whatever held it open will let go.
        }
    }
}
