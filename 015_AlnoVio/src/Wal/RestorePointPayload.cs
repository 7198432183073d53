using System.Buffers.Binary;
using System.Text;

namespace AlnoVio.Wal;

/// <summary>
/// Payload of <see cref="WalRecordType.RestorePoint"/>: when it was set, then its name as UTF-8.
/// </summary>
public static class RestorePointPayload
{
    public static (string Name, long Ticks) Read(ReadOnlySpan<byte> payload) =>
        (Encoding.UTF8.GetString(payload[sizeof(long)..]), BinaryPrimitives.ReadInt64LittleEndian(payload));
}
