/*
 * Small value types for identifying windows and processes: a platform-prefixed native window
 * handle, a process description with optional per-OS fields, an integer rectangle and a string
 * window id.
 */
using System;

namespace Zaltaria.Abstractions.Identity;

public readonly record struct OsWindowHandle(string Platform, string NativeId)
{
    public override string ToString() => $"{Platform}:{NativeId}";
}

public sealed record ProcessIdentity(
    int Pid,
    string? ExecutablePath,
    string? ExecutableName,
    string? Publisher,
    string? BundleId,
    string? DesktopId,
    string? WindowClass);

public readonly record struct RectInt(int X, int Y, int Width, int Height);

public readonly record struct WindowId(string Value)
{
    public override string ToString() => Value;

    public static WindowId Parse(string value)
    {
        // Rejects null, empty or whitespace input with an exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return new WindowId(value);
    }
}
