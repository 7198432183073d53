namespace Brabevex.Engine.Substrate;

/// <summary>
/// Factory for opening the native-host encrypted Tier-2 store
/// (<c>tier2l.tlosx</c>) inside a state directory.
///
/// Key management:
/// <list type="bullet">
/// <item>First boot: generate 32 fresh random bytes, write to
/// <c>key.bin</c> in the state directory, and use it as the Tier-2 key.</item>
/// <item>Subsequent boots: read the 32-byte key from
/// <c>key.bin</c> in the state directory.</item>
/// </list>
///
/// Threat model: this is convenience file protection, NOT akin to an
/// OS keychain. The 32-byte key sits next to the encrypted file on the
/// same disk. An attacker with shell access to the machine as the same
/// user can decrypt the blob. The key is high-entropy random, so there
/// is no off-disk brute-force path.
/// </summary>
public static class LocalTier2
{
    public const string StateDirEnvVar = "BRABEVEX_STATE_DIR";

    /// <summary>
    /// Resolve the directory the host's encrypted store should live in.
    /// A non-null <paramref name="explicitPath"/> always wins, and the
    /// <c>BRABEVEX_STATE_DIR</c> env var is consulted next; otherwise null
    /// is returned and the caller picks the host default. See
    /// <see cref="ResolveStateDirWithProvenance"/> for the same logic
    /// with a machine-readable provenance tag.
    /// </summary>
    public static string ResolveStateDir(string? explicitPath = null)
        => ResolveStateDirWithProvenance(explicitPath).Path;

    /// <summary>
    /// State-dir resolution with explicit provenance.
    /// Caller passes an explicit path to win; else
    /// <c>BRABEVEX_STATE_DIR</c>; else <see cref="BrainSourceResolution.HostDefault"/>
    /// with a null path (caller picks the platform path).
    /// </summary>
    public static (string Path, BrainSourceResolution Source) ResolveStateDirWithProvenance(string? explicitPath = null)
    {
        // Whitespace-only explicit paths are treated as absent and fall through to the environment
        // variable rather than being returned.
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return (explicitPath, BrainSourceResolution.Explicit);

        var fromEnv = Environment.GetEnvironmentVariable(StateDirEnvVar);
        if (!string.IsNullOrWhiteSpace(fromEnv))
            return (fromEnv, BrainSourceResolution.EnvironmentVariable);

        // Falls through with a null path; the declared non-nullable string is suppressed, so
        // callers must check Source for HostDefault before using Path.
        return (null!, BrainSourceResolution.HostDefault);
    }

    /// <summary>
    /// Open the encrypted Tier-2 store in <paramref name="stateDir"/>.
    /// On first call this generates a fresh random 32-byte key and
    /// persists it; idempotent against subsequent calls.
    /// </summary>
    /// <param name="stateDir">
    /// The directory the encrypted store and its key file should live in.
    /// Callers that want the user-level default should pass
    /// <see cref="ResolveStateDir()"/>; passing it explicitly lets
    /// orchestrators (which already hold a brain-source resolution)
    /// control the location deterministically.
    /// </param>
    public static EncryptedTier2Store Open(string stateDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDir);

        // Creating the directory first lets first boot write key.bin; it is a no-op when the
        // directory already exists.
        Directory.CreateDirectory(stateDir);
        var keyPath  = Path.Combine(stateDir, "key.bin");
        var filePath = Path.Combine(stateDir, "tier2l.tlosx");

        byte[] key;
        if (File.Exists(keyPath))
        {
            key = File.ReadAllBytes(keyPath);
            // A truncated or foreign key.bin fails loudly here instead of being replaced, so a bad
            // key file never silently orphans the existing encrypted store.
            if (key.Length != 32)
                throw new InvalidOperationException(
                    $"Key file {keyPath} has length {key.Length}, expected 32 bytes.");
        }
        else
        {
            // The key is written only when key.bin is absent; if tier2l.tlosx already exists
            // without its key, a new key is generated and paired with the old file.
            key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(keyPath, key);
        }
        return new EncryptedTier2Store(filePath, key);
    }
}
