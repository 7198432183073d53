using System.Text;

namespace FenbeTix.Core.Git.Protocol;

/// <summary>
/// Writes a smart-HTTP <c>upload-pack</c> fetch response: a sideband-multiplexed pack stream
/// (band 1 pack data, band 2 progress, band 3 fatal error) and the terminating flush-pkt.
/// </summary>
/// <remarks>
/// This writer owns the flush invariants.
///
/// Terminus semantics: at most one flush-pkt terminates a response. <see cref="CompleteAsync"/> is
/// idempotent — a second call is a no-op — and write failures fault the writer (further writes stop),
/// so a failed pack write cannot be followed by a spurious terminator or by an ERR frame.
/// No concurrent access by design; <see cref="ProgressAsync"/> is <c>async</c> so it cannot race the
/// terminating flush once awaited.
/// </remarks>
public sealed class SidebandWriter
{
    /// <summary>Band 1 payload ceiling per pkt-line.</summary>
    public const int MaxPackChunk = 65514;

    private readonly Stream _output;
    /// <summary>
    /// Serializes each write batch and the flush-pkt, so frames from overlapping calls cannot
    /// interleave and a terminator cannot land mid-pack.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _completed;
    private bool _faulted;

    public SidebandWriter(Stream output) => _output = output;

    public bool IsCompleted => _completed;
    public bool IsFaulted => _faulted;

    /// <summary>Convenience progress channel for long-running upload-pack work (counting/compressing).</summary>
    public Task ProgressAsync(string message) =>
        WriteFramesAsync(dropIfCompleted: true, flush: true, Frame(2, Encoding.UTF8.GetBytes(message + "\n")));

    /// <summary>
    /// Sends a fatal band-3 error and writes the terminating flush-pkt. No-op once faulted.
    /// </summary>
    public async Task ErrorAsync(string message)
    {
        // This check runs outside the gate. After completion the band-3 write throws
        // InvalidOperationException, because it does not drop.
        if (_faulted) return;
        await WriteFramesAsync(dropIfCompleted: false, flush: false, Frame(3, Encoding.UTF8.GetBytes(message)));
        await CompleteAsync();
    }

    /// <summary>
    /// Streams the pack as band-1 pkt-lines, chunked by raw payload (<see cref="MaxPackChunk"/>).
    /// Frames are pre-encoded, then written one after another. The terminating flush-pkt is NOT
    /// written here — callers finish with <see cref="CompleteAsync"/>.
    /// </summary>
    public async Task PackAsync(byte[] packData)
    {
        // Example: a 150000-byte pack becomes frames of 65514, 65514 and 18972 bytes. An empty
        // pack yields no frames and writes nothing.
        var frames = new List<byte[]>(packData.Length / MaxPackChunk + 1);
        for (var pos = 0; pos < packData.Length; pos += MaxPackChunk)
        {
            var len = Math.Min(MaxPackChunk, packData.Length - pos);
            frames.Add(Frame(1, packData.AsSpan(pos, len)));
        }

        // The frames are encoded before the gate is taken, so the lock is held only for the writes
        // themselves.
        await WriteFramesAsync(dropIfCompleted: false, flush: false, frames.ToArray());
    }

    /// <summary>
    /// Writes the terminating flush-pkt and completes. Idempotent and a no-op once faulted.
    /// </summary>
    public async Task CompleteAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A repeat call returns silently, and so does a call after a fault. This guarantees at
            // most one flush-pkt.
            if (_completed || _faulted)
                return;

            try
            {
                await _output.WriteAsync(PktLine.Flush);
                await _output.FlushAsync();
            }
            catch
            {
                // The writer stays faulted and not completed, so a later CompleteAsync will not
                // retry the terminator.
                _faulted = true;
                throw;
            }

            // Set only after the flush-pkt has actually been written and flushed.
            _completed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget progress; new callers should use <see cref="ProgressAsync"/>. Never throws —
    /// progress is cosmetic.
    /// </summary>
    public void Post(string message) => _ = ProgressSafeAsync(message);

    /// <summary>
    /// Swallows every exception, so the discarded task from Post never faults unobserved.
    /// </summary>
    private async Task ProgressSafeAsync(string message)
    {
        try
        {
            await ProgressAsync(message);
        }
        catch
        {
            // Progress is opportunistic; a lost frame must not fail the request.
        }
    }

    private static byte[] Frame(byte band, ReadOnlySpan<byte> payload)
    {
        var payloadWithBand = new byte[payload.Length + 1];
        payloadWithBand[0] = band;
        payload.CopyTo(payloadWithBand.AsSpan(1));
        // The band byte is prepended inside the payload, so the pkt-line length covers it.
        return PktLine.EncodeRaw(payloadWithBand);
    }

    private async Task WriteFramesAsync(bool dropIfCompleted, bool flush, params byte[][] frames)
    {
        await _gate.WaitAsync();
        try
        {
            if (_faulted)
            {
                // Progress is dropped silently. Pack and error writes throw instead, so their
                // callers learn the response is dead.
                if (dropIfCompleted) return;
                throw new IOException("upload-pack response is faulted; refusing to write after a failed write");
            }

            if (_completed)
            {
                if (dropIfCompleted) return;
                throw new InvalidOperationException("upload-pack response already completed");
            }

            try
            {
                foreach (var frame in frames)
                    await _output.WriteAsync(frame);

                if (flush)
                    await _output.FlushAsync();
            }
            catch
            {
                // After a partial write the stream's state is unknown. Faulting blocks every later
                // frame and the terminator.
                _faulted = true;
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
