namespace AlnoVio.Wal;

/// <summary>What a WAL record represents. Stored as the record's type byte.</summary>
public enum WalRecordType : byte
{
    /// <summary>Uninitialised space; never written.</summary>
    None = 0,
    PageInit = 1,
    HeapInsert = 2,
    HeapInsertBatch = 3,
    HeapDelete = 4,
    HeapLink = 5,
    HeapPrune = 6,
    OverflowWrite = 7,
    ExtentAlloc = 8,
    ExtentFree = 9,
    CommitLogSet = 10,
    CommitTimestampSet = 11,
    SubTransactionSet = 12,
    MapDirectorySet = 13,
    MapDirectoryLink = 14,
    FullPageImage = 15,
    BTreeInsert = 16,
    BTreeInsertBatch = 17,
    BTreeDelete = 18,
    LsmMemtableInsert = 19,
    LsmFlushCommit = 20,
    LsmCompact = 21,
    XactCommit = 22,
    XactAbort = 23,
    CheckpointBegin = 24,
    CheckpointEnd = 25,
    RestorePoint = 26,
}
