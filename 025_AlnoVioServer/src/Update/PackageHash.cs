using System.Security.Cryptography;

namespace AlnoVio.Server.Update;

/// <summary>SHA-256 of an update package, as the manifest lists it (lower-case hex).</summary>
public static class PackageHash
{
    public static byte[] HashStream(Stream stream) => SHA256.HashData(stream);

    public static string ToHex(byte[] hash) => Convert.ToHexStringLower(hash);
}
