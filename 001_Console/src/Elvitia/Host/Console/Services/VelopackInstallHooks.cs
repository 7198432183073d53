using System.Diagnostics;
using System.Runtime.Versioning;
using Velopack;

namespace Elvitia.Host.Console.Services
{
    /// <summary>
    /// Velopack lifecycle hooks.
    /// OnAfterInstall  – fired on fresh install: adds firewall rule + startup registry entry.
    /// OnAfterUpdate   – fired after every update: refreshes firewall + startup paths.
    /// OnBeforeUninstall – fired before files are removed: cleans up firewall + startup entry.
    ///
    /// All operations are wrapped in try-catch — failures are non-fatal
    /// so that the launcher can still relaunch even if these steps partially fail.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class VelopackInstallHooks
    {
        private const string FirewallRuleName = "ElvitiaHost";
        private const string RegistryRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RegistryValueName = "ElvitiaHost";

        public static void OnAfterInstall(SemanticVersion v)
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(processPath)) return;

            // Each step is caught on its own, so a firewall failure does not stop the startup
            // entry from being written.
            try { AddFirewallRule(processPath); } catch { }
            try { SetStartupRegistry(processPath); } catch { }
        }

        public static void OnAfterUpdate(SemanticVersion v)
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(processPath)) return;

            // Refresh firewall rule in case path changed between versions
            try { DeleteFirewallRule(); } catch { }
            try { AddFirewallRule(processPath); } catch { }

            // Refresh startup registry in case install path changed between versions
            try { SetStartupRegistry(processPath); } catch { }
        }

        public static void OnBeforeUninstall(SemanticVersion v)
        {
            try { DeleteFirewallRule(); } catch { }
            try { RemoveStartupRegistry(); } catch { }
        }

        /// <summary>
        /// Adds an inbound Windows Firewall rule allowing the host executable
        /// to accept TCP connections on port 4242 across all network profiles.
        /// </summary>
        private static void AddFirewallRule(string exePath)
        {
            RunNetsh(
                $"advfirewall firewall add rule name=\"{FirewallRuleName}\" " +
                $"dir=in action=allow program=\"{exePath}\" " +
                $"enable=yes profile=any protocol=tcp localport=4242");
        }

        private static void DeleteFirewallRule()
        {
            RunNetsh($"advfirewall firewall delete rule name=\"{FirewallRuleName}\"");
        }

        private static void SetStartupRegistry(string exePath)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(RegistryRunKey, writable: true);
            // If the Run key cannot be opened, there is no startup entry to write, so the step is
            // skipped quietly.
            if (key == null) return;

            // Quote the path so Windows handles spaces in the install folder name
            key.SetValue(RegistryValueName, $"\"{exePath}\"");
        }

        private static void RemoveStartupRegistry()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(RegistryRunKey, writable: true);
            if (key == null) return;

            // A value that is already gone is not an error, so uninstall can run more than once.
            key.DeleteValue(RegistryValueName, throwOnMissingValue: false);
        }

        private static void RunNetsh(string arguments)
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Waits up to 10 seconds. netsh's exit code and output are not checked, so a failed
            // netsh command passes unnoticed.
            proc?.WaitForExit(10_000);
        }
    }
}
