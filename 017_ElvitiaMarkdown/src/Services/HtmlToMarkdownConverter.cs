using System.Text.RegularExpressions;
using ReverseMarkdown;

namespace Elvitia.Markdown.Services;

/// <summary>Converts CommonMark-ish HTML (from Markdig) back to Markdown for the source editor.</summary>
public static class HtmlToMarkdownConverter
{
    // Placeholders for underline: <u>/<ins> are swapped out before conversion
    // and emitted as inline <u> HTML afterwards.
    private const string UnderlineOpen = "@@DMDU@@";
    /// <summary>
    /// The markers are plain text that the converter leaves alone, so the underline survives
    /// conversion and becomes inline &lt;u&gt; afterwards.
    /// </summary>
    private const string UnderlineClose = "@@DMDC@@";

    private static readonly Converter Converter = new(new Config
    {
        GithubFlavored = true,
        RemoveComments = true,
        SmartHrefHandling = true,
        UnknownTags = Config.UnknownTagsOption.Bypass,
    });

    public static string FromHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Protect <u>/<ins> before conversion and restore them afterwards.
        html = ProtectUnderline(html);
        var md = Converter.Convert(html);
        md = RestoreUnderline(md);
        // Line endings are normalized to \n and output ends with exactly one newline; output that
        // is all whitespace becomes an empty string.
        md = md.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd();
        return md.Length == 0 ? string.Empty : md + "\n";
    }

    private static string ProtectUnderline(string html)
    {
        html = Regex.Replace(html, @"</(?:u|ins)\s*>", UnderlineClose, RegexOptions.IgnoreCase);
        // Closing tags are replaced first; the opening pattern uses \b so tags like <ul> or
        // <input> are not matched.
        html = Regex.Replace(html, @"<(?:u|ins)\b[^>]*>", UnderlineOpen, RegexOptions.IgnoreCase);
        return html;
    }

    private static string RestoreUnderline(string md) =>
        md.Replace(UnderlineOpen, "<u>", StringComparison.Ordinal)
          .Replace(UnderlineClose, "</u>", StringComparison.Ordinal);
}
