using Brabevex.Engine.Substrate;

namespace Elvitia.Inference.Brabevex;

using Elvitia.Inference.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using global::Brabevex.Engine.Substrate;

/// <summary>
/// A handle to a loaded Brabevex brain. Responses are produced in-process.
/// </summary>
public sealed class BrabevexModelHandle : IModelHandle
{
    /// <inheritdoc />
    public string ModelId { get; }

    /// <inheritdoc />
    /// <remarks>For the in-process brain this is the brain state directory.</remarks>
    public string FilePath { get; }

    /// <inheritdoc />
    public bool IsLoaded => Store is not null && Respond is not null;

    /// <summary>The live tiered brain store (Tier 1/2 merged when public mode is on).</summary>
    internal ITier2Store? Store { get; private set; }

    /// <summary>Per-session respond function built from the loaded store.</summary>
    internal Func<global::Brabevex.Engine.Reason.Session, string, CancellationToken, Task<string>>? Respond { get; private set; }

    /// <summary>Optional public snapshot/delta sync handle.</summary>
    internal BrabevexPublicBrainSync? PublicSync { get; private set; }

    internal BrabevexModelHandle(
        string modelId,
        string stateDir,
        ITier2Store store,
        Func<global::Brabevex.Engine.Reason.Session, string, CancellationToken, Task<string>> respond,
        BrabevexPublicBrainSync? publicSync = null)
    {
        ModelId = modelId;
        FilePath = stateDir;
        Store = store;
        Respond = respond;
        PublicSync = publicSync;
    }

    /// <summary>Pulls the public snapshot again and rebuilds the respond function.</summary>
    internal async Task RefreshPublicSnapshotAsync(CancellationToken ct)
    {
        // Does nothing without a sync handle, or once the handle has been disposed and the store
        // cleared.
        if (PublicSync is null || Store is null) return;

        await PublicSync.PullSnapshotAsync(ct).ConfigureAwait(false);
        // Rebuilt after every pull so the respond function picks up the loader's newly current
        // Tier 1 snapshot. Sessions read Respond on each turn, so they switch to the new one on
        // their next turn.
        Respond = PublicSync.BuildRespond();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // An encrypted store is flushed before disposal so that pending writes reach disk.
        if (Store is EncryptedTier2Store encrypted)
        {
            encrypted.Flush();
            encrypted.Dispose();
        }
        else if (Store is IDisposable disposable)
        {
            disposable.Dispose();
        }

        // Fields are cleared after disposal so that IsLoaded turns false and existing chat
        // sessions throw rather than use a disposed store.
        PublicSync?.Dispose();
        PublicSync = null;
        Store = null;
        Respond = null;
    }
}
