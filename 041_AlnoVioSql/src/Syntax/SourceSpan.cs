using System.Runtime.CompilerServices;

namespace AlnoVio.Sql.Syntax;

/// <summary>
/// A half-open region of source text: where a token or a node begins and how long
/// it is, measured in UTF-16 code units.
/// </summary>
public readonly record struct SourceSpan(int Start, int Length)
{
    /// <summary>The position one past the last character of the span.</summary>
    public int End => Start + Length;

    /// <summary>Whether the span covers no text at all.</summary>
    public bool IsEmpty => Length == 0;

    /// <summary>A zero-length span at <paramref name="position"/>, used where a
    /// diagnostic must point at an insertion rather than at existing text.</summary>
    public static SourceSpan Empty(int position) => new(position, 0);

    /// <summary>
    /// The smallest span that covers both this one and <paramref name="other"/>.
    /// </summary>
    /// <remarks>
    /// How a node whose extent depends on its children derives its own span: an
    /// expression spans from its first token to its last, whatever sits between.
    /// </remarks>
    public SourceSpan To(SourceSpan other)
    {
        // The union also covers any gap between the two spans. For example, [3..5) To [10..12)
        // gives [3..12).
        var start = Math.Min(Start, other.Start);
        return new SourceSpan(start, Math.Max(End, other.End) - start);
    }

    /// <summary>The text this span covers within <paramref name="source"/>.</summary>
    public ReadOnlySpan<char> In(string source) => source.AsSpan(Start, Length);

    /// <inheritdoc />
    public override string ToString() => $"[{Start}..{End})";
}

/// <summary>
/// A line and column position, 1-based as editors number them.
/// </summary>
public readonly record struct LineColumn(int Line, int Column)
{
    /// <inheritdoc />
    public override string ToString() => $"line {Line}, column {Column}";
}

/// <summary>
/// Source text kept with an index of where each line begins, so a character offset
/// can be reported as a line and column and the line itself recovered for a caret.
/// </summary>
public sealed class SourceText
{
    private readonly string _text;
    /// <summary>
    /// Built on the first position query, not in the constructor.
    /// </summary>
    private int[]? _lineStarts;

    /// <summary>Wraps <paramref name="text"/>; the line index is built lazily.</summary>
    public SourceText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _text = text;
    }

    /// <summary>The text itself.</summary>
    public string Text => _text;

    /// <summary>The line and column of the character at <paramref name="offset"/>.</summary>
    public LineColumn PositionOf(int offset)
    {
        // Offsets past the end clamp to the text length, so an end-of-input diagnostic reports the
        // last line.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        var starts = _lineStarts ??= BuildLineStarts(_text);
        var clamped = Math.Min(offset, _text.Length);

        // The greatest line whose start is at or before the offset.
        var index = Array.BinarySearch(starts, clamped);
        if (index < 0)
            index = ~index - 1;

        return new LineColumn(index + 1, clamped - starts[index] + 1);
    }

    /// <summary>The text of the line containing <paramref name="offset"/>, without
    /// its terminator.</summary>
    public ReadOnlySpan<char> LineAt(int offset)
    {
        var starts = _lineStarts ??= BuildLineStarts(_text);
        var line = PositionOf(offset).Line - 1;

        var start = starts[line];
        // The last line runs to the end of the text.
        var end = line + 1 < starts.Length ? starts[line + 1] : _text.Length;

        // Trims the terminator, including both characters of a CR LF pair.
        while (end > start && _text[end - 1] is '\n' or '\r')
            end--;

        return _text.AsSpan(start, end - start);
    }

    private static int[] BuildLineStarts(string text)
    {
        var starts = new List<int> { 0 };

        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                // A carriage-return line feed is one terminator, not two.
                if (i + 1 < text.Length && text[i + 1] == '\n')
                    i++;

                // After a CR LF pair, i has moved onto the LF, so i + 1 is past both characters. A
                // lone CR also ends a line. A terminator at the very end adds an empty final line.
                starts.Add(i + 1);
            }
            else if (text[i] == '\n')
            {
                starts.Add(i + 1);
            }
        }

        return starts.ToArray();
    }
}
