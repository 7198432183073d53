using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>Replays one record type onto the page it names.</summary>
public interface IRedoHandler
{
    /// <summary>The record type this handler replays.</summary>
    WalRecordType Type { get; }

    /// <summary>Applies <paramref name="payload"/> to <paramref name="page"/>; replaying twice gives the same page.</summary>
    void Apply(ReadOnlySpan<byte> payload, Span<byte> page);
}
