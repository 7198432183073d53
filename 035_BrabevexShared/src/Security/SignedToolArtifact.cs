using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Brabevex.Shared.Dto;

namespace Brabevex.Shared.Security;

/// <summary>
/// Offline storage for promoted tool artifacts. A signed artifact is the
/// JSON envelope written durably and verified against
/// the known public key on every load; a tampered or unsigned file
/// verifies false rather than being trusted.
/// </summary>
public static class SignedToolArtifact
{
    /// <summary>Writes a signed response to disk (durably, via temp-then-replace).</summary>
    public static void Save(string path, ToolResponse response)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(response);
        // An unsigned response is refused at save time, because TryLoadVerified would reject it on
        // every later load anyway.
        if (string.IsNullOrEmpty(response.Signature))
            throw new ArgumentException("response must be signed before offline save", nameof(response));

        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so the file goes to the current directory and
        // nothing is created.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(response, TransportJsonContext.Default.ToolResponse);
        // The temp file sits beside the target so the move stays on one volume and can replace the
        // target whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        // Overwrite atomically so a crash mid-write cannot leave a torn artifact.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Loads a stored artifact, or null when absent or unreadable. Does NOT verify.</summary>
    public static ToolResponse? TryLoad(string path)
    {
        // Absent, non-JSON or badly formatted files give null, but IO and permission errors still
        // throw to the caller.
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize(json, TransportJsonContext.Default.ToolResponse);
        }
        catch (JsonException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Loads and verifies against the known public key: returns the response
    /// only when the stored signature matches; null when absent, unsigned,
    /// malformed, or tampered.
    /// </summary>
    public static ToolResponse? TryLoadVerified(string path, ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // Verification runs on the deserialized record, not the raw file bytes, so JSON whitespace
        // or property order in the file never changes the outcome.
        var response = TryLoad(path);
        return response is not null && ToolSignature.Verify(response, publicKey) ? response : null;
    }
}
