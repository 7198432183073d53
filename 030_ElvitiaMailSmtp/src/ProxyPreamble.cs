using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// Reads the HAProxy PROXY protocol preamble (v1 text or v2 binary) that a fronting proxy sends
/// before the SMTP session. Reads exactly the preamble's bytes, so the stream is left at the
/// first byte of the SMTP conversation.
/// </summary>
public static class ProxyPreamble
{
    private static readonly byte[] V2Signature = [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A];

    /// <summary>v1 lines are at most 107 bytes including CRLF.</summary>
    private const int V1MaxLength = 107;

    /// <summary>
    /// The source address, or null for a preamble that names none (v1 UNKNOWN, v2 LOCAL or an
    /// unspecified family). Throws <see cref="InvalidDataException"/> when no valid preamble is sent.
    /// </summary>
    public static async Task<ProxySource?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var first = new byte[1];
        await stream.ReadExactlyAsync(first, cancellationToken).ConfigureAwait(false);
        return first[0] switch
        {
            (byte)'P' => await ReadV1Async(stream, cancellationToken).ConfigureAwait(false),
            0x0D => await ReadV2Async(stream, cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidDataException("No PROXY preamble."),
        };
    }

    private static async Task<ProxySource?> ReadV1Async(Stream stream, CancellationToken cancellationToken)
    {
        var line = new List<byte> { (byte)'P' };
        var one = new byte[1];
        while (line.Count < 2 || line[^2] != '\r' || line[^1] != '\n')
        {
            if (line.Count >= V1MaxLength)
                throw new InvalidDataException("PROXY line too long.");
            await stream.ReadExactlyAsync(one, cancellationToken).ConfigureAwait(false);
            line.Add(one[0]);
        }
        // PROXY <TCP4|TCP6|UNKNOWN> <src> <dst> <sport> <dport>
        var parts = Encoding.ASCII.GetString(line.ToArray(), 0, line.Count - 2).Split(' ');
        if (parts[0] != "PROXY" || parts.Length < 2)
            throw new InvalidDataException("Malformed PROXY line.");
        if (parts[1] == "UNKNOWN")
            return null;
        if (parts.Length != 6 || (parts[1] != "TCP4" && parts[1] != "TCP6") || !IPAddress.TryParse(parts[2], out var source))
            throw new InvalidDataException("Malformed PROXY line.");
        return new ProxySource(source);
    }

    private static async Task<ProxySource?> ReadV2Async(Stream stream, CancellationToken cancellationToken)
    {
        // The first signature byte is already read; the rest, then ver/cmd, family and length.
        var header = new byte[V2Signature.Length - 1 + 4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        if (!header.AsSpan(0, V2Signature.Length - 1).SequenceEqual(V2Signature.AsSpan(1)))
            throw new InvalidDataException("Malformed PROXY v2 signature.");
        var versionCommand = header[V2Signature.Length - 1];
        var family = header[V2Signature.Length];
        var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(V2Signature.Length + 1));
        if (versionCommand >> 4 != 2)
            throw new InvalidDataException("Unsupported PROXY version.");
        var block = new byte[length];
        await stream.ReadExactlyAsync(block, cancellationToken).ConfigureAwait(false);
        // LOCAL (health checks from the proxy itself) carries no client.
        if ((versionCommand & 0x0F) == 0)
            return null;
        return (family >> 4) switch
        {
            1 when length >= 12 => new ProxySource(new IPAddress(block.AsSpan(0, 4))),
            2 when length >= 36 => new ProxySource(new IPAddress(block.AsSpan(0, 16))),
            _ => null,
        };
    }
}
