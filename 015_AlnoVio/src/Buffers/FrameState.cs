namespace AlnoVio.Buffers;

/// <summary>Whether a buffer frame holds a page. One byte in <see cref="PageFrame"/>.</summary>
public enum FrameState : byte
{
    Free = 0,
    Resident = 1,
}
