// Stand-in for the Orc sign-in/orchestrator service (an outside server that cannot be had here).
// A local gRPC server (HTTP/2 without TLS) on 127.0.0.1 with only the RPCs the SDK clients and
// the hosts (013 OrcContainer) call.
// It prints each one-time code to its log and keeps users and issued client keys in
// <data>/orc-standin.json.
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace OrcStandIn;

public static class OrcStandInServer
{
    /// <summary>The server on 127.0.0.1:<paramref name="port"/> (0 picks a free port), not yet started.</summary>
    public static WebApplication Build(string dataDirectory, int port, Action<ILoggingBuilder>? logging = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
        logging?.Invoke(builder.Logging);
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(new OrcStore(dataDirectory));
        builder.Services.AddSingleton<OrcHostHub>();
        builder.Services.AddSingleton<OrcMarketplaceService>();
        var app = builder.Build();
        app.MapGrpcService<OrcAuthService>();
        app.MapGrpcService<OrcHostService>();
        app.MapGrpcService<OrcMarketplaceService>();
        app.MapGrpcService<OrcAccountsService>();
        app.MapGrpcService<OrcSkillsService>();
        return app;
    }

    /// <summary>
    /// <c>OrcStandIn [--port N] [--data DIR]</c> serves and takes <c>send</c> lines on stdin
    /// (<see cref="OrcCommandLine"/>); <c>OrcStandIn secret NAME [--data DIR]</c>
    /// registers an app or host and prints its new secret key.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var data = Option(args, "--data") ?? Path.Combine(Environment.CurrentDirectory, "orc-standin-data");
        if (args.Length >= 2 && args[0] == "secret")
        {
            Console.WriteLine(new OrcStore(data).AddSecretKey(args[1]).Key);
            return 0;
        }

        var port = int.TryParse(Option(args, "--port"), out var p) ? p : 5299;
        await using var app = Build(data, port);
        await app.StartAsync();
        _ = Task.Run(() => OrcCommandLine.RunAsync(app.Services, app.Lifetime.ApplicationStopping));
        await app.WaitForShutdownAsync();
        return 0;
    }

    private static string? Option(string[] args, string name)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
