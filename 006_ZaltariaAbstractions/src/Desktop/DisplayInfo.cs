namespace Zaltaria.Abstractions.Desktop;

using Zaltaria.Abstractions.Identity;

/// <summary>
/// Description of a display monitor.
/// </summary>
public sealed record DisplayInfo(
    string ScreenId,
    RectInt Bounds,
    RectInt WorkArea,
    double DpiX,
    double DpiY,
    double ScaleFactor,
    string GdiDeviceName,
    bool IsPrimary,
    string AdapterLuid,
    int OutputIndex);
