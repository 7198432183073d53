namespace Elvitia.Srv.Host;

/// <summary>
/// A listen address is not a dial address: a wildcard host (0.0.0.0, [::], +, *) is rewritten to
/// loopback so this machine can connect to it.
/// </summary>
public static class ConnectableEndpoint
{
    public static Uri Rewritten(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return endpoint.Host is "0.0.0.0" or "[::]" or "::" or "+" or "*"
            ? new UriBuilder(endpoint) { Host = "127.0.0.1" }.Uri
            : endpoint;
    }
}
