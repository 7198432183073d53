using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Display-level capture and input of the Windows desktop: the monitor layout, a frame stream per
/// screen (DXGI output duplication, GDI keyframes when duplication is unavailable), system audio
/// (WASAPI loopback) and SendInput at mapped screen points.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDisplayDesktop : IDisplayDesktop
{
    private readonly object _gate = new();
    private DisplayLayout? _layout;

    public Task<DisplayLayout> GetLayoutAsync(CancellationToken ct = default) => Task.FromResult(ReadLayout());

    /// <summary>
    /// Frames of the requested screens (all screens when none are named) at up to MaxFps, a full
    /// keyframe every <see cref="DesktopMediaLimits.KeyframeRefreshMs"/>, and with IncludeAudio the
    /// loopback PCM as Audio messages. StillsOnly sends GDI keyframes that fit one media frame.
    /// </summary>
    public async IAsyncEnumerable<ZaltariaMediaMessage> SubscribeCaptureAsync(
        CaptureSessionRequest req,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var layout = ReadLayout();
        var screens = req.ScreenIds.Count == 0
            ? layout.Screens
            : req.ScreenIds.Select(id => DesktopClickMapper.FindScreen(layout, id)).ToList();
        var maxEdge = req.MaxEdgePx > 0 ? req.MaxEdgePx : DesktopEncodeSettings.MaxEdgePx;
        var period = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(req.MaxFps, DesktopMediaLimits.MinFps, DesktopMediaLimits.MaxFps));
        var sessionId = Guid.NewGuid().ToString("N");
        var capturers = new IFrameCapturer?[screens.Count];
        // A screen whose duplication failed for a reason other than a lost device stays on GDI.
        var gdiOnly = new bool[screens.Count];
        using var audio = req.IncludeAudio && !req.StillsOnly ? new WasapiLoopbackPump() : null;
        if (audio is not null && !audio.TryStart()) NoteCapturePath("audio loopback off: " + audio.LastError);
        var sinceKeyframe = Stopwatch.StartNew();
        ulong seq = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var tick = Stopwatch.StartNew();
                var keyframe = sinceKeyframe.ElapsedMilliseconds >= DesktopMediaLimits.KeyframeRefreshMs;
                if (keyframe) sinceKeyframe.Restart();
                for (var i = 0; i < screens.Count; i++)
                    yield return NextFrame(capturers, gdiOnly, i, screens[i], sessionId, layout, maxEdge, ++seq, req.StillsOnly, keyframe);
                while (audio is not null && audio.TryRead(out var pcm))
                {
                    yield return new ZaltariaMediaMessage(sessionId, "", layout.LayoutGeneration, ++seq,
                        DesktopMediaKind.Audio, layout,
                        [new MediaRect(0, 0, 0, 0, 0, $"audio/pcm;rate={audio.SampleRate};channels={audio.Channels}", 1, 1, 0, 0, pcm)],
                        [], null, false, DesktopCodec.Jpeg);
                }
                var wait = period - tick.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            foreach (var capturer in capturers) capturer?.Dispose();
        }
    }

    /// <summary>An empty screen id means the primary screen.</summary>
    public Task<byte[]> CaptureJpegAsync(string screenId, int maxEdgePx, CancellationToken ct = default)
    {
        var layout = ReadLayout();
        var screen = string.IsNullOrEmpty(screenId)
            ? layout.Screens.FirstOrDefault(s => s.IsPrimary) ?? layout.Screens[0]
            : DesktopClickMapper.FindScreen(layout, screenId);
        return Task.FromResult(CaptureKeyframe("still", layout, screen, maxEdgePx, 0, includeCursor: false, still: false).Rects[0].Bytes);
    }

    /// <summary>
    /// Pointer input lands at the point <see cref="DesktopClickMapper.Map"/> gives (every screen when
    /// the input names none) and is refused while <see cref="DesktopInputSettings.InjectSystemCursor"/>
    /// is off; keys and text go to the foreground window. Input for an older layout is dropped.
    /// </summary>
    public Task<ZaltariaInputAck> InjectAsync(ZaltariaInput input, CancellationToken ct = default)
    {
        var layout = ReadLayout();
        if (input.LayoutGeneration != layout.LayoutGeneration)
            return Task.FromResult(new ZaltariaInputAck(false, true, input.Seq, "stale_layout"));
        try
        {
            switch (input.Type)
            {
                case DesktopInputType.Move or DesktopInputType.Down or DesktopInputType.Up or DesktopInputType.Wheel:
                    if (!DesktopInputSettings.InjectSystemCursor)
                        return Task.FromResult(new ZaltariaInputAck(false, false, input.Seq, "cursor_injection_off"));
                    var point = DesktopClickMapper.Map(layout,
                        string.IsNullOrEmpty(input.ScreenId) ? DesktopViewMode.All : DesktopViewMode.One,
                        input.ScreenId ?? "", input.ImageX, input.ImageY, input.CanvasScaleX, input.CanvasScaleY, input.PhysX, input.PhysY);
                    if (input.Type == DesktopInputType.Down)
                        Win32WindowActivation.StealForegroundFromBlockedWindow(point.PhysX, point.PhysY);
                    Win32Input.MoveTo(point.PhysX, point.PhysY);
                    var button = Enum.TryParse<MouseButton>(input.Button, true, out var b) ? b : MouseButton.Left;
                    if (input.Type == DesktopInputType.Wheel) Win32Input.Wheel(input.WheelDx, input.WheelDy);
                    else if (input.Type != DesktopInputType.Move) Win32Input.Button(button, input.Type == DesktopInputType.Down);
                    break;
                case DesktopInputType.Key:
                    Win32Input.Key(new KeySpec(input.Key ?? "", input.Modifiers), KeyPhase.Press);
                    break;
                case DesktopInputType.Text:
                    Win32Input.Text(input.Text ?? "");
                    break;
                default:
                    return Task.FromResult(new ZaltariaInputAck(false, false, input.Seq, "unsupported_input"));
            }
        }
        catch (DesktopInputException ex)
        {
            return Task.FromResult(new ZaltariaInputAck(false, false, input.Seq, ex.Error));
        }
        catch (InvalidOperationException ex)
        {
            return Task.FromResult(new ZaltariaInputAck(false, false, input.Seq, ex.Message));
        }
        return Task.FromResult(new ZaltariaInputAck(true, false, input.Seq, null));
    }

    /// <summary>
    /// Called as the host stops. This backend changes no display mode (it captures the screens as
    /// they are), so there is nothing to restore.
    /// </summary>
    public static void RestoreAdapted()
    {
    }

    /// <summary>Which capture path a screen took and why (DXGI, GDI, encode sizes), for a debugger
    /// or DebugView.</summary>
    internal static void NoteCapturePath(string line) => Trace.WriteLine(line, "zaltaria.capture");

    /// <summary>
    /// One GDI screen copy of the screen's bounds as a full keyframe, long edge capped at maxEdge (0 =
    /// none). A still is encoded to fit one media frame.
    /// </summary>
    internal static ZaltariaMediaMessage CaptureKeyframe(string sessionId, DisplayLayout layout, DisplayInfo screen, int maxEdge, ulong seq, bool includeCursor, bool still)
    {
        var b = screen.Bounds;
        using var shot = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(shot))
            g.CopyFromScreen(b.X, b.Y, 0, 0, new Size(b.Width, b.Height), CopyPixelOperation.SourceCopy);
        var (w, h) = DesktopClickMapper.FitMaxEdge(b.Width, b.Height, maxEdge);
        using var scaled = w == b.Width && h == b.Height ? null : JpegBoundedEncoder.Scale(shot, w, h);
        var image = scaled ?? shot;
        var jpeg = still ? JpegBoundedEncoder.EncodeFit(image, out _, DesktopMediaLimits.JpegQualityStart) : JpegBoundedEncoder.EncodeQuality(image);
        var (sx, sy) = DesktopClickMapper.CanvasScaleFor(b, w, h);
        return new ZaltariaMediaMessage(sessionId, screen.ScreenId, layout.LayoutGeneration, seq, DesktopMediaKind.Keyframe, layout,
            [new MediaRect(1, 0, 0, w, h, "image/jpeg", sx, sy, b.Width, b.Height, jpeg)], [],
            includeCursor ? CursorReader.Read(b) : null, false, DesktopCodec.Jpeg);
    }

    private static ZaltariaMediaMessage NextFrame(IFrameCapturer?[] capturers, bool[] gdiOnly, int i, DisplayInfo screen,
        string sessionId, DisplayLayout layout, int maxEdge, ulong seq, bool stillsOnly, bool keyframe)
    {
        if (stillsOnly) return CaptureKeyframe(sessionId, layout, screen, maxEdge, seq, includeCursor: false, still: true);
        if (capturers[i] is null && !gdiOnly[i] && DxgiFrameCapturer.TryCreate(screen, maxEdge, out var created))
            capturers[i] = created;
        if (capturers[i] is not { } capturer) return CaptureKeyframe(sessionId, layout, screen, maxEdge, seq, includeCursor: true, still: false);
        if (keyframe) capturer.RequestKeyframe();
        try
        {
            return capturer.Capture(sessionId, layout, seq);
        }
        catch (InvalidOperationException ex)
        {
            // dxgi_lost (mode change, secure desktop) gets a new duplication next tick; no frames,
            // stale or black duplication moves this screen to GDI.
            NoteCapturePath($"{ex.Message} {screen.ScreenId} → gdi");
            capturer.Dispose();
            capturers[i] = null;
            gdiOnly[i] = ex.Message != "dxgi_lost";
            return CaptureKeyframe(sessionId, layout, screen, maxEdge, seq, includeCursor: true, still: false);
        }
    }

    /// <summary>
    /// The monitors as EnumDisplayMonitors reports them (physical pixels once the process is per-monitor
    /// DPI aware); the generation moves whenever the screens or the virtual bounds change.
    /// </summary>
    private DisplayLayout ReadLayout()
    {
        var screens = new List<DisplayInfo>();
        User32.EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref User32.RECT _, nint _) =>
        {
            var info = new User32.MONITORINFOEX { cbSize = Marshal.SizeOf<User32.MONITORINFOEX>() };
            if (!User32.GetMonitorInfoW(monitor, ref info)) return true;
            var dpi = Shcore.GetDpiForMonitor(monitor, Shcore.MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY) == 0 ? (dpiX, dpiY) : (96u, 96u);
            var bounds = Rect(info.rcMonitor);
            screens.Add(new DisplayInfo(
                DesktopClickMapper.MakeScreenId(info.szDevice, "", bounds.Width, bounds.Height),
                bounds, Rect(info.rcWork), dpi.Item1, dpi.Item2, dpi.Item1 / 96.0, info.szDevice,
                (info.dwFlags & User32.MONITORINFOF_PRIMARY) != 0, "", screens.Count));
            return true;
        }, 0);
        var virtualBounds = Win32Input.VirtualScreen();
        lock (_gate)
        {
            if (_layout is null || _layout.VirtualBounds != virtualBounds || !_layout.Screens.SequenceEqual(screens))
                _layout = new DisplayLayout((_layout?.LayoutGeneration ?? 0) + 1, virtualBounds, screens);
            return _layout;
        }
    }

    private static RectInt Rect(User32.RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
}
