using System.Buffers.Binary;
using System.IO.Hashing;
using System.Net;
using System.Runtime.CompilerServices;

using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// Records request measurements into the analytics ring.
/// <para>
/// This is deliberately not an <c>ILogger</c>. Logging allocates a state object, formats an
/// enumerable, and for a source-generated logger goes through <c>IsEnabled</c> and an enumerator
/// per message. None of that belongs on every request a node serves.
/// </para>
/// </summary>
public sealed class AnalyticsRecorder
{
    private readonly AnalyticsRing _ring;
    private readonly TimeProvider _clock;

    // The client address becomes a keyed hash before it reaches the ring, using a secret the node
    // picks once and never persists: without it a digest of an IPv4 address would be a few
    // seconds of brute force. Read and replaced atomically, without a lock.
    private long _clientHashKey;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalyticsRecorder"/> class.
    /// </summary>
    /// <param name="ring">The ring to record into.</param>
    /// <param name="clock">The clock; injectable for tests.</param>
    public AnalyticsRecorder(AnalyticsRing ring, TimeProvider? clock = null)
    {
        _ring = ring ?? throw new ArgumentNullException(nameof(ring));
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Gets the underlying ring, for the drain pump and for wiring.</summary>
    public AnalyticsRing Ring => _ring;

    /// <summary>Gets the count of events the ring has refused.</summary>
    public long Dropped => _ring.Dropped;

    /// <summary>
    /// Sets the key client addresses are hashed under. Generated once at node start and never
    /// written out, so the raw addresses cannot be recovered after a restart.
    /// </summary>
    public void SetClientHashKey(long key) => Interlocked.Exchange(ref _clientHashKey, key);

    /// <summary>
    /// Records one completed request.
    /// </summary>
    /// <param name="measurement">The measurement.</param>
    /// <returns><see langword="true"/> when recorded; <see langword="false"/> when dropped as lag.</returns>
    public bool Record(in RequestMeasurement measurement)
    {
        // The timestamp is taken when the request is recorded, not when it started.
        RequestEvent evt = new(
            UnixMicrosNow(),
            measurement.SiteRuntimeId,
            measurement.RouteRuntimeId,
            measurement.NodeRuntimeId,
            Saturate(measurement.DurationMicros),
            Saturate(measurement.UpstreamMicros),
            measurement.RequestBytes,
            measurement.ResponseBytes,
            measurement.StatusCode,
            measurement.Method,
            measurement.Outcome,
            measurement.Flags,
            HashClient(measurement.ClientAddress),
            measurement.UserAgentId);

        return _ring.TryRecord(in evt);
    }

    /// <summary>
    /// Maps an HTTP method string to the stored code without allocating.
    /// </summary>
    /// <param name="method">The method name as it appeared on the request line.</param>
    /// <returns>The code, or <see cref="HttpMethodCode.Other"/> when it is not one of nine.</returns>
    public static HttpMethodCode MethodOf(ReadOnlySpan<char> method) => method switch
    {
        "GET" => HttpMethodCode.Get,
        "POST" => HttpMethodCode.Post,
        "PUT" => HttpMethodCode.Put,
        "DELETE" => HttpMethodCode.Delete,
        "HEAD" => HttpMethodCode.Head,
        "OPTIONS" => HttpMethodCode.Options,
        "PATCH" => HttpMethodCode.Patch,
        "TRACE" => HttpMethodCode.Trace,
        "CONNECT" => HttpMethodCode.Connect,
        _ => HttpMethodCode.Other,
    };

    /// <summary>
    /// A tick is 100 ns, so this divides by 10 and drops any sub-microsecond remainder.
    /// </summary>
    private long UnixMicrosNow() => (_clock.GetUtcNow().UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) / TimeSpan.TicksPerMicrosecond;

    /// <summary>
    /// Negative durations become 0. Anything above int.MaxValue microseconds, about 35.8 minutes,
    /// is clamped to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Saturate(long micros) => micros switch
    {
        <= 0 => 0,
        > int.MaxValue => int.MaxValue,
        _ => (int)micros,
    };

    // The address bytes are hashed together with the node's key, so only a digest of the client
    // address reaches the event stream.
    private uint HashClient(IPAddress? address)
    {
        if (address is null)
        {
            // 0 stands for no usable address.
            return 0;
        }

        Span<byte> bytes = stackalloc byte[16];
        if (!address.TryWriteBytes(bytes, out int written))
        {
            return 0;
        }

        // 24 bytes hold the 16 address bytes plus the 8-byte key. The key goes straight after the
        // written address, so an IPv4 address hashes 12 bytes and an IPv6 one 24. An IPv4 address
        // and its IPv4-mapped IPv6 form therefore give different digests.
        Span<byte> keyed = stackalloc byte[24];
        bytes[..written].CopyTo(keyed);
        // Volatile.Read pairs with the Interlocked.Exchange in SetClientHashKey. A key change
        // during this call yields the old or the new key whole, never a torn mix.
        BinaryPrimitives.WriteInt64LittleEndian(keyed[written..], Volatile.Read(ref _clientHashKey));

        // Only the low 32 bits of the 64-bit hash are kept.
        return (uint)XxHash3.HashToUInt64(keyed[..(written + 8)]);
    }
}
