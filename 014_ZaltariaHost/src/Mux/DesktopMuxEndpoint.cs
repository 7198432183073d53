/*
 * Chooses the desktop mux base URL: the environment variable first, then the Zaltaria:DesktopMux
 * setting, then a built-in default, with trailing slashes removed. AttachUri derives the WebSocket
 * attach URL from that base.
 */
using Microsoft.Extensions.Configuration;

namespace Zaltaria.Host.Mux;

public static class DesktopMuxEndpoint
{
    public const string DefaultProduction = "https://zaltaria.elvitia.ai";

    public static string Resolve(IConfiguration? config = null)
    {
        var env = Environment.GetEnvironmentVariable("ZALTARIA_DESKTOP_MUX");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim().TrimEnd('/');
        }

        var cfg = config?["Zaltaria:DesktopMux"];
        if (!string.IsNullOrWhiteSpace(cfg))
        {
            return cfg.Trim().TrimEnd('/');
        }

        return DefaultProduction;
    }

    public static Uri AttachUri(string mux)
    {
        var baseUri = new Uri(mux.EndsWith('/') ? mux : mux + "/", UriKind.Absolute);
        var attach = new Uri(baseUri, "/host".TrimStart('/'));
        var builder = new UriBuilder(attach)
        {
            Scheme = attach.Scheme switch
            {
                "https" => "wss",
                "http" => "ws",
                _ => attach.Scheme,
            },
        };
        return builder.Uri;
    }
}
