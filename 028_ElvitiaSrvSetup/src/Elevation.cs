/*
 * Relaunches this setup program through the shell with the "runas" verb, so Windows shows the
 * administrator prompt. The given arguments are re-joined into one command line using the standard
 * Windows quoting rules. The caller can choose to block until the child exits.
 */
namespace Elvitia.Srv.Setup;

internal static class Elevation
{
    public static void RelaunchElevated(string[] args, bool wait = false)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = ThisExecutable(),
            UseShellExecute = true,
            Verb = "runas",
            Arguments = QuoteArgs(args)
        };
        using var child = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Could not start the elevated process.");
        if (wait) child.WaitForExit();
    }

    internal static string ThisExecutable()
    {
        var sibling = Path.Combine(AppContext.BaseDirectory, "Elvitia.Srv.Setup.exe");
        var proc = Environment.ProcessPath;
        // A process named Update.exe is not this program, so the sibling setup exe is preferred
        // over it. If neither file exists, the path is still returned, and only a null path
        // throws.
        if (!string.IsNullOrWhiteSpace(proc)
            && !string.Equals(Path.GetFileName(proc), "Update.exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(proc))
            return proc;
        if (File.Exists(sibling)) return sibling;
        return proc ?? throw new InvalidOperationException("Could not find this executable.");
    }

    internal static string QuoteArgs(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return string.Join(' ', args.Select(QuoteArg));
    }

    internal static string QuoteArg(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Plain tokens pass unchanged, and an empty string becomes "" so it survives as an
        // argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            return value;
        // Example: say "hi" becomes "say \"hi\"". Backslashes before a quote are doubled.
        var escaped = System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // Example: C:\my dir\ becomes "C:\my dir\\", so the last backslash cannot escape the
        // closing quote.
        escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)\z", @"$1$1");
        return "\"" + escaped + "\"";
    }
}
