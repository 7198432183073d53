/*
 * Handles command-line arguments that do not start the server: it prints help, manages the Windows
 * service through WindowsServiceInstaller, or calls the running host's local HTTP API with the
 * admin token. TryHandleNonServerCommands returns false when there are no arguments or the first
 * one names a server mode, which leaves startup to the caller. Otherwise it returns true with an
 * exit code of 0 for success or 1 for failure. Every HTTP command goes through RunHttp, which
 * reads the token file, resolves the listen URL, sends one request with a 10-second timeout and
 * prints the response body.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Zaltaria.Core.Config;

namespace Zaltaria.Host.Cli;

public static class CliDispatcher
{
    /// <summary>
    /// Returns true for every command it consumes, unknown ones included, so the caller should exit
    /// with exitCode instead of starting the server. Only the first argument is lower-cased before
    /// matching, so "STATUS" matches "status".
    /// </summary>
    public static bool TryHandleNonServerCommands(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0)
            return false;

        var cmd = args[0].ToLowerInvariant();
        if (cmd is "run" or "serve" or "--service" or "--host")
            return false;

        switch (cmd)
        {
            case "help":
            case "--help":
            case "-h":
                PrintHelp();
                exitCode = 0;
                return true;

            case "install-service":
                // Each service command checks the OS first and returns 1 outside Windows; on
                // Windows the installer's return value becomes the exit code unchanged.
                if (!OperatingSystem.IsWindows())
                {
                    Console.Error.WriteLine("Windows only.");
                    exitCode = 1;
                    return true;
                }
                // Passes the running executable's path, or the bare file name when ProcessPath is
                // null.
                exitCode = WindowsServiceInstaller.InstallAndStart(Environment.ProcessPath ?? "Zaltaria.Host.exe");
                return true;

            case "ensure-service":
                if (!OperatingSystem.IsWindows())
                {
                    Console.Error.WriteLine("Windows only.");
                    exitCode = 1;
                    return true;
                }
                exitCode = WindowsServiceInstaller.Start();
                return true;

            case "stop-service":
                if (!OperatingSystem.IsWindows())
                {
                    Console.Error.WriteLine("Windows only.");
                    exitCode = 1;
                    return true;
                }
                exitCode = WindowsServiceInstaller.TryStop();
                return true;

            case "restart-service":
                if (!OperatingSystem.IsWindows())
                {
                    Console.Error.WriteLine("Windows only.");
                    exitCode = 1;
                    return true;
                }
                exitCode = WindowsServiceInstaller.Restart();
                return true;

            case "uninstall-service":
                if (!OperatingSystem.IsWindows())
                {
                    Console.Error.WriteLine("Windows only.");
                    exitCode = 1;
                    return true;
                }
                exitCode = WindowsServiceInstaller.Uninstall();
                return true;

            case "status":
                // Blocks on the async call because this method is synchronous;
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException.
                exitCode = RunHttpGet(args, "/api/v1/status").GetAwaiter().GetResult();
                return true;

            case "agent":
                exitCode = RunAgent(args).GetAwaiter().GetResult();
                return true;

            case "app":
                exitCode = RunApp(args).GetAwaiter().GetResult();
                return true;

            case "history":
                exitCode = RunHttpGet(args, "/api/v1/history?take=50").GetAwaiter().GetResult();
                return true;

            default:
                Console.Error.WriteLine($"Unknown command '{args[0]}'. Try: Zaltaria.Host help");
                exitCode = 1;
                return true;
        }
    }

    private static void PrintHelp()
    {
        Console.WriteLine("""
ZALTARIA host

  Zaltaria.Host [run]              Start host (console / service lifetime)
  Zaltaria.Host --service          SCM watchdog (spawns --host in the user session)
  Zaltaria.Host --host             Interactive session host (tray + capture)
  Zaltaria.Host status             GET /api/v1/status (requires running host)
  Zaltaria.Host agent list|add|revoke
  Zaltaria.Host app list
  Zaltaria.Host history
  Zaltaria.Host install-service    Register and start the ZALTARIA Windows Service
  Zaltaria.Host restart-service    Stop and start the ZALTARIA Windows Service
  Zaltaria.Host ensure-service     Start the ZALTARIA Windows Service if it is stopped
  Zaltaria.Host stop-service       Stop the ZALTARIA Windows Service
  Zaltaria.Host uninstall-service  Stop and delete the ZALTARIA Windows Service

Env:
  ZALTARIA_CONFIG_ROOT   Override config directory (tests)
  ZALTARIA_LISTEN_URL    Override listen URL (default http://127.0.0.1:17322)
""");
    }

    /// <summary>
    /// args[0] is "agent", so the subcommand is args[1], matched case-insensitively; a missing
    /// subcommand prints usage and returns 1.
    /// </summary>
    private static async Task<int> RunAgent(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: Zaltaria.Host agent list|add --name <name>|revoke --id <id>");
            return 1;
        }

        var sub = args[1].ToLowerInvariant();
        return sub switch
        {
            "list" => await RunHttpGet(args, "/api/v1/agents"),
            "add" => await CreateAgent(args),
            "revoke" => await RevokeAgent(args),
            _ => Fail($"Unknown agent subcommand '{sub}'")
        };
    }

    private static async Task<int> RunApp(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: Zaltaria.Host app list");
            return 1;
        }

        return args[1].ToLowerInvariant() switch
        {
            "list" => await RunHttpGet(args, "/api/v1/apps"),
            _ => Fail("Only 'app list' is implemented in S1; use web UI or POST /api/v1/apps for upsert.")
        };
    }

    private static async Task<int> CreateAgent(string[] args)
    {
        // --name is tried before -n, and each lookup takes the value after the first matching
        // flag.
        var name = GetOption(args, "--name") ?? GetOption(args, "-n");
        if (string.IsNullOrWhiteSpace(name))
        {
            Console.Error.WriteLine("agent add requires --name");
            return 1;
        }

        // Serializing an anonymous type produces {"name":"..."}, with the serializer handling
        // escaping.
        var body = JsonSerializer.Serialize(new { name });
        return await RunHttp("POST", "/api/v1/agents", body);
    }

    private static async Task<int> RevokeAgent(string[] args)
    {
        var id = GetOption(args, "--id");
        if (string.IsNullOrWhiteSpace(id))
        {
            Console.Error.WriteLine("agent revoke requires --id");
            return 1;
        }

        // Escaping keeps the id inside one path segment, so "a/b" is sent as "a%2Fb".
        return await RunHttp("DELETE", $"/api/v1/agents/{Uri.EscapeDataString(id)}", null);
    }

    private static async Task<int> RunHttpGet(string[] args, string path)
    {
        return await RunHttp("GET", path, null);
    }

    private static async Task<int> RunHttp(string method, string path, string? jsonBody)
    {
        var paths = ZaltariaPaths.FromEnvironment();
        if (!File.Exists(paths.AdminTokenPath))
        {
            Console.Error.WriteLine("No local admin.token. Pair this host at /ui first, or create admin.token.");
            return 1;
        }

        // Removes surrounding whitespace, then a leading U+FEFF byte order mark, which Trim does
        // not count as whitespace.
        var token = (await File.ReadAllTextAsync(paths.AdminTokenPath)).Trim().TrimStart('\uFEFF');
        if (string.IsNullOrWhiteSpace(token))
        {
            Console.Error.WriteLine("admin.token is empty.");
            return 1;
        }

        // The base URL comes from the resolved listen URL with any trailing slash removed, and
        // each request path is resolved against it.
        var baseUrl = HostApplication.LocalUrl(HostApplication.ResolveListenUrl(paths)).TrimEnd('/');
        using var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

        try
        {
            using var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            Console.WriteLine(body);
            // The body is printed whatever the status; any non-success status gives exit code 1.
            return response.IsSuccessStatusCode ? 0 : 1;
        }
        catch (HttpRequestException ex)
        {
            Console.Error.WriteLine($"Host not reachable at {baseUrl}: {ex.Message}");
            Console.Error.WriteLine("Start the host first: Zaltaria.Host run");
            return 1;
        }
    }

    private static string? GetOption(string[] args, string name)
    {
        // The loop stops one short of the end so args[i + 1] always exists, and the first
        // case-insensitive match wins. A flag given as the last argument yields null:
        // ["agent","add","--name"] returns null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }

    /// <summary>
    /// Lets a switch arm write the error and produce exit code 1 in a single expression.
    /// </summary>
    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
