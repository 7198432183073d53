using System.Runtime.CompilerServices;

namespace AlnoVio.Buffers;

/// <summary>
/// A latch is what a page is locked with while it is read or changed.
///
/// Held only for the instant of an access — a transaction never keeps a page locked, it
/// keeps a lock. The lock manager carries those; doing the same job on pages would have
/// the scheduler waiting on I/O, and no cheap way to notice that a waiter has died.
///
/// One word holds the whole state: zero when free, the reader count when read, and -1
/// when a writer holds it.
/// </summary>
public struct RwLatch
{
    /// <summary>
    /// Any negative value reads as writer-held, which is why ReleaseRead undoes an underflow.
    /// </summary>
    private const int WriterHeld = -1;
    private const int SpinsBeforeParking = 40;

    // A waiter's parking lot has no home on the latch: the whole point is that a latch
    // fits in the frame. The monitor is shared by waiters of many
    // frames and wakes on any release, so a woken thread rechecks its own condition —
    // the same shape as every retry loop in the engine.
    private static readonly object[] WaitTable = CreateWaitTable();

    /// <summary>
    /// This is the only instance field, which keeps the latch at 4 bytes so it fits inside a
    /// PageFrame.
    /// </summary>
    private int _state;

    public readonly bool IsWriteHeld => Volatile.Read(in _state) == WriterHeld;

    public readonly int ReaderCount
    {
        get
        {
            int state = Volatile.Read(in _state);
            return state <= 0 ? 0 : state;
        }
    }

    /// <summary>True when the page is not reserved at all — what an eviction requires.</summary>
    public readonly bool IsFree => Volatile.Read(in _state) == 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryAcquireRead()
    {
        while (true)
        {
            int state = Volatile.Read(in _state);
            if (state < 0)
            {
                // A writer holds it.
                return false;
            }

            // A failed exchange means another reader moved the count, so the loop retries. Only a
            // writer makes acquisition fail.
            if (Interlocked.CompareExchange(ref _state, state + 1, state) == state)
            {
                return true;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryAcquireWrite()
    {
        // A writer gets in only from fully free. While any reader holds the latch this fails, so a
        // steady stream of readers can keep a writer waiting.
        return Interlocked.CompareExchange(ref _state, WriterHeld, 0) == 0;
    }

    public void AcquireRead(int frameIndex)
    {
        int spins = 0;
        while (!TryAcquireRead())
        {
            Wait(frameIndex, ref spins);
        }
    }

    public void AcquireWrite(int frameIndex)
    {
        int spins = 0;
        while (!TryAcquireWrite())
        {
            Wait(frameIndex, ref spins);
        }
    }

    public void ReleaseRead(int frameIndex)
    {
        // The count is decremented first and restored on underflow, so a valid release costs a
        // single atomic operation.
        int remaining = Interlocked.Decrement(ref _state);
        if (remaining < 0)
        {
            // A read release with no reader held would make the count negative — and a
            // negative count is how "a writer holds it" is spelled, so from that point
            // on the page is read-locked by appearance while nobody can write it.
            Interlocked.Increment(ref _state);
            throw new InvalidOperationException("released a read latch that was not held");
        }

        // Only the last reader wakes waiters, since a waiting writer needs the count to reach
        // zero.
        if (remaining == 0)
        {
            WakeWaiters(frameIndex);
        }
    }

    public void ReleaseWrite(int frameIndex)
    {
        // A plain store of zero here would turn a stray release into reader-count corruption;
        // the CAS keeps "held" tied to state actually being WriterHeld.
        if (Interlocked.CompareExchange(ref _state, 0, WriterHeld) != WriterHeld)
        {
            throw new InvalidOperationException("released a write latch that was not held");
        }

        WakeWaiters(frameIndex);
    }

    private static void Wait(int frameIndex, ref int spins)
    {
        if (spins < SpinsBeforeParking)
        {
            // Waits are short in the common case: a latch is held for the instant of
            // a page access, never across I/O. Parking on the very first failed attempt
            // would cost a kernel transition for every contended access.
            spins++;
            // Each spin doubles, capped at 64 iterations: 2, 4, 8, 16, 32, then 64 for every spin
            // from the sixth to the fortieth.
            Thread.SpinWait(1 << Math.Min(spins, 6));
            return;
        }

        // The mask works as a modulo only because the table length is a power of two. For example,
        // frames 3 and 1027 share a monitor.
        object owner = WaitTable[frameIndex & (WaitTable.Length - 1)];
        lock (owner)
        {
            // The 1 ms timeout bounds a missed wakeup: a release that finds the monitor taken does
            // not pulse, so the waiter rechecks on its own.
            Monitor.Wait(owner, millisecondsTimeout: 1);
        }
    }

    internal void ResetUnsafe()
    {
        // This clears the state regardless of holders and wakes nobody.
        Volatile.Write(ref _state, 0);
    }

    private static void WakeWaiters(int frameIndex)
    {
        object owner = WaitTable[frameIndex & (WaitTable.Length - 1)];

        // Pulsing only when the monitor is free keeps the release path cheap and never
        // blocks a releaser on a lock a parked waiter is holding.
        if (Monitor.TryEnter(owner))
        {
            try
            {
                Monitor.PulseAll(owner);
            }
            finally
            {
                Monitor.Exit(owner);
            }
        }
    }

    private static object[] CreateWaitTable()
    {
        // The length must stay a power of two for the index mask.
        object[] table = new object[1024];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = new object();
        }

        return table;
    }
}
