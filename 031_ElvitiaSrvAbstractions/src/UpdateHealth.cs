using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Elvitia.Srv.Abstractions;

/// <summary>
/// The health handshake of a self-update. The swap helper (a cmd script the old build writes)
/// backs up the installed release, copies the new one over it and starts it; the new build writes
/// its marker once it has stayed up for <see cref="StableWindow"/>. The helper keeps the new
/// release when the marker appears and restores the backup when it does not, writing the verdict
/// to the component's outcome file, which the next boot reads and logs.
/// </summary>
public static class UpdateHealth
{
    /// <summary>How long a freshly swapped build must stay up before it reports itself healthy.</summary>
    public static TimeSpan StableWindow { get; } = TimeSpan.FromSeconds(60);

    /// <summary>How long the helper waits for the marker on top of the stable window (start-up, config sync).</summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(120);

    /// <summary>Folders srvd keeps beside its binaries that are no part of a release: never backed up, copied over or restored.</summary>
    public static IReadOnlyList<string> SrvdForeignFolders { get; } = ["state", "updates", "logs"];

    /// <summary>The marker file a healthy <paramref name="component"/> at <paramref name="version"/> writes.</summary>
    public static string MarkerPath(string updatesDirectory, string component, string version)
        => Path.Combine(updatesDirectory, $"{component}-{version}.healthy");

    /// <summary>The file the helper writes its verdict on the last self-update of <paramref name="component"/> to.</summary>
    public static string OutcomePath(string updatesDirectory, string component)
        => Path.Combine(updatesDirectory, $"{component}.outcome");

    /// <summary>
    /// Waits <paramref name="window"/>, then writes this version's marker and returns the recorded
    /// verdict of the last self-update (null when none). A cancelled wait reports nothing.
    /// </summary>
    public static async Task<(bool Healthy, string? Verdict)> ReportHealthyAfterAsync(
        string updatesDirectory, string component, string version, TimeSpan window, CancellationToken cancellationToken)
    {
        if (window > TimeSpan.Zero)
        {
            try
            {
                await Task.Delay(window, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (false, null);
            }
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return (false, null);
        }

        Directory.CreateDirectory(updatesDirectory);
        await File.WriteAllTextAsync(
                MarkerPath(updatesDirectory, component, version),
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                CancellationToken.None)
            .ConfigureAwait(false);

        var outcome = OutcomePath(updatesDirectory, component);
        var verdict = File.Exists(outcome) ? (await File.ReadAllTextAsync(outcome, CancellationToken.None).ConfigureAwait(false)).Trim() : null;
        return (true, string.IsNullOrEmpty(verdict) ? null : verdict);
    }

    /// <summary>How loudly a verdict is reported: a restored previous release is a roll-back, a held one a hold.</summary>
    public static VerdictSeverity Severity(string verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        var text = verdict.TrimStart();
        if (text.StartsWith("rolled back", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("failed", StringComparison.OrdinalIgnoreCase))
        {
            return VerdictSeverity.Critical;
        }

        return text.StartsWith("held", StringComparison.OrdinalIgnoreCase)
            ? VerdictSeverity.Error
            : VerdictSeverity.Information;
    }

    /// <summary>
    /// Null when the assembly at <paramref name="assemblyPath"/> is stamped <paramref name="version"/>;
    /// "missing" when there is no file or no stamp; otherwise the stamp it carries.
    /// </summary>
    public static string? StampMismatch(string assemblyPath, string version)
    {
        if (!File.Exists(assemblyPath))
        {
            return "missing";
        }

        var stamp = FileVersionInfo.GetVersionInfo(assemblyPath).ProductVersion;
        if (string.IsNullOrWhiteSpace(stamp))
        {
            return "missing";
        }

        var plus = stamp.IndexOf('+', StringComparison.Ordinal);
        stamp = plus < 0 ? stamp : stamp[..plus];
        return string.Equals(stamp, version, StringComparison.Ordinal) ? null : stamp;
    }

    /// <summary>
    /// Full paths under <paramref name="installed"/> the helper must leave alone: the
    /// <paramref name="foreign"/> folders and the state directory when it lives inside the installation.
    /// </summary>
    public static IReadOnlyList<string> ExcludedFolders(string installed, string? stateDirectory, IReadOnlyList<string> foreign)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installed);
        var root = Path.GetFullPath(installed).TrimEnd(Path.DirectorySeparatorChar);
        var excluded = new List<string>();
        foreach (var name in foreign)
        {
            excluded.Add(Path.Combine(root, name));
        }

        if (!string.IsNullOrWhiteSpace(stateDirectory))
        {
            var state = Path.GetFullPath(stateDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (state.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !excluded.Contains(state, StringComparer.OrdinalIgnoreCase))
            {
                excluded.Add(state);
            }
        }

        return excluded;
    }

    /// <summary>Helper-script lines that copy the installation to <paramref name="backup"/>; a backup without the binaries goes to :failed.</summary>
    public static string BackupCommands(string installed, string backup, string executableName, string assemblyName, IReadOnlyList<string> excluded)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"rmdir /s /q \"{backup}\" 2>nul");
        sb.AppendLine(Robocopy(installed, backup, excluded));
        sb.AppendLine("if errorlevel 8 goto failed");
        sb.AppendLine($"if not exist \"{Path.Combine(backup, executableName)}\" goto failed");
        sb.AppendLine($"if not exist \"{Path.Combine(backup, assemblyName)}\" goto failed");
        return sb.ToString();
    }

    /// <summary>One helper-script line that copies <paramref name="backup"/> back over the installation.</summary>
    public static string RestoreCommand(string backup, string installed, IReadOnlyList<string> excluded)
        => Robocopy(backup, installed, excluded);

    /// <summary>
    /// Helper-script lines run once the new build is started: wait for its marker, then keep it
    /// (verdict "chosen") or stop it, restore the backup, restart the previous build and record
    /// "rolled back". Both ways end at :done.
    /// </summary>
    public static string VerifyFragment(
        string installed, string backup, string component, string executablePath,
        string markerPath, string outcomePath, string version, string launchArguments,
        IReadOnlyList<string> excluded)
    {
        var tries = (int)(StableWindow + StartGrace).TotalSeconds;
        var sb = new StringBuilder();
        sb.AppendLine("set /a WAITED=0");
        sb.AppendLine(":verify_wait");
        sb.AppendLine($"if exist \"{markerPath}\" goto verify_ok");
        sb.AppendLine("set /a WAITED+=1");
        sb.AppendLine($"if %WAITED% GEQ {tries.ToString(CultureInfo.InvariantCulture)} goto verify_bad");
        sb.AppendLine("timeout /t 1 /nobreak >nul");
        sb.AppendLine("goto verify_wait");
        sb.AppendLine(":verify_bad");
        sb.AppendLine($"sc stop {component} >nul 2>&1");
        sb.AppendLine($"taskkill /f /im \"{Path.GetFileName(executablePath)}\" >nul 2>&1");
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine(RestoreCommand(backup, installed, excluded));
        sb.AppendLine($"> \"{outcomePath}\" echo rolled back {version} no health report, previous restored");
        sb.AppendLine($"sc query {component} >nul 2>&1");
        sb.AppendLine($"if errorlevel 1 (start \"\" /d \"{installed}\" \"{executablePath}\" {launchArguments}) else (sc start {component} >nul 2>&1)");
        sb.AppendLine("goto done");
        sb.AppendLine(":verify_ok");
        sb.AppendLine($"> \"{outcomePath}\" echo chosen {version}");
        sb.AppendLine($"rmdir /s /q \"{backup}\" 2>nul");
        sb.AppendLine("goto done");
        return sb.ToString();
    }

    private static string Robocopy(string from, string to, IReadOnlyList<string> excluded)
    {
        var sb = new StringBuilder($"robocopy \"{from}\" \"{to}\" /e /r:2 /w:1 /njh /njs /nfl /ndl /np");
        if (excluded.Count > 0)
        {
            sb.Append(" /xd");
            foreach (var folder in excluded)
            {
                // The same folders sit at the same relative place in the installation and its backup.
                sb.Append(" \"").Append(Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar))).Append('"');
            }
        }

        return sb.Append(" >nul").ToString();
    }
}
