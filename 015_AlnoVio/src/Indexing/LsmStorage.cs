using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Indexing;

/// <summary>
/// The durable home of an <see cref="LsmPathIndex"/>: where its runs are paged, the manifest that
/// names them, the log its mutations go through, and the xid it writes under.
/// </summary>
public sealed record LsmStorage(LsmRunStore Runs, LsmManifest Manifest, IWalAppender Log, Xid Writer);
