// Stand-in for the Orc sign-in/orchestrator service (an outside server): its operator's way to
// command a connected host. Each stdin line `send <host name> <CommandName> <json payload>` goes
// over that host's HostsProto.Connect stream as a Command; every reply is printed as JSON.
using System.Reflection;
using System.Runtime.InteropServices;
using Elvitia.Protos.V1;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace OrcStandIn;

public static class OrcCommandLine
{
    /// <summary>Every message of the protos, to parse a payload by its name and print a reply's Any.</summary>
    private static readonly TypeRegistry Registry = TypeRegistry.FromFiles(typeof(Command).Assembly.GetTypes()
        .Where(t => !t.ContainsGenericParameters)
        .Select(t => t.GetProperty("Descriptor", BindingFlags.Public | BindingFlags.Static)?.GetValue(null))
        .OfType<FileDescriptor>().ToArray());

    [DllImport("libc")] private static extern int tcgetpgrp(int fd);
    [DllImport("libc")] private static extern int getpgrp();

    public static async Task RunAsync(IServiceProvider services, CancellationToken ct)
    {
        // Started in a shell's background (`... &`), a read of the terminal would stop the whole server.
        if (!Console.IsInputRedirected && !OperatingSystem.IsWindows() && tcgetpgrp(0) != getpgrp()) return;
        var (input, output) = (Console.In, Console.Out);
        var hub = services.GetRequiredService<OrcHostHub>();
        var store = services.GetRequiredService<OrcStore>();
        var formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithTypeRegistry(Registry));
        while (await input.ReadLineAsync(ct) is { } line)
        {
            var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) continue;
            try
            {
                if (parts[0] != "send" || parts.Length < 3)
                    throw new ArgumentException("usage: send <host name> <CommandName> <json payload>");
                var host = store.FindSecretKeyByName(parts[1]) ?? throw new ArgumentException($"No host named {parts[1]}.");
                var type = Registry.Find(Command.Descriptor.File.Package + "." + parts[2]) ?? throw new ArgumentException($"No message {parts[2]}.");
                var payload = JsonParser.Default.Parse(parts.Length > 3 ? parts[3] : "{}", type);
                await hub.SendAsync(host.AccountId, new Command { Name = parts[2], Payload = Any.Pack(payload) },
                    reply => output.WriteLine(formatter.Format(reply)), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                output.WriteLine($"error: {ex.Message}");
            }
        }
    }
}
