using System.Net;
using System.Net.Http;
using Zaltaria.Core.Config;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Velopack;

namespace Zaltaria.Host;

/// <summary>
/// The running brain checks the release feed for a newer <c>zaltaria-v*</c> release (via
/// Velopack) and, if one exists, downloads it, drains the host and applies it on exit. Reports
/// "not installed" when the Velopack install context isn't present (e.g. `dotnet run`), so dev boxes
/// are a no-op.
/// </summary>
public sealed class HostUpdateService
{
    private readonly ILogger<HostUpdateService> _log;
    private readonly string _feed;
    /// <summary>
    /// A single-slot gate, taken without waiting, so a second caller gets "busy" instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim _run = new(1, 1);

    /// <summary>Fired when the auto-update preference is changed through <see cref="SetAutoEnabled"/>.</summary>
    public event Action<bool>? AutoEnabledChanged;

    public HostUpdateService(ILogger<HostUpdateService> log, IConfiguration config)
    {
        _log = log;
        // Release feed (installers/deltas); overridable via Zaltaria:UpdateFeed.
        _feed = config["Zaltaria:UpdateFeed"]
            ?? "https://git.vendor.example/api/git/repos/vendor/zaltaria-app/public/assets";
    }

    /// <summary>Marker file that stores the auto-update preference.</summary>
    public const string AutoUpdateFileName = "auto-update";

    /// <summary>
    /// Whether the brain may auto-update right now. The preference is stored on disk as the single
    /// source of truth. Missing/empty file = on (auto-update is the default);
    /// only an explicit "off"/"0"/"false" turns it off.
    /// </summary>
    public bool AutoEnabled
    {
        // The file is read on every access, so an edit on disk is seen without a restart.
        get
        {
            try
            {
                var path = AutoUpdatePath();
                if (!File.Exists(path)) return true;
                var raw = File.ReadAllText(path).Trim();
                // The value is trimmed and compared case-insensitively, so " OFF\n" disables the
                // update; any other text, such as "no", leaves it on.
                return !raw.Equals("0", StringComparison.OrdinalIgnoreCase)
                    && !raw.Equals("false", StringComparison.OrdinalIgnoreCase)
                    && !raw.Equals("off", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }   // unreadable → default on; never block an update on a config glitch
        }
    }

    public void SetAutoEnabled(bool on)
    {
        var path = AutoUpdatePath();
        // The data directory may not exist yet on a first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, on ? "1" : "0");
        // Subscribers are notified only after the write succeeds; a write failure throws before
        // the event fires.
        AutoEnabledChanged?.Invoke(on);
    }

    public static string AutoUpdatePath()
        => Path.Combine(ZaltariaPaths.FromEnvironment().DataDir, AutoUpdateFileName);

    /// <summary>
    /// Check the feed and, if newer, download and apply — then exit so the staged version relaunches.
    /// <paramref name="drainHost"/> lets the caller gracefully wind down the host before the swap;
    /// it runs only when an update is found.
    /// </summary>
    public async Task<string> CheckAndApplyAsync(
        Func<Task> drainHost, Action<string>? status = null, CancellationToken ct = default)
    {
        // One update at a time — serializes manual checks against the background loop.
        if (!await _run.WaitAsync(0, ct).ConfigureAwait(false)) return "busy";
        try
        {
            status?.Invoke("Checking for updates…");
            UpdateManager mgr;
            // The constructor can throw when there is no install context, which is treated the
            // same as an unpackaged run.
            try { mgr = new UpdateManager(_feed); }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "Velopack UpdateManager not available (dotnet run / unpackaged).");
                return "not_installed";
            }
            if (!mgr.IsInstalled) return "not_installed";

            UpdateInfo? update;
            // Only missing-feed failures are caught here; other check errors propagate to the
            // caller.
            try { update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false); }
            catch (Exception ex) when (IsMissingFeed(ex))
            {
                // First install or pre-release feed not published yet — quiet info, not an error.
                _log.LogInformation(ex, "Update feed not published ({Feed}/releases.win.json).", _feed);
                return "no_feed";
            }
            if (update is null) return "up_to_date";

            status?.Invoke("Downloading update…");
            // The download honours cancellation; the drain and apply steps after it do not take
            // the token.
            await mgr.DownloadUpdatesAsync(update, progress: null, cancelToken: ct).ConfigureAwait(false);

            // Drain the host before the swap; a failed drain does not stop the update.
            try { await drainHost().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Host drain before update failed; applying anyway."); }

            status?.Invoke("Applying update…");
            // Mark a successful swap so the new version knows to announce it on next start.
            // WaitExitThenApplyUpdates relaunches the app at the updated version after the swap.
            MarkUpdateComplete();
            // The marker is written before the apply call because the process exits immediately
            // after it.
            mgr.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: false, restart: true, restartArgs: ["ensure-service"]);
            // The process exits here, so the "applied" return and the semaphore release in finally
            // are never reached on this path.
            Environment.Exit(0);
            return "applied";
        }
        finally { _run.Release(); }
    }

    /// <summary>True when the channel file or release index is missing (fresh install or unpublished pre-release).</summary>
    /// <remarks>
    /// Do not match on HttpRequestException alone — a connection reset mid-transfer also throws that;
    /// that must show a real error, not a silent "no feed".
    /// </remarks>
    private static bool IsMissingFeed(Exception ex)
    {
        // The inner-exception chain is walked because the 404 is often wrapped by the library's
        // own exception type.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            var message = e.Message;
            // A message match on "404" or "Not Found" covers wrappers that carry no status code.
            if (message.Contains("404", StringComparison.Ordinal)
                || message.Contains("Not Found", StringComparison.OrdinalIgnoreCase))
                return true;
            if (e is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
                return true;
        }
        return false;
    }

    /// <summary>
    /// Write the update-complete marker so the next start can show a one-time in-app "updated" notice.
    /// </summary>
    public static void MarkUpdateComplete()
    {
        try
        {
            var dataDir = ZaltariaPaths.FromEnvironment().DataDir;
            Directory.CreateDirectory(dataDir);
            // The content is a round-trip UTC timestamp; only the file's presence is checked when
            // the marker is consumed.
            File.WriteAllText(Path.Combine(dataDir, "update-complete"), DateTime.UtcNow.ToString("O"));
        }
        catch { /* non-fatal — never block an update on a notice marker */ }
    }

    /// <summary>
    /// Consume the update-complete marker if present. Returns true once (the marker is deleted).
    /// </summary>
    public static bool ConsumeUpdateComplete()
    {
        try
        {
            var path = Path.Combine(ZaltariaPaths.FromEnvironment().DataDir, "update-complete");
            if (!File.Exists(path)) return false;
            // Deleting before returning true makes the notice one-time; if the delete fails, false
            // is returned and the marker stays.
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }
}
