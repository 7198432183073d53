namespace Elvitia.Markdown.Services;

/// <summary>The raw editor's toolbar commands and the Markdown each one writes.</summary>
public static class ToolbarCommands
{
    public static IReadOnlyList<ToolbarItem> Format { get; } =
    [
        new("paragraph", "Paragraph"),
        new("h1", "Heading 1"),
        new("h2", "Heading 2"),
        new("h3", "Heading 3"),
        ToolbarItem.Separator,
        new("quote", "Quote"),
        new("code", "Inline code"),
        new("codeblock", "Code block"),
    ];

    public static IReadOnlyList<ToolbarItem> Lists { get; } =
    [
        new("ul", "Bulleted list"),
        new("ol", "Numbered list"),
        new("task", "Task list"),
    ];

    public static IReadOnlyList<ToolbarItem> Insert { get; } =
    [
        new("table", "Table"),
        new("hr", "Horizontal rule"),
        ToolbarItem.Separator,
        new("math", "Math block"),
        new("mermaid", "Mermaid diagram"),
    ];

    /// <summary>Markers around the selection for inline styles; null for other commands.</summary>
    public static (string Before, string After)? InlineWrap(string id) => id switch
    {
        "bold" => ("**", "**"),
        "italic" => ("*", "*"),
        "underline" => ("<u>", "</u>"),
        "strike" => ("~~", "~~"),
        "code" => ("`", "`"),
        _ => null,
    };

    /// <summary>Block marker that replaces the current line's marker; "" for paragraph, null for other commands.</summary>
    public static string? LinePrefix(string id) => id switch
    {
        "paragraph" => "",
        "h1" => "# ",
        "h2" => "## ",
        "h3" => "### ",
        "quote" => "> ",
        "ul" => "- ",
        "ol" => "1. ",
        "task" => "- [ ] ",
        _ => null,
    };
}
