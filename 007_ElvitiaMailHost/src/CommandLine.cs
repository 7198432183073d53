/*
 * Turns the process arguments into a ServeOptions for the serve verb. Parse checks the verb, then
 * hands the whole array to Demand, which rejects unknown options and flags given inline values
 * before any value is read. Parse then walks the arguments again and assigns each value. Both
 * loops use Split to separate "--name=value" and consult Options to decide whether the next
 * argument is consumed as a value, so the two must stay in step. A single bare argument becomes
 * the mailbox directory, and the required settings are checked after the loop.
 */
namespace Elvitia.Mail.Host;

/// <summary>
/// Reads the command line.
/// </summary>
public static class CommandLine
{
    /// <summary>The verbs this tool understands as a first argument.</summary>
    public static IReadOnlySet<string> Verbs { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "serve",
    };

    /// <summary>
    /// Parses <paramref name="args"/>, which are the process arguments with the
    /// program name removed.
    /// </summary>
    public static ServeOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The verb is matched without regard to case, so "SERVE" is accepted as well.
        if (args.Length == 0 || !Verbs.Contains(args[0]))
        {
            throw new ArgumentException(
                "Usage: dmail serve <mailboxDir> --address <ip> --port <n> --mail-domain <domain> …");
        }

        // Demand runs before any value is parsed, so an unknown option is reported ahead of a bad
        // or missing value.
        Demand(args);

        // These are the defaults. A missing --smtp-port stays 0 and is accepted, but a missing
        // --port is refused after the loop.
        string? mailboxDirectory = null;
        var address = "127.0.0.1";
        var port = 0;
        var smtpAddress = "127.0.0.1";
        var smtpPort = 0;
        var smtpProxyProtocol = false;
        string? outboundProxy = null;
        var tokensPath = "";
        var secretsDirectory = "";
        var mailDomains = new List<string>();
        var hostname = "";
        var dkimSelector = "elvitia";

        // Index 0 holds the verb, so scanning starts at 1.
        for (var i = 1; i < args.Length; i++)
        {
            var argument = args[i];
            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                // Only one bare argument is allowed; a second one throws.
                if (mailboxDirectory is not null)
                {
                    throw new ArgumentException($"Unexpected argument '{argument}'.");
                }

                mailboxDirectory = argument;
                continue;
            }

            Split(argument, out var name, out var inline);

            // Demand has already refused unknown names, so a false here means a flag. Only
            // --smtp-proxy-protocol is a flag in Options.
            Options.TryGetValue(name, out var needsValue);
            if (!needsValue)
            {
                if (name.Equals("--smtp-proxy-protocol", StringComparison.OrdinalIgnoreCase))
                {
                    smtpProxyProtocol = true;
                }
                continue;
            }

            // An inline value wins. Otherwise the next argument is consumed by advancing i, so
            // "--port 8080" uses two slots and "--port=8080" uses one. "--port=" gives an empty
            // inline value, which the next check refuses.
            var value = inline ?? (i + 1 < args.Length ? args[++i] : null);
            // A value that starts with "--" is refused here. For example, "--hostname --port 25"
            // reports that --hostname needs a value.
            if (string.IsNullOrEmpty(value) || value.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException($"Option '{name}' needs a value.");
            }

            // Options ignores case, so the name is lowered to match the lowercase labels.
            switch (name.ToLowerInvariant())
            {
                case "--address":
                    address = value;
                    break;
                case "--port":
                    port = ParseInt(name, value);
                    break;
                case "--smtp-address":
                    smtpAddress = value;
                    break;
                case "--smtp-port":
                    smtpPort = ParseInt(name, value);
                    break;
                case "--outbound-proxy":
                    outboundProxy = value;
                    break;
                case "--tokens":
                    tokensPath = value;
                    break;
                case "--secrets":
                    secretsDirectory = value;
                    break;
                case "--mail-domain":
                    // --mail-domain may repeat; each value is trimmed and lowercased before the
                    // filtering below.
                    mailDomains.Add(value.Trim().ToLowerInvariant());
                    break;
                case "--hostname":
                    hostname = value;
                    break;
                case "--dkim-selector":
                    dkimSelector = value;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(mailboxDirectory))
        {
            throw new ArgumentException("serve needs a mailbox directory.");
        }

        // Blank entries and duplicates are dropped while first-seen order is kept. "--mail-domain
        // Example.org --mail-domain example.org" leaves one entry, and the first remaining entry
        // becomes MailDomain.
        mailDomains = mailDomains.Where(d => d.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (mailDomains.Count == 0)
        {
            throw new ArgumentException("serve needs --mail-domain.");
        }
        // ParseInt already refuses negatives, so this catches the default 0.
        if (port <= 0)
        {
            throw new ArgumentException("serve needs --port.");
        }

        return new ServeOptions
        {
            MailboxDirectory = mailboxDirectory,
            Address = address,
            Port = port,
            SmtpAddress = smtpAddress,
            SmtpPort = smtpPort,
            SmtpProxyProtocol = smtpProxyProtocol,
            OutboundProxy = outboundProxy,
            TokensPath = tokensPath,
            SecretsDirectory = secretsDirectory,
            MailDomain = mailDomains[0],
            MailDomains = mailDomains,
            Hostname = hostname,
            DkimSelector = string.IsNullOrWhiteSpace(dkimSelector) ? "elvitia" : dkimSelector,
        };
    }

    /// <summary>
    /// The options <c>serve</c> reads, and whether each one takes a value.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> Options { get; } = new Dictionary<string, bool>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["--address"] = true,
        ["--port"] = true,
        ["--smtp-address"] = true,
        ["--smtp-port"] = true,
        ["--smtp-proxy-protocol"] = false,
        ["--outbound-proxy"] = true,
        ["--tokens"] = true,
        ["--secrets"] = true,
        ["--mail-domain"] = true,
        ["--hostname"] = true,
        ["--dkim-selector"] = true,
    };

    /// <summary>
    /// Refuses any option this command does not read.
    /// </summary>
    /// <remarks>
    /// Any option that is not in <see cref="Options"/> is an error, as is a value
    /// given inline to an option that takes none. Values are skipped rather than
    /// tested, since a value may legitimately look like an option.
    /// </remarks>
    public static void Demand(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // Index 0 is skipped because it holds the verb, and bare arguments are passed over.
        for (var index = 1; index < args.Length; index++)
        {
            var argument = args[index];
            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            Split(argument, out var name, out var inline);
            if (!Options.TryGetValue(name, out var needsValue))
            {
                throw new ArgumentException(
                    $"there is no option called '{name}'. " +
                    $"This command understands {string.Join(", ", Options.Keys.Order(StringComparer.Ordinal))}");
            }

            if (!needsValue && inline is not null)
            {
                throw new ArgumentException($"Option '{name}' does not take a value.");
            }
            // The value that follows is skipped so it is never tested as an option name, which
            // keeps this loop in step with Parse.
            if (needsValue && inline is null)
            {
                index++;
            }
        }
    }

    private static void Split(string argument, out string name, out string? inline)
    {
        // The split is at the first '=', so "--hostname=a=b" gives the name "--hostname" and the
        // value "a=b".
        var equals = argument.IndexOf('=', StringComparison.Ordinal);
        if (equals < 0)
        {
            name = argument;
            inline = null;
            return;
        }
        name = argument[..equals];
        inline = argument[(equals + 1)..];
    }

    private static int ParseInt(string name, string value)
    {
        // A value that int.TryParse rejects, or one below zero, throws. Zero is allowed here.
        if (!int.TryParse(value, out var result) || result < 0)
        {
            throw new ArgumentException($"Option '{name}' expects a non-negative integer.");
        }
        return result;
    }
}
