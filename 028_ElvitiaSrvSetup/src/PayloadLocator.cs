namespace Elvitia.Srv.Setup;

/// <summary>Finds the programs this setup package carries, beside the setup executable or in its payload folder.</summary>
internal static class PayloadLocator
{
    public static string? FindSrvd() => Find("srvd");
    public static string? FindSrv() => Find("srv");
    public static string? FindControl() => Find("srvd-control");
    public static string? FindDmail() => Find("dmail");

    private static string? Find(string name)
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "payload") })
            foreach (var file in new[] { name + ".exe", name })
            {
                var path = Path.Combine(dir, file);
                if (File.Exists(path)) return path;
            }
        return null;
    }
}
