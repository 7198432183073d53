namespace AlnoVio.Paging;

/// <summary>Why a superblock copy could not be used.</summary>
public enum SuperblockFault
{
    None,
    Truncated,
    NotADatabase,
    ChecksumMismatch,
    FromTheFuture,
    FromThePast,
}
