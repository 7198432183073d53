namespace AlnoVio.Sql.Syntax;

/// <summary>
/// One problem found in a statement: a stable code, where it is, and why it matters.
/// </summary>
public readonly record struct SqlDiagnostic(SqlErrorCode Code, SourceSpan Span, string Message)
{
    /// <summary>
    /// Renders the diagnostic as its code and message, its position, and the source
    /// line with the offending text underlined.
    /// </summary>
    public string Render(SourceText source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Only the span's start is located, so a span over several lines is underlined on its
        // first line only.
        var position = source.PositionOf(Span.Start);
        var line = source.LineAt(Span.Start);

        // Carets under the offending text, matching tabs in the prefix so the mark
        // lands beneath the right character whatever the editor's tab width.
        var caret = new System.Text.StringBuilder();

        // Tabs are copied and everything else becomes a space, never running past the line's end.
        for (var i = 0; i < position.Column - 1 && i < line.Length; i++)
            caret.Append(line[i] == '\t' ? '\t' : ' ');

        // There is at least one caret, so an empty insertion span still shows, and the carets stop
        // at the line's end. For column 5 on a 10-character line with a span of 20, that is 6
        // carets.
        caret.Append('^', Math.Max(1, Math.Min(Span.Length, line.Length - position.Column + 1)));

        // The DDB prefix and numeric code must match ToString.
        return new System.Text.StringBuilder()
            .Append("DDB").Append((int)Code).Append(": ").Append(Message).AppendLine()
            .Append("  at ").Append(position).AppendLine()
            .Append("  ").Append(line).AppendLine()
            .Append("  ").Append(caret)
            .ToString();
    }

    /// <inheritdoc />
    public override string ToString() => $"DDB{(int)Code}: {Message} {Span}";
}

/// <summary>
/// Thrown when a statement cannot be parsed into a tree.
/// </summary>
/// <remarks>
/// Carrying every diagnostic rather than the first lets a host report all the
/// faults at once, each underlined in the source.
/// </remarks>
public sealed class SqlSyntaxException : Exception
{
    /// <summary>Creates an exception over a failed parse.</summary>
    public SqlSyntaxException(string source, IReadOnlyList<SqlDiagnostic> diagnostics)
        : base(BuildMessage(source, diagnostics))
    {
        Source = source;
        Diagnostics = diagnostics;
    }

    /// <summary>Creates an exception carrying only a message, for faults found after
    /// the tree is built.</summary>
    public SqlSyntaxException(string message) : base(message)
    {
        // The message-only constructors leave Source empty and Diagnostics empty, so consumers
        // cannot assume a diagnostic exists.
        Source = string.Empty;
        Diagnostics = [];
    }

    /// <summary>Creates an exception carrying a message and the fault that caused it.</summary>
    public SqlSyntaxException(string message, Exception innerException) : base(message, innerException)
    {
        Source = string.Empty;
        Diagnostics = [];
    }

    /// <summary>The original statement text.</summary>
    public string Source { get; }

    /// <summary>Every problem found.</summary>
    public IReadOnlyList<SqlDiagnostic> Diagnostics { get; }

    private static string BuildMessage(string source, IReadOnlyList<SqlDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);

        // With an empty list there is no span to render.
        if (diagnostics.Count == 0)
            return "the statement could not be parsed";

        // A null source is treated as empty text, and PositionOf's clamping keeps every span
        // inside it.
        var text = new SourceText(source ?? string.Empty);
        var message = new System.Text.StringBuilder();

        for (var i = 0; i < diagnostics.Count; i++)
        {
            // A blank line separates consecutive renderings.
            if (i > 0)
                message.AppendLine().AppendLine();

            message.Append(diagnostics[i].Render(text));
        }

        return message.ToString();
    }
}
