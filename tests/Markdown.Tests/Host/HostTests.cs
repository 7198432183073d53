using Elvitia.Markdown.Services;
using Markdown.Tests.ElvitiaMarkdown;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Markdown.Tests.Host;

public class HostTests
{
    [Fact]
    public async Task HostServesTheEditorPageAndSavesAFileThroughItsDocumentService()
    {
        using var dir = new TempDir();
        // The editor's own state files (recents, favorites, session) go to the scratch folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        var file = dir.File("docs/note.md", "# Note");

        // Port 0 lets the system pick a free port; after StartAsync, app.Urls holds the address
        // actually bound.
        await using var app = Elvitia.Markdown.Host.Program.Build(["--urls=http://127.0.0.1:0"]);
        await app.StartAsync();
        using var http = new HttpClient();
        var page = await http.GetStringAsync(app.Urls.First() + "/");
        Assert.Contains("<title>Elvitia Markdown</title>", page);
        Assert.Contains("js/dmd.js", page);

        // Resolved from the running host's container, so opening and saving use the host's
        // registered instance.
        var doc = app.Services.GetRequiredService<MarkdownDocumentService>();
        await doc.OpenPathAsync(file);
        Assert.Contains("<h1 id=\"note\">Note</h1>", doc.RenderHtml());
        doc.SetContent("# Note\n\nmore");
        await doc.SaveAsync();
        Assert.Equal("# Note\n\nmore", File.ReadAllText(file));
        await app.StopAsync();
    }
}
