// Stand-in for the Windows display backend (DXGI/GDI capture, SendInput, display-mode changes) of
// Zaltaria.Desktop.Windows, which needs a Windows desktop. Answers as 002's UnsupportedDisplayDesktop;
// the statics 014 and 018 call have nothing to restore and no frame to capture.
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop.Windows;

public sealed class WindowsDisplayDesktop : IDisplayDesktop
{
    private readonly UnsupportedDisplayDesktop _inner = new();

    public Task<DisplayLayout> GetLayoutAsync(CancellationToken ct = default) => _inner.GetLayoutAsync(ct);
    public IAsyncEnumerable<ZaltariaMediaMessage> SubscribeCaptureAsync(CaptureSessionRequest req, CancellationToken ct = default) => _inner.SubscribeCaptureAsync(req, ct);
    public Task<byte[]> CaptureJpegAsync(string screenId, int maxEdgePx, CancellationToken ct = default) => _inner.CaptureJpegAsync(screenId, maxEdgePx, ct)!;
    public Task<ZaltariaInputAck> InjectAsync(ZaltariaInput input, CancellationToken ct = default) => _inner.InjectAsync(input, ct);

    /// <summary>No display mode was changed by the stand-in, so there is nothing to restore.</summary>
    public static void RestoreAdapted()
    {
    }

    public static void NoteCapturePath(string line)
    {
    }

    public static ZaltariaMediaMessage CaptureKeyframe(string sessionId, DisplayLayout layout, DisplayInfo screen, int maxEdge, ulong seq, bool includeCursor, bool still) =>
        throw new InvalidOperationException("platform_unsupported: remote desktop is Windows-only.");
}
