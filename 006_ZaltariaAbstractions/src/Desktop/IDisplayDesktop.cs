/*
 * ButtonPhase separates press, release and a combined click, while IDisplayDesktop covers display
 * layout, streamed capture subscriptions, single JPEG captures and input injection.
 */
namespace Zaltaria.Abstractions.Desktop;

public enum ButtonPhase
{
    Down,
    Up,
    Click
}

public interface IDisplayDesktop
{
    Task<DisplayLayout> GetLayoutAsync(CancellationToken ct = default);

    IAsyncEnumerable<ZaltariaMediaMessage> SubscribeCaptureAsync(CaptureSessionRequest req, CancellationToken ct = default);

    Task<byte[]> CaptureJpegAsync(string screenId, int maxEdgePx, CancellationToken ct = default);

    Task<ZaltariaInputAck> InjectAsync(ZaltariaInput input, CancellationToken ct = default);
}
