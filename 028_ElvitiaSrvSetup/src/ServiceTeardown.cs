using Stubs.WindowsServices;

namespace Elvitia.Srv.Setup;

/// <summary>
/// Removes what <see cref="InstallRunner"/> put on the machine: the services and the install
/// directories their programs run from. State (site data) directories stay.
/// </summary>
internal static class ServiceTeardown
{
    public static InstallResult Run()
    {
        var log = new StringWriter();
        var ok = true;
        foreach (var name in new[] { "srvd", "srvd-control" })
        {
            var binary = ServiceControlManager.BinaryPath(name);
            if (binary is null)
            {
                log.WriteLine($"{name}: not installed.");
                continue;
            }
            try
            {
                ServiceControlManager.Delete(name, log);
                var dir = Path.GetDirectoryName(binary);
                if (dir is not null && Directory.Exists(dir))
                {
                    Directory.Delete(dir, recursive: true);
                    log.WriteLine($"Removed {dir}");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ok = false;
                log.WriteLine($"{name}: {ex.Message}");
            }
        }
        return new InstallResult(ok, log.ToString());
    }
}
