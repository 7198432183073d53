using Microsoft.Extensions.Logging;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// Keeps the local <see cref="SharedBrainStore"/> rung in lock-step with the cloud blob.
/// Two operations:
/// <list type="bullet">
///   <item><see cref="PullAsync"/> — on boot, download the blob into the local cache
///     (if it exists), overwriting the cached brain file.</item>
///   <item><see cref="PushAsync"/> — after a write, upload the current local cache to
///     the blob. An empty/missing local cache is a NO-OP so the first write of a
///     fresh deploy doesn't overwrite a real blob with nothing.</item>
/// </list>
/// </summary>
public sealed class SharedBrainCloudStore
{
    public const string BrainBlob = "tier2l.tlosx";
    public const string KeyBlob = "key.bin";

    private IBlobBackend ed;
    private ILogger ee;

    public SharedBrainCloudStore(IBlobBackend blobs, string localDir, ILogger log)
    {
        ed = blobs; ee = log; LocalDir = localDir;
    }

    /// <summary>
    /// One gate serialises pulls and pushes so a push never uploads a half-written cache and a pull
    /// never overwrites files mid-read.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string LocalDir { get; }

    public async Task PullAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(LocalDir);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[]? brain = await this.ed.TryDownloadAsync(BrainBlob, ct).ConfigureAwait(false);
            // A missing or empty blob leaves the local cache untouched, so a fresh deploy keeps
            // whatever is on disk.
            if (brain is null || brain.Length == 0)
            {
                this.ee.LogInformation("No shared brain in blob yet. Local cache {Dir} will be created on first flush.", this.LocalDir);
                return;
            }
            // The key is fetched before the brain file is written, so a cancelled key download
            // leaves the cache as it was.
            byte[]? key = await this.ed.TryDownloadAsync(KeyBlob, ct).ConfigureAwait(false);
            await File.WriteAllBytesAsync(Path.Combine(this.LocalDir, BrainBlob), brain, ct).ConfigureAwait(false);
            // Only a 32-byte key is written; any other length keeps the previous local key file
            // beside the new brain.
            if (key is not null && key.Length == 32)
                await File.WriteAllBytesAsync(Path.Combine(this.LocalDir, KeyBlob), key, ct).ConfigureAwait(false);
            this.ee.LogInformation("Pulled shared brain from blob ({Bytes:N0} bytes) into {Dir}.", brain.Length, this.LocalDir);
        }
        finally { this._gate.Release(); }
    }

    public async Task PushAsync(CancellationToken ct = default)
    {
        string brainPath = Path.Combine(LocalDir, BrainBlob);
        string keyPath = Path.Combine(LocalDir, KeyBlob);
        // Both files must exist; a brain without its key is never uploaded. This check runs
        // outside the gate, so the files are read again inside it.
        if (!File.Exists(brainPath) || !File.Exists(keyPath))
            return;  // nothing to push yet — first boot before the first write
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] brain = await File.ReadAllBytesAsync(brainPath, ct).ConfigureAwait(false);
            byte[] key = await File.ReadAllBytesAsync(keyPath, ct).ConfigureAwait(false);
            // Same rules as the pull side: an empty brain or a key that is not 32 bytes is skipped
            // silently.
            if (brain.Length == 0 || key.Length != 32)
                return;
            // Brain goes up before key, so a failure between the two uploads leaves the new brain
            // with the previous key blob.
            await ed.UploadAsync(BrainBlob, brain, ct).ConfigureAwait(false);
            await ed.UploadAsync(KeyBlob, key, ct).ConfigureAwait(false);
            ee.LogInformation("Pushed shared brain to blob ({Bytes:N0} bytes).", brain.Length);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Fire-and-forget background push, logged but non-blocking, so cloud
    /// sync doesn't stall the caller's write path.</summary>
    public void PushInBackground()
        => _ = Task.Run(async () =>
        {
            // No token is passed, so a background push cannot be cancelled once started.
            try { await PushAsync().ConfigureAwait(false); }
            catch (Exception ex)
            { ee.LogWarning(ex, "Background shared-brain push failed."); }
        });
}
