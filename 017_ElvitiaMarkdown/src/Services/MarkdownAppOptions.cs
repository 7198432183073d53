/*
 * Settable options object whose two string properties start with fixed default values.
 */
namespace Elvitia.Markdown.Services;

public sealed class MarkdownAppOptions
{
    public string OrcAppId { get; set; } = "YOUR_ORC_APP_ID";

    public string FenbeTixUrl { get; set; } = "https://git.example";
}
