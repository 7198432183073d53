namespace AlnoVio.Paging;

/// <summary>What a page holds. Stored in the page header; a zeroed page reads as 0.</summary>
public enum PageType : byte
{
    Unknown = 0,
    Uninitialised = 0,
    Free = 1,
    Heap = 2,
    Overflow = 3,
    BTreeLeaf = 4,
    BTreeInner = 5,
    AllocationMap = 6,
    CommitLog = 7,
    CommitTimestamp = 8,
    SubTransaction = 9,
    MapDirectory = 10,
    LsmManifest = 11,
    LsmRun = 12,
}
