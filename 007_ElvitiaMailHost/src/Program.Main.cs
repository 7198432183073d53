using Elvitia.Mail.Store;

namespace Elvitia.Mail.Host;

/// <summary>
/// <c>lanlavia serve &lt;mailboxDir&gt; --port N --mail-domain D …</c>: parse, open the store, build, run.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        var options = CommandLine.Parse(args);
        await using var store = await MailboxStore.OpenAsync(options.MailboxDirectory).ConfigureAwait(false);
        var app = MailApplication.Build(options, store);
        await app.RunAsync().ConfigureAwait(false);
    }
}
