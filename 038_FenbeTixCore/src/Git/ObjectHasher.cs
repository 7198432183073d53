namespace FenbeTix.Core.Git;

/// <summary>
/// Object id helpers.
/// </summary>
public static class ObjectHasher
{
    /// <summary>40 hex characters to the 20 raw bytes git writes in trees.</summary>
    public static byte[] ShaToBytes(string sha)
    {
        if (sha is not { Length: 40 })
            throw new FormatException($"Invalid object id: {sha}");
        return Convert.FromHexString(sha);
    }
}
