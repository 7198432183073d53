namespace AlnoVio.Recovery;

/// <summary>One set found in a backup inventory: its files' common prefix and its decoded manifest.</summary>
/// <param name="Prefix">The set's file-name prefix (without the <c>.manifest.json</c> suffix) — the prefix to pass back to <see cref="CatalogRestoration.Apply"/>.</param>
/// <param name="Manifest">The set's decoded <see cref="BackupManifest"/>.</param>
public readonly record struct BackupEntry(string Prefix, BackupManifest Manifest);
