using System.Runtime.InteropServices;

namespace Zaltaria.Desktop.Windows.Native;

internal static class Advapi32
{
    public const uint TOKEN_QUERY = 0x0008;
    public const int TokenIntegrityLevel = 25;

    [DllImport("advapi32.dll", SetLastError = true)] public static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);
    [DllImport("advapi32.dll", SetLastError = true)] public static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, nint tokenInformation, int tokenInformationLength, out int returnLength);
    [DllImport("advapi32.dll")] public static extern nint GetSidSubAuthority(nint pSid, uint nSubAuthority);
    [DllImport("advapi32.dll")] public static extern nint GetSidSubAuthorityCount(nint pSid);
}
