using System.Runtime.CompilerServices;
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop;

public sealed class UnsupportedDisplayDesktop : IDisplayDesktop
{
    public Task<DisplayLayout> GetLayoutAsync(CancellationToken ct = default) =>
        throw new InvalidOperationException("platform_unsupported: remote desktop is Windows-only.");

    public async IAsyncEnumerable<ZaltariaMediaMessage> SubscribeCaptureAsync(
        CaptureSessionRequest req,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The await makes this an async iterator, so the exception is raised on the first
        // MoveNextAsync, not when the method is called.
        await Task.CompletedTask.ConfigureAwait(false);
        throw new InvalidOperationException("platform_unsupported: remote desktop is Windows-only.");
#pragma warning disable CS0162
        // Unreachable, but a yield is required for the method to compile as an iterator.
        yield break;
#pragma warning restore CS0162
    }

    public Task<byte[]?> CaptureJpegAsync(string screenId, int maxEdgePx, CancellationToken ct = default) =>
        Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Input is acknowledged as not applied and echoes the sequence number, so callers can match
    /// the refusal without catching exceptions.
    /// </summary>
    public Task<ZaltariaInputAck> InjectAsync(ZaltariaInput input, CancellationToken ct = default) =>
        Task.FromResult(new ZaltariaInputAck(false, false, input.Seq, "platform_unsupported"));
}
