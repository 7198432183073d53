using System.Globalization;

namespace Elvitia.Srv.Cli;

/// <summary>
/// The parsed command line: <c>srv &lt;group&gt; [verb] [positional ...] [--option value | --switch]</c>.
/// The first argument is the group as typed (so <c>--help</c> and <c>--version</c> reach it), the
/// next positional is the verb and the remaining positionals are <see cref="Rest"/>. An option
/// takes the following argument as its value unless that one starts with <c>--</c> or the option
/// is a known switch; <c>--name=value</c> works too. Options may repeat.
/// </summary>
public sealed class CliArgs
{
    // Options the commands only test for; they never take the next argument as a value.
    private static readonly HashSet<string> Switches = new(StringComparer.OrdinalIgnoreCase)
    {
        "agent", "alnovio", "app", "buckets", "daisimail", "db", "elvitia-db", "elvitia-mail", "follow", "mail",
        "proxied", "proxy", "register", "rewrite-host", "rotate", "spa", "stage", "stopped", "yes",
    };

    private readonly Dictionary<string, List<string>> _options = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _rest = [];

    private CliArgs() { }

    public string? Group { get; private init; }
    public string? Verb { get; private set; }
    public IReadOnlyList<string> Rest => _rest;

    public static CliArgs Parse(string[] args)
    {
        var parsed = new CliArgs { Group = args.Length > 0 ? args[0] : null };
        for (var i = 1; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length == 2)
            {
                if (parsed.Verb is null && parsed._rest.Count == 0) parsed.Verb = arg;
                else parsed._rest.Add(arg);
                continue;
            }

            var name = arg[2..];
            string? value = null;
            var equals = name.IndexOf('=');
            if (equals >= 0)
            {
                value = name[(equals + 1)..];
                name = name[..equals];
            }
            else if (!Switches.Contains(name) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++i];
            }

            if (!parsed._options.TryGetValue(name, out var values))
            {
                parsed._options[name] = values = [];
            }
            if (value is not null) values.Add(value);
        }
        return parsed;
    }

    /// <summary>True when the option was given, with or without a value.</summary>
    public bool Has(string name) => _options.ContainsKey(name);

    /// <summary>The option's last value, or <paramref name="fallback"/> when it has none.</summary>
    public string? Value(string name, string? fallback = null)
        => _options.TryGetValue(name, out var values) && values.Count > 0 ? values[^1] : fallback;

    /// <summary>Every value of a repeated option, in order.</summary>
    public IReadOnlyList<string> Values(string name)
        => _options.TryGetValue(name, out var values) ? values : [];

    public int Int(string name, int fallback)
    {
        var text = Value(name);
        if (text is null) return fallback;
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new CliUsageException($"--{name} must be a whole number, not '{text}'.");
    }
}
