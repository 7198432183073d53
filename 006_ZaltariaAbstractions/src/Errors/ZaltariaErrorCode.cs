/*
 * Error codes as lowercase snake_case string constants, so every layer compares against the same
 * values instead of repeating literals; they cover authentication, disabled agents, app approval,
 * permissions, window lookup and focus, input contention, rate limiting, validation, platform
 * support, missing items, launching and internal failures.
 */
namespace Zaltaria.Abstractions.Errors;

public static class ZaltariaErrorCode
{
    public const string Unauthorized = "unauthorized";
    public const string Forbidden = "forbidden";
    public const string AgentDisabled = "agent_disabled";
    public const string AppNotApproved = "app_not_approved";
    public const string PermissionDenied = "permission_denied";
    public const string WindowNotFound = "window_not_found";
    public const string FocusFailed = "focus_failed";
    public const string Contention = "contention";
    public const string InputBusy = "input_busy";
    public const string RateLimited = "rate_limited";
    public const string ValidationError = "validation_error";
    public const string PlatformUnsupported = "platform_unsupported";
    public const string InternalError = "internal_error";
    public const string NotFound = "not_found";
    public const string LaunchFailed = "launch_failed";
}
