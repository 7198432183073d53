namespace Elvitia.Srv.Host;

/// <summary>
/// The switches srvd accepts, mapped to the configuration keys <c>Program.ApplyDirectBindings</c>
/// reads. The setup form starts srvd with these same names.
/// </summary>
public static class CommandLineAliases
{
    public static IDictionary<string, string> Map { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["--role"] = "role",
        ["--state"] = "state",
        ["--name"] = "name",
        ["--lead"] = "lead",
        ["--control-plane"] = "control-plane",
        ["--control-token"] = "control-token",
        ["--join-token"] = "join-token",
        ["--advertise"] = "advertise",
        ["--http-port"] = "http-port",
        ["--https-port"] = "https-port",
        ["--control-port"] = "control-port",
        ["--node-port"] = "node-port",
        ["--bind"] = "bind",
    };
}
