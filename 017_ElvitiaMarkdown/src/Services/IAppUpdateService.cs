namespace Elvitia.Markdown.Services;

/// <summary>Checks for, downloads and applies new versions of the app.</summary>
public interface IAppUpdateService
{
    AppUpdateStatus Status { get; }
    string? AvailableVersion { get; }
    int DownloadPercent { get; }
    string? ErrorMessage { get; }

    /// <summary>Raised on every status or progress change.</summary>
    event Action? Changed;

    Task CheckForUpdatesAsync();

    /// <summary>Downloads and installs the available update, restarting the app.</summary>
    Task ApplyAvailableUpdateAsync();
}

public enum AppUpdateStatus
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Applying,
    Failed,
}

public enum AppUpdateClickKind
{
    Busy,
    ConfirmInstall,
    CheckThenPrompt,
}

public enum AppUpdatePromptKind
{
    UpToDate,
    ConfirmInstall,
    CheckFailed,
}

/// <summary>What the update button does and shows for each status.</summary>
public static class AppUpdateUi
{
    public static AppUpdateClickKind OnClick(AppUpdateStatus status) => status switch
    {
        AppUpdateStatus.Checking or AppUpdateStatus.Downloading or AppUpdateStatus.Applying => AppUpdateClickKind.Busy,
        AppUpdateStatus.Available => AppUpdateClickKind.ConfirmInstall,
        _ => AppUpdateClickKind.CheckThenPrompt,
    };

    public static AppUpdatePromptKind PromptAfterCheck(AppUpdateStatus status, string? errorMessage) => status switch
    {
        AppUpdateStatus.Available => AppUpdatePromptKind.ConfirmInstall,
        AppUpdateStatus.Failed => AppUpdatePromptKind.CheckFailed,
        _ => AppUpdatePromptKind.UpToDate,
    };

    public static bool IsFailed(AppUpdateStatus status) => status == AppUpdateStatus.Failed;

    public static bool IsReadyHighlight(AppUpdateStatus status) => status == AppUpdateStatus.Available;
}
