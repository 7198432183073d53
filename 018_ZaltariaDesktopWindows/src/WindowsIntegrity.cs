using System.Runtime.InteropServices;
using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Mandatory integrity levels (UIPI): a process cannot send synthetic input to a window of a
/// process with a higher integrity level than its own.
/// </summary>
internal static class WindowsIntegrity
{
    private const int HighIntegrity = 0x3000;

    /// <summary>True when this process runs below high integrity (not elevated).</summary>
    public static bool CurrentIsLimited() => LevelOf(Kernel32.GetCurrentProcess()) < HighIntegrity;

    public static bool ForegroundBlocksSyntheticInput()
    {
        var foreground = User32.GetForegroundWindow();
        return foreground != 0 && WindowBlocksSyntheticInput(foreground);
    }

    /// <summary>
    /// True when the window's process has a higher integrity level than this one, or when its level
    /// cannot be read (an elevated process refuses the token query).
    /// </summary>
    public static bool WindowBlocksSyntheticInput(nint hWnd)
    {
        _ = User32.GetWindowThreadProcessId(hWnd, out var pid);
        if (pid == 0) return false;
        var current = LevelOf(Kernel32.GetCurrentProcess());
        var process = Kernel32.OpenProcess(Kernel32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return true;
        try
        {
            var level = LevelOf(process);
            return level < 0 || level > current;
        }
        finally
        {
            _ = Kernel32.CloseHandle(process);
        }
    }

    /// <summary>The process token's integrity RID, or -1 when it cannot be read.</summary>
    private static int LevelOf(nint process)
    {
        if (!Advapi32.OpenProcessToken(process, Advapi32.TOKEN_QUERY, out var token)) return -1;
        try
        {
            _ = Advapi32.GetTokenInformation(token, Advapi32.TokenIntegrityLevel, 0, 0, out var size);
            if (size <= 0) return -1;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!Advapi32.GetTokenInformation(token, Advapi32.TokenIntegrityLevel, buffer, size, out _)) return -1;
                // TOKEN_MANDATORY_LABEL starts with SID_AND_ATTRIBUTES, whose first field is the SID.
                var sid = Marshal.ReadIntPtr(buffer);
                var count = Marshal.ReadByte(Advapi32.GetSidSubAuthorityCount(sid));
                return Marshal.ReadInt32(Advapi32.GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            _ = Kernel32.CloseHandle(token);
        }
    }
}
