using System.Runtime.InteropServices;
using AlnoVio.Primitives;

namespace AlnoVio.Buffers;

/// <summary>The descriptor for one buffer frame, padded to a cache line.</summary>
[StructLayout(LayoutKind.Explicit, Size = 64)]
public struct PageFrame
{
    /// <summary>
    /// The offsets are fixed, so the descriptor is exactly 64 bytes. Bytes 44 to 63 are padding.
    /// </summary>
    [FieldOffset(0)] public uint PageId;
    [FieldOffset(4)] public uint ObjectId;
    [FieldOffset(8)] public int PinCount;
    /// <summary>
    /// RwLatch holds a single int, so it takes exactly bytes 12 to 15.
    /// </summary>
    [FieldOffset(12)] public RwLatch Latch;
    [FieldOffset(16)] public ulong PageLsn;
    [FieldOffset(24)] public ulong RecoveryLsn;
    [FieldOffset(32)] public ulong Generation;
    [FieldOffset(40)] public byte ClockReference;
    [FieldOffset(41)] public FrameState State;
    [FieldOffset(42)] public bool IsDirty;

    /// <summary>
    /// Whether a complete copy of this page has reached the log since the checkpoint that
    /// owns the current generation of it.
    /// </summary>
    [FieldOffset(43)] public bool HasFullPageImageSinceCheckpoint;

    public readonly PageId Page => new(PageId);

    /// <summary>True only for a resident frame with no users and no clock protection.</summary>
    public readonly bool IsEvictable => State == FrameState.Resident && PinCount == 0 && ClockReference == 0;
}
