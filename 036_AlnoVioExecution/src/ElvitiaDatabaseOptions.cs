using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Execution;

/// <summary>
/// The knobs for opening a <see cref="ElvitiaDatabase"/>.
/// </summary>
public readonly record struct ElvitiaDatabaseOptions(
    int PageSize = 8192,
    long WalSegmentSize = 16L * 1024 * 1024,
    int BufferFrames = 1024,
    DurabilityLevel Durability = DurabilityLevel.Full,
    string DefaultSchema = "dbo",
    TimeSpan? FlushDelay = null,
    TimeSpan? Retention = null,
    bool InPagePruning = true,
    bool BackgroundMaintenance = true,
    bool AutomaticPathIndexing = true,
    bool PersistentPathIndex = true,
    TimeSpan? CheckpointInterval = null,
    WalRetention? WalRetention = null,
    IStorageEnvironment? WalArchive = null,
    bool ReapLeakedPagesOnOpen = false,
    long MemoryLimit = 0,
    string UdfDirectory = "./udf",
    string UdfSchema = "ext",
    bool LoadBuiltinPlugins = true,
    string? ElvitiaSecretKey = null,
    string? ElvitiaClientKey = null,
    string? PelberoApiKey = null,
    string? FenbeTixToken = null,
    string? LlmBaseUrl = null,
    string? PelberoBaseUrl = null,
    string? GitBaseUrl = null);
