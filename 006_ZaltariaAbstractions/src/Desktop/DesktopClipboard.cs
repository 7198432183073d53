using System;
using System.Text;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>
/// The session clipboard, remote ⇆ local: whole text, UTF-8, paste-sized only. Two names for it, one for the
/// media lane (<see cref="Mime"/>) and one for the control command (<see cref="CommandKey"/>).
/// </summary>
public static class DesktopClipboard
{
    /// <summary>Control command name for the clipboard.</summary>
    public const string CommandKey = "clipboard";

    /// <summary>The media type for clipboard text.</summary>
    public const string Mime = "text/clipboard";

    /// <summary>Character cap on clipboard text.</summary>
    public const int MaxChars = 16000;

    /// <summary>Media <c>kind</c> byte for clipboard text.</summary>
    public const int MediaKind = 8;

    /// <summary>
    /// Matching ignores case for both the command and the media type.
    /// </summary>
    public static bool IsCommand(string key) => string.Equals(key, CommandKey, StringComparison.OrdinalIgnoreCase);

    public static bool IsMime(string? mime) => string.Equals(mime, Mime, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Truncate to <see cref="MaxChars"/> *and* to the largest prefix whose UTF-8 byte count also fits under
    /// 65024 bytes (16k characters of 4-byte emoji alone would be 64k), so the send stays below a 65535-byte
    /// message size.
    /// </summary>
    public static string Cap(string? text)
    {
        // Null and empty both return "", never null.
        if (string.IsNullOrEmpty(text)) return "";
        var head = text.Length <= MaxChars ? text : text[..MaxChars];
        const int maxBytes = 65024;
        // Fast path: most text fits within the byte budget, and the trim loop only runs otherwise.
        if (Encoding.UTF8.GetByteCount(head) <= maxBytes) return head;
        var keep = head.Length;
        while (keep > 0 && Encoding.UTF8.GetByteCount(head.AsSpan(0, keep)) > maxBytes) keep--;
        return head[..keep];
    }
}
