using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// One capture source for a screen (or a window cropped from it) that yields media messages.
/// </summary>
internal interface IFrameCapturer : IDisposable
{
    double ScaleX { get; }
    double ScaleY { get; }
    RectInt Bounds { get; }
    string AdapterScreenId { get; }
    void SetWindow(string emitId, RectInt client);
    ZaltariaMediaMessage Capture(string sessionId, DisplayLayout layout, ulong seq);
    void RequestKeyframe();
}
