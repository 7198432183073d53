using System.Text;

namespace FenbeTix.Core.Git.Protocol;

/// <summary>
/// Git pkt-line framing: four hex digits of total length (prefix included), then the payload.
/// </summary>
public static class PktLine
{
    /// <summary>Largest length a pkt-line may state.</summary>
    public const int MaxLength = 65520;

    public static byte[] Flush => "0000"u8.ToArray();

    public static byte[] EncodeRaw(byte[] payload)
    {
        var length = payload.Length + 4;
        if (length > MaxLength)
            throw new ArgumentException($"pkt-line payload too long: {payload.Length} bytes");
        var frame = new byte[length];
        Encoding.ASCII.GetBytes(length.ToString("x4"), frame);
        payload.CopyTo(frame, 4);
        return frame;
    }
}
