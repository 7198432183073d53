// Stand-in for the editor's Velopack update service, whose feed is a remote server and whose
// install step is the Windows installer. Here the feed is a folder (MARKDOWN_UPDATE_FEED) holding
// release packages named Elvitia.Markdown-<version>-full.nupkg. A check compares the newest one with
// the running version; applying copies the package to the app data folder and then reports that
// this host cannot install it.
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elvitia.Markdown.Services;

public sealed partial class WindowsVelopackUpdateService : IAppUpdateService
{
    private readonly string? _feed = Environment.GetEnvironmentVariable("MARKDOWN_UPDATE_FEED");
    private readonly Version _current = typeof(IAppUpdateService).Assembly.GetName().Version ?? new Version(0, 0);
    private string? _package;

    public AppUpdateStatus Status { get; private set; } = AppUpdateStatus.Idle;
    public string? AvailableVersion { get; private set; }
    public int DownloadPercent { get; private set; }
    public string? ErrorMessage { get; private set; }

    public event Action? Changed;

    public Task CheckForUpdatesAsync()
    {
        Set(AppUpdateStatus.Checking);
        if (string.IsNullOrWhiteSpace(_feed) || !Directory.Exists(_feed))
        {
            Fail("No update feed on this host (set MARKDOWN_UPDATE_FEED to a release folder).");
            return Task.CompletedTask;
        }

        var newest = Directory.GetFiles(_feed, "Elvitia.Markdown-*-full.nupkg")
            .Select(f => (File: f, Match: ReleaseName().Match(Path.GetFileName(f))))
            .Where(r => r.Match.Success && Version.TryParse(r.Match.Groups[1].Value, out _))
            .Select(r => (r.File, Version: Version.Parse(r.Match.Groups[1].Value)))
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();
        if (newest.File is not null && newest.Version > _current)
        {
            _package = newest.File;
            AvailableVersion = newest.Version.ToString();
            Set(AppUpdateStatus.Available);
        }
        else
        {
            Set(AppUpdateStatus.UpToDate);
        }
        return Task.CompletedTask;
    }

    public async Task ApplyAvailableUpdateAsync()
    {
        if (Status != AppUpdateStatus.Available || _package is null) return;
        Set(AppUpdateStatus.Downloading);
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Elvitia.Markdown", "packages", Path.GetFileName(_package));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var from = File.OpenRead(_package))
        await using (var to = File.Create(target))
            await from.CopyToAsync(to);
        DownloadPercent = 100;
        Set(AppUpdateStatus.Applying);
        Console.Error.WriteLine($"update-stand-in: {target} downloaded; installing needs the Windows installer.");
        Fail($"Version {AvailableVersion} was downloaded, but this host cannot install it.");
    }

    private void Fail(string message)
    {
        ErrorMessage = message;
        Set(AppUpdateStatus.Failed);
    }

    private void Set(AppUpdateStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    [GeneratedRegex(@"^Elvitia\.Markdown-(.+)-full\.nupkg$")]
    private static partial Regex ReleaseName();
}
