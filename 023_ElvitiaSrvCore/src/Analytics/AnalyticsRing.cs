using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// A bounded, lock-free, multi-producer ring of request events.
/// <para>
/// One ring serves a whole node, so it is striped rather than made single-producer:
/// each request records to the stripe for the core it runs on and a single drain thread
/// empties the stripes in turn. Within a stripe the recorders contend only with each other, and
/// with several cores per node contention is rare and always short.
/// </para>
/// <para>
/// The implementation is Vyukov's bounded MPMC queue, run with exactly one consumer. The
/// per-slot sequence number serves both roles: it is what lets more than one request record at
/// once, and it is what lets the recorder see that a slot has been read and is free again before
/// it writes, so the drain can free slots one at a time.
/// </para>
/// <para>
/// A recorder never waits on a full stripe: it increments the dropped counter and returns.
/// Dropping the event is the back-pressure, and the counter is how an operator knows it happened.
/// </para>
/// <para>
/// The <see cref="RequestEvent"/> is copied in before the slot is published. Because the event is
/// a value rather than a reference this is a complete copy: the recorder keeps no reference into
/// the slot, the drain thread keeps no reference back, and once published the event can be read
/// from any number of threads with no further synchronisation.
/// </para>
/// </summary>
public sealed class AnalyticsRing
{
    /// <summary>The largest stripe count; more stripes than this add no parallelism worth their drain cost.</summary>
    public const int MaxStripes = 32;

    /// <summary>
    /// The default capacity of each stripe, in events.
    /// </summary>
    public const int DefaultCapacityPerStripe = 16384;

    private readonly Stripe[] _stripes;
    private readonly int _stripeMask;
    private int _drainCursor;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalyticsRing"/> class.
    /// </summary>
    /// <param name="stripeCount">The number of stripes; rounded up to a power of two.</param>
    /// <param name="capacityPerStripe">The capacity of each stripe, in events; rounded up to a power of two.</param>
    public AnalyticsRing(int stripeCount, int capacityPerStripe)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(stripeCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityPerStripe, 2);

        // Powers of two let masks replace modulo. A request for 12 stripes becomes 16, and a
        // capacity of 10000 becomes 16384.
        StripeCount = (int)BitOperations.RoundUpToPowerOf2((uint)stripeCount);
        CapacityPerStripe = (int)BitOperations.RoundUpToPowerOf2((uint)capacityPerStripe);
        _stripeMask = StripeCount - 1;

        _stripes = new Stripe[StripeCount];
        for (int i = 0; i < StripeCount; i++)
        {
            _stripes[i] = new Stripe(CapacityPerStripe);
        }
    }

    /// <summary>
    /// Creates a ring sized for the machine hosting the node: one stripe per logical processor,
    /// up to <see cref="MaxStripes"/>, with <paramref name="capacityPerStripe"/> events each.
    /// </summary>
    /// <param name="capacityPerStripe">The capacity of each stripe, in events.</param>
    public static AnalyticsRing ForMachine(int? capacityPerStripe = null) =>
        new(Math.Clamp(Environment.ProcessorCount, 1, MaxStripes), capacityPerStripe ?? DefaultCapacityPerStripe);

    /// <summary>Gets the number of stripes.</summary>
    public int StripeCount { get; }

    /// <summary>Gets the capacity of each stripe, in events.</summary>
    public int CapacityPerStripe { get; }

    /// <summary>Gets the total capacity, in events.</summary>
    public long Capacity => (long)StripeCount * CapacityPerStripe;

    /// <summary>Gets the total number of events recorded since construction.</summary>
    public long Recorded
    {
        get
        {
            long total = 0;
            foreach (Stripe stripe in _stripes)
            {
                // Each stripe's counter is read at a different moment, so the sum is not one
                // snapshot. It only ever grows.
                total += Volatile.Read(ref stripe.Recorded);
            }

            return total;
        }
    }

    /// <summary>
    /// Gets the total number of events dropped because the drain thread had fallen behind.
    /// </summary>
    /// <remarks>
    /// This is the signal that the drain is not keeping up, and the only record of a gap in the
    /// telemetry, so it is worth alerting on rather than being noise.
    /// </remarks>
    public long Dropped
    {
        get
        {
            long total = 0;
            foreach (Stripe stripe in _stripes)
            {
                total += Volatile.Read(ref stripe.Dropped);
            }

            return total;
        }
    }

    /// <summary>
    /// Records an event.
    /// </summary>
    /// <param name="value">The event; copied into the ring.</param>
    /// <returns>
    /// <see langword="true"/> when the event was recorded; <see langword="false"/> when it was
    /// dropped because the drain thread has fallen behind.
    /// </returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryRecord(in RequestEvent value)
    {
        // The stripe follows the thread's current processor, so spreading by core spreads
        // contention without any per-thread state.
        return _stripes[Thread.GetCurrentProcessorId() & _stripeMask].TryWrite(in value);
    }

    /// <summary>
    /// Copies as many committed events as fit into <paramref name="destination"/>, from every
    /// stripe, in oldest-first order within each stripe.
    /// </summary>
    /// <param name="destination">The span to copy into.</param>
    /// <returns>The number of events copied.</returns>
    /// <remarks>Single consumer only. Draining is not lock-free against other drains, by design.</remarks>
    public int Drain(Span<RequestEvent> destination)
    {
        int copied = 0;

        // Rotate which stripe drains first, so a stripe cannot be starved by a busier neighbour
        // that always has a little more work when the loop begins its pass.
        for (int i = 0; i < _stripes.Length && copied < destination.Length; i++)
        {
            // The mask wraps the rotation: with 4 stripes and the cursor at 3, the order is 3, 0,
            // 1, 2.
            int index = (_drainCursor + i) & _stripeMask;
            // Stops once destination is full; stripes not reached wait for the next call.
            copied += _stripes[index].Read(destination[copied..]);
        }

        // The cursor moves by one per call whatever was drained. It is touched only by the single
        // draining thread.
        _drainCursor = (_drainCursor + 1) & _stripeMask;
        return copied;
    }

    // Each head and tail is written by a different thread, so the two are kept on their own
    // cache lines to stop every record invalidating the line the drain thread is reading, and the
    // drain thread invalidating the recorders'. 128 bytes covers both the 64-byte line and the
    // adjacent-line prefetcher pairing that makes 64 false-share on recent Intel parts.
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    private struct PaddedLong
    {
        /// <summary>
        /// Placing the value at offset 64 of a 128-byte struct keeps 64 bytes clear before it and
        /// 56 after, so neither neighbour shares its line.
        /// </summary>
        [FieldOffset(64)]
        public long Value;
    }

    private sealed class Stripe
    {
        // Running totals, bumped with interlocked increments.
        public long Recorded;
        /// <summary>
        /// These are public fields rather than properties because they are passed by ref to
        /// Interlocked and Volatile.
        /// </summary>
        public long Dropped;

        private readonly RequestEvent[] _buffer;

        // Per-slot sequence numbers. A recorder waits for its slot to carry the sequence it
        // claimed, fills the slot and then publishes the sequence plus one; the drain reads them
        // to tell a published event from a slot not yet written. The event itself needs no atomic
        // access: the sequence number is written with release semantics after the event and read
        // with acquire semantics before it.
        private readonly long[] _sequences;
        private readonly int _mask;
        private readonly int _capacity;

        // The two cursors are padded apart: recorders advance only the head, the drain thread
        // advances only the tail, and neither normally has to touch the other's line.
        private PaddedLong _head;
        private PaddedLong _tail;

        public Stripe(int capacity)
        {
            _capacity = capacity;
            _mask = capacity - 1;
            _buffer = new RequestEvent[capacity];
            _sequences = new long[capacity];

            // Each slot starts out free for the first sequence number that lands on it, which is
            // its own index.
            for (int i = 0; i < capacity; i++)
            {
                _sequences[i] = i;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryWrite(in RequestEvent value)
        {
            // Claim a slot by advancing the head; a full stripe drops the event rather than waiting.
            while (true)
            {
                long head = Volatile.Read(ref _head.Value);
                long tail = Volatile.Read(ref _tail.Value);

                // Only the drain advances the tail and only recorders advance the head, so head -
                // tail is the number of claimed but unread slots. At capacity the event is dropped
                // and counted.
                if (head - tail >= _capacity)
                {
                    Interlocked.Increment(ref Dropped);
                    return false;
                }

                // A failed exchange means another recorder took this head; the loop rereads both
                // cursors and tries again.
                if (Interlocked.CompareExchange(ref _head.Value, head + 1, head) != head)
                {
                    continue;
                }

                int index = (int)(head & _mask);

                // Wait until the slot has been freed for this sequence number.
                SpinWait wait = default;
                while (Volatile.Read(ref _sequences[index]) != head)
                {
                    wait.SpinOnce();
                }

                _buffer[index] = value;

                // Publish last, with release semantics, so a drain that sees the new sequence number
                // is guaranteed to see the event.
                Volatile.Write(ref _sequences[index], head + 1);

                // Recorded is bumped after publishing, so the drain can read an event before
                // Recorded counts it.
                Interlocked.Increment(ref Recorded);
                return true;
            }
        }

        public int Read(Span<RequestEvent> destination)
        {
            int copied = 0;
            // A plain read is enough because only the drain thread writes the tail.
            long tail = _tail.Value;

            while (copied < destination.Length)
            {
                int index = (int)(tail & _mask);

                // A slot is readable once a recorder has finished writing it, not merely claimed
                // it: a published slot holds its sequence number plus one.
                if (Volatile.Read(ref _sequences[index]) != tail + 1)
                {
                    break;
                }

                // Copy out before freeing the slot, because from the moment the next lap's sequence
                // number appears a waiting recorder is free to overwrite this slot.
                destination[copied++] = _buffer[index];

                // Free the slot for the next lap round the ring, then publish the cursor.
                Volatile.Write(ref _sequences[index], tail + _capacity);
                tail++;
                // The tail is published after the slot is freed, so a recorder that sees the new
                // tail also finds the slot free.
                Volatile.Write(ref _tail.Value, tail);
            }

            return copied;
        }
    }
}
