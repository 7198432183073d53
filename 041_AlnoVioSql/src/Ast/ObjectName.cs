using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// Qualified SQL name (e.g. <c>tags</c> or <c>db.dbo.tags</c>) represented as the ordered list of
/// its dot-separated parts.
/// </summary>
public sealed record ObjectName(SourceSpan Span, IReadOnlyList<NamePart> Parts) : SqlNode(Span)
{
    /// <summary>Trailing segment, which carries the table name itself.</summary>
    public NamePart Name => Parts[^1];

    /// <summary>
    /// Optional schema segment. Returns <c>null</c> when the reference has fewer than two parts.
    /// </summary>
    public NamePart? Schema => Parts.Count >= 2 ? Parts[^2] : null;

    /// <summary>
    /// Optional database segment. Returns <c>null</c> when the reference has fewer than three parts.
    /// </summary>
    public NamePart? Database => Parts.Count >= 3 ? Parts[^3] : null;

    /// <inheritdoc />
    public override string ToString() => string.Join('.', Parts);
}

/// <summary>
/// Identifier part with a flag for whether it was quoted in source.
/// </summary>
public readonly record struct NamePart(string Value, bool IsDelimited)
{
    /// <inheritdoc />
    public override string ToString() => Value;
}
