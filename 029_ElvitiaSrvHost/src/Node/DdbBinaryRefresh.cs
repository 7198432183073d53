using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Control;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// The ddb binary (the AlnoVio database server) ships beside srvd and is swapped with it. When a
/// release carries a different ddb, the running database sites are drained before the copy, their
/// data directories backed up, and the next boot holds its health report until those sites serve
/// again (the gate).
/// </summary>
public static class DdbBinaryRefresh
{
    /// <summary>How long the next boot waits for the gated sites before it gives up on the release.</summary>
    public static TimeSpan GateTimeout { get; } = TimeSpan.FromMinutes(2);

    public enum GateResult
    {
        Healthy,
        TimedOut,
        Cancelled,
    }

    public static string ExePath(string baseDirectory) =>
        Path.Combine(baseDirectory, OperatingSystem.IsWindows() ? "ddb.exe" : "ddb");

    /// <summary>The version the ddb binary at <paramref name="exePath"/> is stamped with, or null when there is none.</summary>
    public static string? TryReadVersion(string exePath)
    {
        if (!File.Exists(exePath))
        {
            return null;
        }
        var dll = Path.ChangeExtension(exePath, ".dll");
        var info = FileVersionInfo.GetVersionInfo(File.Exists(dll) ? dll : exePath);
        var version = info.ProductVersion ?? info.FileVersion;
        return string.IsNullOrWhiteSpace(version) ? null : $"{info.ProductName ?? "ddb"} v{version}";
    }

    public static void LogCurrentVersion(string baseDirectory, ILogger logger, string when) =>
        logger.LogInformation("ddb {When}: {Version}.", when, TryReadVersion(ExePath(baseDirectory)) ?? "(none installed)");

    private static string GatePath(string updatesDirectory, string version) => Path.Combine(updatesDirectory, $"ddb-gate-{version}.txt");

    private static string DrainTimeoutPath(string updatesDirectory, string version) => Path.Combine(updatesDirectory, $"ddb-drain-{version}.timeout");

    public static string DataBackupRoot(string updatesDirectory, string version) => Path.Combine(updatesDirectory, "ddb-data-" + version);

    public static string ChooseDataBackupRoot(string stagingRoot, string version) => DataBackupRoot(stagingRoot, version);

    /// <summary>
    /// True when the staged release carries a ddb that differs from the installed one. Then the
    /// running database sites in <paramref name="drain"/> are recorded for the next boot's gate.
    /// </summary>
    public static bool Prepare(string installed, string staging, string stagingRoot, string version, ILogger logger, IEnumerable<string>? drain)
    {
        var incoming = ExePath(staging);
        if (!File.Exists(incoming))
        {
            return false;
        }
        var current = ExePath(installed);
        if (File.Exists(current) && HashOf(current) == HashOf(incoming))
        {
            return false;
        }
        var sites = drain?.ToList() ?? [];
        Directory.CreateDirectory(stagingRoot);
        File.WriteAllLines(GatePath(stagingRoot, version), sites);
        logger.LogInformation("Release {Version} replaces ddb; {Count} database site(s) drain for the swap.", version, sites.Count);
        return true;
    }

    /// <summary>The sites this boot must see serving before it reports <paramref name="version"/> healthy; null when no ddb swap preceded it.</summary>
    public static IReadOnlyList<string>? ReadGatedSites(string updatesDirectory, string version)
    {
        var path = GatePath(updatesDirectory, version);
        return File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList()
            : null;
    }

    /// <summary>Waits until every gated site reports Ready.</summary>
    public static async Task<GateResult> RunGateAsync(
        IReadOnlyList<string> sites, Func<IEnumerable<SiteRuntimeStatus>> describeAll, TimeSpan timeout, TimeSpan poll,
        ILogger logger, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        try
        {
            while (true)
            {
                var ready = describeAll().Where(s => s.Phase == WorkloadPhase.Ready).Select(s => s.SiteId).ToHashSet(StringComparer.Ordinal);
                var waiting = sites.Where(s => !ready.Contains(s)).ToList();
                if (waiting.Count == 0)
                {
                    return GateResult.Healthy;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    logger.LogError("Database site(s) {Sites} did not serve again within {Timeout}; not reporting this release healthy.",
                        string.Join(", ", waiting), timeout);
                    return GateResult.TimedOut;
                }
                await Task.Delay(poll, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return GateResult.Cancelled;
        }
    }

    /// <summary>Helper-script lines that stop the installed ddb processes before the copy, noting a drain that timed out.</summary>
    public static string DrainCommands(string installed, string updatesDirectory, string version)
    {
        var exe = Path.GetFileName(ExePath(installed));
        var sb = new StringBuilder();
        sb.AppendLine($"taskkill /im \"{exe}\" >nul 2>&1");
        sb.AppendLine("set /a DRAIN=0");
        sb.AppendLine(":ddb_drain");
        sb.AppendLine($"tasklist /FI \"IMAGENAME eq {exe}\" 2>nul | find /i \"{exe}\" >nul");
        sb.AppendLine("if errorlevel 1 goto ddb_drained");
        sb.AppendLine("set /a DRAIN+=1");
        sb.AppendLine("if %DRAIN% GEQ 30 goto ddb_drain_timeout");
        sb.AppendLine("timeout /t 1 /nobreak >nul");
        sb.AppendLine("goto ddb_drain");
        sb.AppendLine(":ddb_drain_timeout");
        sb.AppendLine($"> \"{DrainTimeoutPath(updatesDirectory, version)}\" echo ddb did not stop within 30s and was killed");
        sb.AppendLine($"taskkill /f /im \"{exe}\" >nul 2>&1");
        sb.AppendLine(":ddb_drained");
        return sb.ToString();
    }

    /// <summary>Helper-script lines that copy each database directory under <paramref name="backupRoot"/>.</summary>
    public static string DataBackupCommands(string backupRoot, IReadOnlyList<(string SiteId, string Directory)> directories)
    {
        var sb = new StringBuilder();
        foreach (var (siteId, directory) in directories)
        {
            sb.AppendLine($"robocopy \"{directory}\" \"{Path.Combine(backupRoot, siteId)}\" /e /r:2 /w:1 /njh /njs /nfl /ndl /np >nul");
            sb.AppendLine("if errorlevel 8 goto ddb_backup_failed");
        }
        return sb.ToString();
    }

    /// <summary>The script block a failed data backup jumps to: the release is held and the previous build restarted.</summary>
    public static string DataBackupFailedBlock(string outcomePath, string version, string startCommand, string backupRoot)
    {
        var sb = new StringBuilder();
        sb.AppendLine(":ddb_backup_failed");
        sb.AppendLine($"> \"{outcomePath}\" echo held {version} database backup to {backupRoot} failed, previous kept");
        sb.AppendLine("sc query srvd >nul 2>&1");
        sb.AppendLine($"if errorlevel 1 ({startCommand}) else (sc start srvd >nul 2>&1)");
        sb.AppendLine("goto done");
        return sb.ToString();
    }

    /// <summary>Logs, and forgets, the drains the helper had to cut short.</summary>
    public static void ReportDrainTimeouts(string updatesDirectory, ILogger logger)
    {
        if (!Directory.Exists(updatesDirectory))
        {
            return;
        }
        foreach (var file in Directory.GetFiles(updatesDirectory, "ddb-drain-*.timeout"))
        {
            logger.LogWarning("Update {File}: {Text}", Path.GetFileName(file), File.ReadAllText(file).Trim());
            File.Delete(file);
        }
    }

    /// <summary>Removes the database backups of earlier swaps.</summary>
    public static void PruneDataBackups(string stagingRoot, ILogger logger)
    {
        if (!Directory.Exists(stagingRoot))
        {
            return;
        }
        foreach (var directory in Directory.GetDirectories(stagingRoot, "ddb-data-*"))
        {
            Directory.Delete(directory, recursive: true);
            logger.LogDebug("Removed database backup {Directory}.", directory);
        }
    }

    /// <summary>After a rolled-back release, says where the database backup taken before the swap is.</summary>
    public static void WarnOnRollback(string updatesDirectory, string verdict, ILogger logger)
    {
        if (UpdateHealth.Severity(verdict) != VerdictSeverity.Critical || !Directory.Exists(updatesDirectory))
        {
            return;
        }
        foreach (var backup in Directory.GetDirectories(updatesDirectory, "ddb-data-*"))
        {
            logger.LogWarning("The database data from before the rolled-back swap is kept at {Backup}.", backup);
        }
    }

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
