using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Elvitia.Protos.V1;

namespace Zaltaria.Host.Orc;

/// <summary>
/// Stable identity for a physical machine running ZALTARIA.
///
/// The machine id is kept as a <c>zaltaria-machine:&lt;MachineId&gt;</c>
/// release-group tag so host rows belonging to the same machine can be
/// identified even when their display name differs.
/// </summary>
public static class HostMachineIdentity
{
    public const string ReleaseGroupPrefix = "zaltaria-machine:";

    public static string DisplayName => Environment.MachineName + " ZALTARIA";

    public static string ReleaseGroupTag(string machineId) => ReleaseGroupPrefix + machineId;

    public static bool IsMachineTag(string? releaseGroup)
        => !string.IsNullOrWhiteSpace(releaseGroup)
        && releaseGroup.StartsWith(ReleaseGroupPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On Windows this uses the registry MachineGuid; elsewhere, or when that read fails, it uses
    /// 16 hex chars (64 bits) of a SHA-256 over the machine name and OS version, which changes if
    /// either changes.
    /// </summary>
    public static string GetMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            var windowsId = ReadWindowsMachineGuid();
            if (!string.IsNullOrWhiteSpace(windowsId))
                return windowsId.Trim();
        }

        // The NUL separator keeps pairs such as "ab"+"c" and "a"+"bc" from hashing the same.
        var stableFallback = Environment.MachineName + "\0" + Environment.OSVersion.VersionString;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stableFallback))).ToLowerInvariant();
        return hash[..16];
    }

    /// <summary>Best non-offline ZALTARIA row for this machine, preferring desktop rows and then the latest heartbeat.</summary>
    public static Elvitia.Protos.V1.Host? FindSameMachine(
        IEnumerable<Elvitia.Protos.V1.Host> hosts,
        string displayName,
        string machineName,
        string machineId)
    {
        var tag = ReleaseGroupTag(machineId);
        // Ordering is desktop rows first, then newest heartbeat with a missing heartbeat counted
        // as oldest, then ordinal id so ties resolve the same way every time.
        return hosts
            .Where(h => h.Status != HostStatus.Offline)
            .Where(h => IsSameMachine(h, displayName, machineName, tag))
            .OrderByDescending(h => h.ZaltariaDesktop)
            .ThenByDescending(h => h.DateLastHeartbeat?.ToDateTime() ?? DateTime.MinValue)
            .ThenBy(h => h.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    internal static bool IsSameMachine(
        Elvitia.Protos.V1.Host host,
        string displayName,
        string machineName,
        string releaseGroupTag)
    {
        // A matching release-group tag wins regardless of name; otherwise the name must equal the
        // display name, the bare machine name, or the machine name plus " ZALTARIA", ignoring case.
        if (!string.IsNullOrWhiteSpace(host.ReleaseGroup)
            && string.Equals(host.ReleaseGroup, releaseGroupTag, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Fall back to exact display-name matches.
        if (string.IsNullOrWhiteSpace(host.Name)) return false;
        if (string.Equals(host.Name, displayName, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(host.Name, machineName, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(host.Name, machineName + " ZALTARIA", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
