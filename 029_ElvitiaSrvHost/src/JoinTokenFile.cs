using System.Buffers.Text;
using System.Security.Cryptography;

namespace Elvitia.Srv.Host;

/// <summary>
/// The lead's cluster join token, kept in <c>&lt;state&gt;/join-token</c> (the file the setup form
/// writes, same format: 32 random bytes, base64url).
/// </summary>
public static class JoinTokenFile
{
    public const string FileName = "join-token";

    public static string PathIn(string stateDirectory) => Path.Combine(stateDirectory, FileName);

    /// <summary>The token in the file, or a new one written there when the file is missing or empty.</summary>
    public static string LoadOrCreate(string stateDirectory, out bool created)
    {
        var path = PathIn(stateDirectory);
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            if (existing.Length > 0)
            {
                created = false;
                return existing;
            }
        }
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, token);
        created = true;
        return token;
    }
}
