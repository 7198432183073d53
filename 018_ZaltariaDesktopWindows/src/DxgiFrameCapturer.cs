/*
 * Captures one monitor through DXGI output duplication on a Direct3D 11 device and turns each
 * frame into a media message: a JPEG keyframe, a padded dirty-region JPEG, or a cursor-only
 * update. TryCreate enumerates every adapter and output, ranks the outputs that match the screen,
 * and keeps one duplication. Capture is then called once per tick. It acquires a frame, gathers
 * dirty and move rects, and copies the texture (optionally downscaled through a GPU mip chain)
 * into a CPU-readable staging texture before Encode builds the message. SetWindow switches output
 * to a cropped window region sent under another id. State carried between calls includes the
 * owed-keyframe flag, the empty-acquire counters that escalate to exceptions, and cached textures
 * rebuilt on size change.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Output duplication over one adapter/output.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DxgiFrameCapturer : IFrameCapturer, IDisposable
{
    private readonly DisplayInfo _screen;
    /// <summary>
    /// Clamped to zero or more by the constructor. At zero, PickMip chooses no downscale and the
    /// window path encodes with a 960 edge.
    /// </summary>
    private readonly int _maxEdge;
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    /// <summary>
    /// Each successful AcquireNextFrame on this object is paired with ReleaseFrame in Capture's
    /// outer finally, so the next acquire can succeed.
    /// </summary>
    private readonly IDXGIOutputDuplication _dup;
    // A window capture emits under the window id; the crop region is a separate knob from the
    // emit id (emit identity vs. pixel subset).
    private string? _emitId;
    /// <summary>
    /// Window client rect in desktop coordinates, already clamped to the monitor by SetWindow. When
    /// set, Capture takes the window path, and Bounds and ReadCursor use it instead of the monitor.
    /// </summary>
    private RectInt? _crop;
    /// <summary>
    /// One-shot flag, so the window still substitution on a failed acquire happens at most once.
    /// </summary>
    private bool _sentStill;
    /// <summary>
    /// CPU-readable copy target reused across frames. EnsureStaging rebuilds it on size change, and
    /// SetWindow drops it when the crop size changes.
    /// </summary>
    private ID3D11Texture2D? _staging;
    /// <summary>
    /// Mip-chain texture and its view, used only for GPU downscaling. They are rebuilt together
    /// when the source size changes.
    /// </summary>
    private ID3D11Texture2D? _mips;
    private ID3D11ShaderResourceView? _srv;
    private bool _gotFrame;
    /// <summary>
    /// Consecutive failed acquires, reset to zero by every acquired frame.
    /// </summary>
    private int _empty;
    /// <summary>
    /// Cleared for the capturer's lifetime after the first mip path failure. After that, every
    /// downscale falls back to a full-size copy plus CPU scaling in Encode.
    /// </summary>
    private bool _mipsOk = true;
    /// <summary>
    /// Pre-incremented for each dirty rect. Keyframe rects always use id 1 instead.
    /// </summary>
    private uint _rectId;
    private int _srcW, _srcH;

    /// <summary>
    /// Ratios between physical and encoded pixels, set by Encode through CanvasScale on each
    /// encoded frame. They stay 1 until the first encode.
    /// </summary>
    public double ScaleX { get; private set; } = 1;
    public double ScaleY { get; private set; } = 1;
    public RectInt Bounds => _crop ?? _screen.Bounds;
    /// <summary>Physical monitor id DXGI enumerated. For a window this stays the MONITOR, not
    /// the client.</summary>
    public string AdapterScreenId => _screen.ScreenId;

    /// <summary>
    /// Clamps the client rect to the monitor first. A size change of 8 px or less keeps the dirty
    /// path: 800x600 to 805x600 only drops staging, while 800x600 to 820x600 also owes a keyframe.
    /// The first call has no old crop and leaves _needKey as it is.
    /// </summary>
    public void SetWindow(string emitId, RectInt client)
    {
        // The client can spill past its monitor (portrait window beside a landscape one). DXGI
        // textures cap at the monitor, so clamp — a window IS part of that output's desktop image.
        var r = Intersect(client, _screen.Bounds);
        if (_crop is { } old && (old.Width != r.Width || old.Height != r.Height))
        {
            _staging?.Dispose(); _staging = null;
            // A genuine size change (resize mid-stream) needs a FULL frame, not an empty dirty
            // rect: the consumer composites a kind=0 frame's rects onto a CLEARED layer, so the
            // small-change path would paint the strip and blank the rest of the window.
            if (Math.Abs(old.Width - r.Width) > 8 || Math.Abs(old.Height - r.Height) > 8) _needKey = true;
        }
        _emitId = emitId; _crop = r;
    }
    /// <summary>
    /// Id placed in every message: the window's emit id once SetWindow ran, otherwise the monitor
    /// id.
    /// </summary>
    private string Sid => _emitId ?? _screen.ScreenId;

    private static void NoteEncode(string line) => WindowsDisplayDesktop.NoteCapturePath(line);
    /// <summary>
    /// Starts true so the first encoded frame is a keyframe. It is set again by RequestKeyframe, a
    /// large window resize and unexpected capture errors, and cleared when a keyframe is built.
    /// </summary>
    private bool _needKey = true;

    /// <summary>
    /// Takes ownership of the device, context and duplication; Dispose releases all three.
    /// </summary>
    private DxgiFrameCapturer(DisplayInfo screen, int maxEdge, ID3D11Device device, ID3D11DeviceContext context, IDXGIOutputDuplication dup)
    {
        _screen = screen;
        _maxEdge = Math.Max(0, maxEdge);
        _device = device;
        _context = context;
        _dup = dup;
    }

    /// <summary>
    /// Scores each output that matches the screen. Vendor 0x8086 contributes 0 and any other vendor
    /// 2, and an exact bounds match adds 1. So a matched output on another vendor (3) beats one on
    /// 0x8086 (1). Equal rank does not skip, so a later output of the same rank replaces the
    /// earlier one.
    /// </summary>
    public static bool TryCreate(DisplayInfo screen, int maxEdge, out DxgiFrameCapturer? capturer)
    {
        capturer = null;
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            DxgiFrameCapturer? best = null;
            var bestRank = int.MinValue;
            uint ai = 0;
            while (factory.EnumAdapters1(ai, out var adapter).Success)
            {
                using (adapter)
                {
                    uint vendor = 0;
                    // If the description read fails, vendor stays 0 and the output ranks as a
                    // non-0x8086 adapter.
                    try { vendor = adapter.Description1.VendorId; } catch { }
                    uint oi = 0;
                    while (((IDXGIAdapter)adapter).EnumOutputs(oi, out var output).Success)
                    {
                        using (output)
                        {
                            var desc = output.Description;
                            // Every early continue must advance oi itself, because continue skips
                            // the increment at the bottom of the loop.
                            if (!OutputMatches(desc, screen)) { oi++; continue; }
                            var rank = (vendor == 0x8086 ? 0 : 2) + (BoundsMatch(desc, screen) ? 1 : 0);
                            // Rejects lower ranks before any device is created, so they never pay
                            // for a duplication.
                            if (rank < bestRank) { oi++; continue; }
                            if (!TryDuplicate(adapter, output, screen, maxEdge, out var cap) || cap is null) { oi++; continue; }
                            // Disposes the previous winner so only one device and duplication
                            // stays open.
                            best?.Dispose();
                            best = cap;
                            bestRank = rank;
                            NoteEncode($"dxgi dup vendor=0x{vendor:X4} rank={rank} {desc.DeviceName} {screen.Bounds.Width}x{screen.Bounds.Height}");
                        }
                        oi++;
                    }
                }
                ai++;
            }
            capturer = best;
            // Reached when no output matched or every duplication attempt failed.
            if (capturer is null) NoteEncode("dxgi trycreate failed → gdi " + (screen.GdiDeviceName ?? screen.ScreenId));
            return capturer is not null;
        }
        catch
        {
            capturer?.Dispose();
            capturer = null;
            NoteEncode("dxgi trycreate threw → gdi " + (screen.GdiDeviceName ?? screen.ScreenId));
            return false;
        }
    }

    /// <summary>
    /// Creates a BGRA-capable device on this specific adapter; Direct3D requires DriverType.Unknown
    /// when an adapter is passed. DuplicateOutput needs the IDXGIOutput1 interface. On any failure
    /// the device is released and false is returned.
    /// </summary>
    private static bool TryDuplicate(IDXGIAdapter1 adapter, IDXGIOutput output, DisplayInfo screen, int maxEdge, out DxgiFrameCapturer? capturer)
    {
        capturer = null;
        ID3D11Device? device = null;
        try
        {
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
                DeviceCreationFlags.BgraSupport,
                null, out device).CheckError();
            if (device is null) return false;

            var context = device.ImmediateContext;
            using var output1 = output.QueryInterface<IDXGIOutput1>();
            var dup = output1.DuplicateOutput(device);
            capturer = new DxgiFrameCapturer(screen, maxEdge, device, context, dup);
            return true;
        }
        catch
        {
            device?.Dispose();
            capturer?.Dispose();
            capturer = null;
            return false;
        }
    }

    /// <summary>
    /// Either an exact desktop rectangle match or an equal device name is enough.
    /// </summary>
    internal static bool OutputMatches(in OutputDescription desc, DisplayInfo screen) =>
        BoundsMatch(desc, screen) || DeviceNamesMatch(desc.DeviceName, screen.GdiDeviceName);

    /// <summary>
    /// DXGI gives right and bottom edges while the screen gives width and height. For example,
    /// (1920,0,3840,1080) matches X=1920, Y=0, 1920x1080.
    /// </summary>
    internal static bool BoundsMatch(in OutputDescription desc, DisplayInfo screen)
    {
        var r = desc.DesktopCoordinates;
        var b = screen.Bounds;
        return r.Left == b.X && r.Top == b.Y
            && r.Right - r.Left == b.Width
            && r.Bottom - r.Top == b.Height;
    }

    internal static bool DeviceNamesMatch(string? dxgiName, string? gdiName)
    {
        // Two missing or empty names never count as a match.
        if (string.IsNullOrEmpty(dxgiName) || string.IsNullOrEmpty(gdiName)) return false;
        return string.Equals(NormDeviceName(dxgiName), NormDeviceName(gdiName), StringComparison.OrdinalIgnoreCase);
    }

    internal static string NormDeviceName(string name)
    {
        // For example, " \\.\DISPLAY2 " becomes "DISPLAY2". The comparison above then ignores
        // case.
        var t = name.Trim();
        if (t.StartsWith(@"\\.\", StringComparison.Ordinal))
            t = t[4..];
        return t;
    }

    /// <summary>
    /// Each call returns exactly one message or throws InvalidOperationException with a short
    /// reason for the caller. Every other error is absorbed into a cursor-only message.
    /// </summary>
    public ZaltariaMediaMessage Capture(string sessionId, DisplayLayout layout, ulong seq)
    {
        try
        {
            // Acquire wait per tick. A timeout comes back as a failure result and is handled as
            // "no new frame".
            var acquireMs = 32u;
            var result = _dup.AcquireNextFrame(acquireMs, out var info, out var res);
            if (result.Failure)
            {
                // A lost or reset duplication cannot recover on this object, so it escapes as an
                // exception.
                if (IsDuplicationLost(result.Code)) throw new InvalidOperationException("dxgi_lost");
                // A window just before its first packet: there is no full frame to substitute,
                // so keep the current pixels and resend those instead of emitting a blank one.
                if (_crop is { } still)
                {
                    // Reuses the CaptureKeyframe path with the crop as the screen so the window is
                    // not shown blank. _needKey stays set, so the first real frame still encodes a
                    // full window.
                    if (_needKey && !_sentStill) { _sentStill = true; return WindowsDisplayDesktop.CaptureKeyframe(sessionId, layout, new DisplayInfo(Sid, still, still, 96, 96, 1, "", false, "", 0), _maxEdge, seq, false, true); }
                    return CursorOnly(sessionId, layout, seq);
                }
                // No new frame since last time — cursor-only unless a keyframe is owed.
                _empty++;
                // Eight empty acquires before any frame, or ninety after frames arrived, end the
                // capture. If each failure is a full 32 ms timeout, that is about 256 ms or 2.9 s.
                if (!_gotFrame && _empty >= 8) throw new InvalidOperationException("dxgi_no_frames");
                if (_gotFrame && _empty >= 90) throw new InvalidOperationException("dxgi_stale");
                // Substitutes a keyframe from the other capture path, with the current layout put
                // back on it, so an owed keyframe is not delayed by a static screen.
                if (_needKey) { _needKey = false; return WindowsDisplayDesktop.CaptureKeyframe(sessionId, layout, _screen, _maxEdge, seq, false, false) with { Layout = layout }; }
                return CursorOnly(sessionId, layout, seq);
            }
            try
            {
                _empty = 0;
                _gotFrame = true;
                // The texture size can differ from the monitor's desktop bounds, so dirty clipping
                // uses the texture's own width and height.
                using var tex = res.QueryInterface<ID3D11Texture2D>();
                _srcW = (int)tex.Description.Width;
                _srcH = (int)tex.Description.Height;
                var dirty = ReadDirty(info, _srcW, _srcH);
                if (_crop is { } crop)
                {
                    // Converts the crop to texture-local coordinates, then clips the dirty rects
                    // and shifts them to the window origin.
                    var local = MonitorLocal(crop, _screen.Bounds, _srcW, _srcH);
                    var winDirty = ClipToCrop(dirty, local);
                    // An empty crop while streaming is a CADENCE tick: fall back to cursor-only instead
                    // of substituting a whole-window keyframe every tick. _needKey still forces a still.
                    if (winDirty.Count == 0) { if (!_needKey) return CursorOnly(sessionId, layout, seq); winDirty.Add(new RectInt(0, 0, local.Width, local.Height)); }
                    return EncodeWindow(sessionId, layout, seq, tex, tex.Description, local, winDirty);
                }
                // Frames were accumulated but no metadata came back, so the whole texture is
                // treated as dirty.
                if (dirty.Count == 0 && info.AccumulatedFrames > 0)
                    dirty.Add(new RectInt(0, 0, _srcW, _srcH));
                // Adds a 384 px box around a visible on-monitor cursor. The cursor-only return
                // below is therefore reached only when the cursor is off this monitor or hidden.
                AddPointerDirty(dirty, _srcW, _srcH);
                if (!_needKey && dirty.Count == 0) return CursorOnly(sessionId, layout, seq);
                if (!TryCopyForEncode(tex, tex.Description, out var encW, out var encH))
                    return CursorOnly(sessionId, layout, seq);
                // The staging texture holds the only copy of the pixels. It is unmapped in the
                // finally before the outer finally releases the frame.
                var map = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    using var bmp = CopyMapped(map, encW, encH);
                    // Checked only for a full-monitor keyframe; the exception hands the tick back
                    // to the caller.
                    if (_crop is null && _needKey && IsMostlyBlack(bmp)) throw new InvalidOperationException("dxgi_black");
                    // The bitmap may be smaller than _srcW by _srcH when a mip level was copied;
                    // Encode detects that from the size difference.
                    return Encode(sessionId, layout, seq, bmp, dirty, _srcW, _srcH);
                }
                finally { _context.Unmap(_staging!, 0); }
            }
            finally
            {
                res.Dispose();
                _dup.ReleaseFrame();
            }
        }
        catch (InvalidOperationException) { throw; }
        catch
        {
            // Any other duplication/copy failure: owe a keyframe and send cursor-only this tick.
            _needKey = true;
            // The sentinel InvalidOperationExceptions are rethrown above, so only unexpected
            // errors reach here.
            return CursorOnly(sessionId, layout, seq);
        }
    }

    public void RequestKeyframe() => _needKey = true;

    /// <summary>
    /// Only these four codes are fatal. Every other failure, including the wait timeout, takes the
    /// empty-frame path in Capture.
    /// </summary>
    internal static bool IsDuplicationLost(int code) =>
        code == unchecked((int)0x887A0026) || // DXGI_ERROR_ACCESS_LOST
        code == unchecked((int)0x887A0005) || // DXGI_ERROR_DEVICE_REMOVED
        code == unchecked((int)0x887A0007) || // DXGI_ERROR_DEVICE_RESET
        code == unchecked((int)0x887A0020);   // DXGI_ERROR_DRIVER_INTERNAL_ERROR

    /// <summary>
    /// Copies straight to staging when FitMaxEdge keeps the size. Otherwise it tries the GPU mip
    /// path. If that throws, mips are disabled and a full-size copy is made, leaving the downscale
    /// to Encode's CPU scaling.
    /// </summary>
    private bool TryCopyForEncode(ID3D11Texture2D tex, Texture2DDescription td, out int encW, out int encH)
    {
        var (maxW, maxH) = DesktopClickMapper.FitMaxEdge((int)td.Width, (int)td.Height, _maxEdge);
        encW = (int)td.Width;
        encH = (int)td.Height;

        if (maxW == encW && maxH == encH)
        {
            EnsureStaging(td, encW, encH);
            _context.CopyResource(_staging!, tex);
            return true;
        }

        // The fitted width is passed as the edge limit for choosing a mip level.
        if (_mipsOk && TryCopyMipped(tex, td, maxW, out encW, out encH))
            return true;

        _mipsOk = false;
        EnsureStaging(td, (int)td.Width, (int)td.Height);
        _context.CopyResource(_staging!, tex);
        encW = (int)td.Width;
        encH = (int)td.Height;
        return true;
    }

    /// <summary>
    /// Copies the frame into the mip texture, generates the chain, then copies one level into
    /// staging sized to that level. For example, 3840x2160 with edge 1920 picks level 1 and a
    /// 1920x1080 staging texture.
    /// </summary>
    private bool TryCopyMipped(ID3D11Texture2D tex, Texture2DDescription td, int maxEdge, out int encW, out int encH)
    {
        encW = (int)td.Width;
        encH = (int)td.Height;
        try
        {
            EnsureMipSource(td);
            _context.CopyResource(_mips!, tex);
            _context.GenerateMips(_srv!);
            var mip = PickMip((int)td.Width, (int)td.Height, maxEdge);
            MipSize((int)td.Width, (int)td.Height, mip, out encW, out encH);
            EnsureStaging(td, encW, encH);
            _context.CopySubresourceRegion(_staging!, 0, 0, 0, 0, _mips!, (uint)mip);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void EnsureMipSource(Texture2DDescription src)
    {
        if (_mips is not null && _mips.Description.Width == src.Width && _mips.Description.Height == src.Height)
            return;
        _srv?.Dispose();
        _mips?.Dispose();
        // MipLevels 0 asks for a full chain. GenerateMips requires shader-resource and
        // render-target binding plus the GenerateMips flag, and no multisampling.
        var desc = src with
        {
            MipLevels = 0,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.GenerateMips,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
        };
        _mips = _device.CreateTexture2D(desc);
        _srv = _device.CreateShaderResourceView(_mips);
    }

    /// <summary>
    /// Halves until the longest edge fits, stopping at 1x1 or level 12. For example, 5120x2880 with
    /// edge 1280 goes 2560 (level 1), then 1280 (level 2), and returns 2.
    /// </summary>
    private static int PickMip(int w, int h, int maxEdge)
    {
        if (maxEdge <= 0) return 0;
        var mip = 0;
        var mw = w;
        var mh = h;
        while (Math.Max(mw, mh) > maxEdge && (mw > 1 || mh > 1) && mip < 12)
        {
            mip++;
            mw = Math.Max(1, mw / 2);
            mh = Math.Max(1, mh / 2);
        }
        return mip;
    }

    /// <summary>
    /// Repeats the same floor halving with a minimum of 1, matching the texture's level sizes. For
    /// example, 1366x768 at level 2 is 341x192.
    /// </summary>
    private static void MipSize(int w, int h, int mip, out int mw, out int mh)
    {
        mw = w;
        mh = h;
        for (var i = 0; i < mip; i++)
        {
            mw = Math.Max(1, mw / 2);
            mh = Math.Max(1, mh / 2);
        }
    }

    /// <summary>
    /// physW and physH define the pixel space the dirty rects are in; the scale factors map that
    /// space onto the encoded bitmap.
    /// </summary>
    private ZaltariaMediaMessage Encode(
        string sessionId, DisplayLayout layout, ulong seq,
        Bitmap src,
        List<RectInt> dirtyPhys,
        int physW, int physH)
    {
        Bitmap? resized = null;
        var bmp = src;
        var (maxW, maxH) = DesktopClickMapper.FitMaxEdge(src.Width, src.Height, _maxEdge);
        // A bitmap already smaller than the physical size came from a mip level and is encoded as
        // is. Otherwise it is CPU-scaled when FitMaxEdge shrinks it.
        if (src.Width != physW || src.Height != physH)
        {
            maxW = src.Width;
            maxH = src.Height;
        }
        else if (maxW != src.Width || maxH != src.Height)
        {
            resized = JpegBoundedEncoder.Scale(src, maxW, maxH);
            bmp = resized!;
        }
        try
        {
        // The window path never sends partial rects: any dirty content or owed keyframe produces a
        // whole-window keyframe.
        if (_crop is { } crop)
        {
            if (dirtyPhys.Count == 0 && !_needKey)
                return CursorOnly(sessionId, layout, seq);
            _needKey = false;
            // Encode at the capture edge (960) when no max edge is set on this path.
            var whole = JpegBoundedEncoder.EncodeScreen(src, _maxEdge > 0 ? _maxEdge : 960);
            ScaleX = DesktopClickMapper.CanvasScale(physW, whole.W);
            ScaleY = DesktopClickMapper.CanvasScale(physH, whole.H);
            NoteEncode($"crop {whole.W}x{whole.H} jpeg={whole.Jpeg.Length} src={src.Width}x{src.Height} max={_maxEdge}");
            return new ZaltariaMediaMessage(sessionId, Sid, layout.LayoutGeneration, seq,
                DesktopMediaKind.Keyframe, layout,
                Rects: [ new MediaRect(1, 0, 0, whole.W, whole.H, "image/jpeg", ScaleX, ScaleY, physW, physH, whole.Jpeg) ],
                MoveRects: [], Cursor: ReadCursor(), Protected: false, Codec: DesktopCodec.Jpeg);
        }
        ScaleX = DesktopClickMapper.CanvasScale(physW, bmp.Width);
        ScaleY = DesktopClickMapper.CanvasScale(physH, bmp.Height);

        var mapped = dirtyPhys;

        // Thresholds for a 1920x1080 frame (2,073,600 px): a keyframe is sent at 414,720 dirty px
        // or a 622,080 px bounding box. One 384x384 cursor box (147,456 px) stays below both.
        var frameArea = (long)physW * physH;
        var dirtyArea = mapped.Sum(d => (long)d.Width * d.Height);
        if (mapped.Count == 0 && !_needKey) return CursorOnly(sessionId, layout, seq);
        // An empty list only gets this far with a keyframe owed, which the branch below always
        // takes.
        var bounds = mapped.Count == 0
            ? new RectInt(0, 0, physW, physH)
            : Union(mapped);
        var boundsArea = (long)bounds.Width * bounds.Height;

        // Key frame or broad dirty coverage → full key JPEG.
        if (_needKey || dirtyArea >= 0.2 * frameArea || boundsArea >= 0.3 * frameArea)
        {
            _needKey = false;
            var jpeg = JpegBoundedEncoder.EncodeQuality(bmp);
            return new ZaltariaMediaMessage(sessionId, Sid, layout.LayoutGeneration, seq,
                DesktopMediaKind.Keyframe, layout,
                Rects: [ new MediaRect(1, 0, 0, bmp.Width, bmp.Height, "image/jpeg", ScaleX, ScaleY, physW, physH, jpeg) ],
                MoveRects: [], Cursor: ReadCursor(), Protected: false, Codec: DesktopCodec.Jpeg);
        }

        // Hybrid: one potentially-larger bounding crop, but never a whole-desktop key frame
        // while small cursor/caret changes are flowing.
        var pad = _crop is null ? 320 : 8;
        // Pads the bounding box and clamps it to the frame, then sends it as one packet. For
        // example, (100,100,384,384) padded by 320 on 1920x1080 becomes (0,0,804,804).
        var encBounds = Inflate(bounds, pad, physW, physH);
        var packets = new List<RectInt> { encBounds };

        var rects = new List<MediaRect>(packets.Count);
        foreach (var packet in packets)
        {
            // Converts the physical rect into encoded-bitmap pixels; a rect that rounds to nothing
            // is skipped.
            var enc = DesktopClickMapper.PhysicalToEncodedRect(
                packet.X, packet.Y, packet.Width, packet.Height,
                ScaleX, ScaleY, bmp.Width, bmp.Height);
            if (enc.Width <= 0 || enc.Height <= 0) continue;
            using var piece = bmp.Clone(new Rectangle(enc.X, enc.Y, enc.Width, enc.Height), PixelFormat.Format32bppArgb);
            var jpeg = _crop is null ? JpegBoundedEncoder.EncodeQuality(piece) : JpegBoundedEncoder.EncodeFit(piece, out _, 75);
            // Rect positions are in encoded pixels; the scales and physical size let the consumer
            // map them back.
            rects.Add(new MediaRect(++_rectId, enc.X, enc.Y, enc.Width, enc.Height,
                "image/jpeg", ScaleX, ScaleY, physW, physH, jpeg));
        }
        if (rects.Count == 0) return CursorOnly(sessionId, layout, seq);
        return new ZaltariaMediaMessage(sessionId, Sid, layout.LayoutGeneration, seq, DesktopMediaKind.Dirty, layout, rects, [], ReadCursor(), false, DesktopCodec.Jpeg);
        }
        finally
        {
            // Only the locally scaled copy is disposed; src belongs to the caller.
            resized?.Dispose();
        }
    }

    /// <summary>
    /// Bounding box of all rects, at least 1x1. Callers pass a non-empty list.
    /// </summary>
    private static RectInt Union(List<RectInt> rects)
    {
        var x0 = int.MaxValue; var y0 = int.MaxValue;
        var x1 = int.MinValue; var y1 = int.MinValue;
        foreach (var r in rects)
        {
            x0 = Math.Min(x0, r.X);
            y0 = Math.Min(y0, r.Y);
            x1 = Math.Max(x1, r.X + r.Width);
            y1 = Math.Max(y1, r.Y + r.Height);
        }
        return new RectInt(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    /// <summary>
    /// Grows the rect on every side and clamps it to 0 through maxW and maxH, keeping at least 1x1.
    /// </summary>
    private static RectInt Inflate(RectInt r, int pad, int maxW, int maxH)
    {
        var x0 = Math.Max(0, r.X - pad);
        var y0 = Math.Max(0, r.Y - pad);
        var x1 = Math.Min(maxW, r.X + r.Width + pad);
        var y1 = Math.Min(maxH, r.Y + r.Height + pad);
        return new RectInt(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    private List<RectInt> ReadDirty(OutduplFrameInfo info, int width, int height)
    {
        var list = new List<RectInt>();
        // Without metadata there are no dirty or move rects to read.
        if (info.TotalMetadataBufferSize == 0) return list;

        // Each dirty rect is a RawRect of four 32-bit ints (16 bytes), so the total metadata size
        // bounds the count.
        var maxRects = Math.Max(1, (int)(info.TotalMetadataBufferSize / 16));
        var rects = new RawRect[maxRects];
        _dup.GetFrameDirtyRects((uint)(maxRects * 16), rects, out var written);
        var dirtyCount = (int)(written / 16);
        for (var i = 0; i < dirtyCount && i < rects.Length; i++)
            AddRaw(list, rects[i], width, height);

        try
        {
            var moveStride = (uint)Marshal.SizeOf<OutduplMoveRect>();
            // A move rect is larger than 16 bytes, so a count derived from metadata bytes / 16 is
            // enough room for the moves too.
            var moves = new OutduplMoveRect[Math.Max(1, maxRects)];
            _dup.GetFrameMoveRects((uint)(moves.Length * (long)moveStride), moves, out var movesWritten);
            var moveCount = (int)(movesWritten / moveStride);
            for (var i = 0; i < moveCount && i < moves.Length; i++)
            {
                var mv = moves[i];
                // The message carries no move rects, so each move is sent as dirty pixels: the
                // destination and an equally sized box at the source point.
                AddRaw(list, mv.DestinationRect, width, height);
                var mw = mv.DestinationRect.Right - mv.DestinationRect.Left;
                var mh = mv.DestinationRect.Bottom - mv.DestinationRect.Top;
                AddBox(list, mv.SourcePoint.X, mv.SourcePoint.Y, mw, mh, width, height);
            }
        }
        catch
        {
            // Move rects are an optimization; dirty rects alone still carry most motion.
        }

        return list;
    }

    private static void AddRaw(List<RectInt> list, RawRect r, int width, int height) =>
        AddBox(list, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, width, height);

    /// <summary>
    /// Clamps to the texture and drops empty boxes. For example, left 1900 and width 50 on a 1920
    /// texture gives width 20.
    /// </summary>
    private static void AddBox(List<RectInt> list, int left, int top, int bw, int bh, int width, int height)
    {
        var l = Math.Clamp(left, 0, width);
        var t = Math.Clamp(top, 0, height);
        var w = Math.Clamp(bw, 0, width - l);
        var h = Math.Clamp(bh, 0, height - t);
        if (w > 0 && h > 0)
            list.Add(new RectInt(l, t, w, h));
    }

    private void AddPointerDirty(List<RectInt> dirty, int width, int height)
    {
        var cursor = ReadCursor();
        var monitor = _screen.Bounds;
        if (!cursor.Visible || cursor.X < monitor.X || cursor.Y < monitor.Y
            || cursor.X >= monitor.X + monitor.Width || cursor.Y >= monitor.Y + monitor.Height) return;
        // Cursor position made local to the monitor. For example, a cursor at X=2000 on a monitor
        // at X=1920 gives lx=80, so x0 clamps to 0 and x1 is 272.
        var lx = cursor.X - monitor.X;
        var ly = cursor.Y - monitor.Y;
        var x0 = Math.Clamp(lx - 192, 0, Math.Max(0, width - 1));
        var y0 = Math.Clamp(ly - 192, 0, Math.Max(0, height - 1));
        var x1 = Math.Clamp(lx + 192, 0, width);
        var y1 = Math.Clamp(ly + 192, 0, height);
        if (x1 > x0 && y1 > y0)
            dirty.Add(new RectInt(x0, y0, x1 - x0, y1 - y0));
    }

    private void EnsureStaging(Texture2DDescription src, int width, int height)
    {
        // Reuses the texture unless the size changed. The format comes from src, so the bitmap
        // copy stays a plain BGRA row copy.
        if (_staging is not null &&
            _staging.Description.Width == width &&
            _staging.Description.Height == height)
            return;
        _staging?.Dispose();
        var staging = src with
        {
            Width = (uint)width, Height = (uint)height,
            MipLevels = 1, Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read, MiscFlags = ResourceOptionFlags.None,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
        };
        _staging = _device.CreateTexture2D(staging);
    }

    /// <summary>
    /// Samples an 8x8 grid, including both edges. A sample is lit if any channel exceeds 12, and
    /// the image counts as mostly black when fewer than 8 of the 64 samples are lit.
    /// </summary>
    private static bool IsMostlyBlack(Bitmap bmp)
    {
        var w = bmp.Width;
        var h = bmp.Height;
        if (w <= 0 || h <= 0) return true;
        var sampled = 0;
        var lit = 0;
        for (var sy = 0; sy < 8; sy++)
        for (var sx = 0; sx < 8; sx++)
        {
            var x = Math.Clamp((w - 1) * sx / 7, 0, w - 1);
            var y = Math.Clamp((h - 1) * sy / 7, 0, h - 1);
            var px = bmp.GetPixel(x, y);
            sampled++;
            if (px.R > 12 || px.G > 12 || px.B > 12) lit++;
        }
        // DWM fallback bitmaps are opaque-black; treat anything not clearly lit as a bad
        // DXGI texture so the cast falls back to GDI instead of shipping a black keyframe.
        return lit * 8 < sampled;
    }

    /// <summary>BGRA staging texture → 32-bit bitmap. The mapped surface gives the data pointer +
    /// row pitch, so this is a raw row-by-row copy — no per-pixel conversion.</summary>
    private static unsafe Bitmap CopyMapped(MappedSubresource map, int width, int height)
    {
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var lock32 = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var srcStride = map.RowPitch;
            var dstStride = lock32.Stride;
            var rowBytes = width * 4;
            var src = (byte*)map.DataPointer;
            var dst = (byte*)lock32.Scan0;
            for (var y = 0; y < height; y++)
            {
                // Only width*4 bytes are taken per row because the mapped RowPitch can be larger
                // than the pixel data.
                Buffer.MemoryCopy((byte*)(src + (nint)y * (nint)srcStride), dst + y * dstStride, dstStride, rowBytes);
            }
        }
        finally { bmp.UnlockBits(lock32); }
        return bmp;
    }

    /// <summary>
    /// Copies just the window box out of the frame texture, so the physical size handed to Encode
    /// equals the bitmap size and no extra scaling happens.
    /// </summary>
    private ZaltariaMediaMessage EncodeWindow(string sessionId, DisplayLayout layout, ulong seq, ID3D11Texture2D tex,
        Texture2DDescription td, RectInt local, List<RectInt> winDirty)
    {
        EnsureStaging(td, local.Width, local.Height);
        // The box's right and bottom edges are exclusive. MonitorLocal keeps them inside the
        // texture.
        var box = new Box(local.X, local.Y, 0, local.X + local.Width, local.Y + local.Height, 1);
        _context.CopySubresourceRegion(_staging!, 0, 0, 0, 0, tex, 0, box);
        var map = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            using var bmp = CopyMapped(map, local.Width, local.Height);
            return Encode(sessionId, layout, seq, bmp, winDirty, local.Width, local.Height);
        }
        finally { _context.Unmap(_staging!, 0); }
    }

    /// <summary>
    /// Intersects each rect with the crop and shifts it to the crop origin. For example,
    /// (100,100,200,200) in crop (150,50,400,300) becomes (0,50,150,200).
    /// </summary>
    private static List<RectInt> ClipToCrop(List<RectInt> dirty, RectInt crop)
    {
        var outp = new List<RectInt>(dirty.Count);
        foreach (var d in dirty)
        {
            var x0 = Math.Max(d.X, crop.X);
            var y0 = Math.Max(d.Y, crop.Y);
            var x1 = Math.Min(d.X + d.Width, crop.X + crop.Width);
            var y1 = Math.Min(d.Y + d.Height, crop.Y + crop.Height);
            var w = x1 - x0;
            var h = y1 - y0;
            if (w <= 0 || h <= 0) continue;
            outp.Add(new RectInt(x0 - crop.X, y0 - crop.Y, w, h));
        }
        return outp;
    }

    private static RectInt Intersect(RectInt a, RectInt b)
    {
        var x0 = Math.Max(a.X, b.X);
        var y0 = Math.Max(a.Y, b.Y);
        var x1 = Math.Min(a.X + a.Width, b.X + b.Width);
        var y1 = Math.Min(a.Y + a.Height, b.Y + b.Height);
        // Disjoint rects still yield a 1x1 rect, so the crop never has zero size.
        return new RectInt(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    /// <summary>Clamp the client rect onto its output as non-negative local coords INSIDE the
    /// texture. A window partly past an edge otherwise ends up with a negative/overflowing crop
    /// and either throws (CopySubresourceRegion box) or yields a short, mis-sized bitmap.</summary>
    private static RectInt MonitorLocal(RectInt client, RectInt monitor, int texW, int texH)
    {
        var x = Math.Clamp(client.X - monitor.X, 0, Math.Max(0, texW - 1));
        var y = Math.Clamp(client.Y - monitor.Y, 0, Math.Max(0, texH - 1));
        // For example, a client at X=1800 with width 400 on a 1920-wide texture gets width 120.
        var w = Math.Clamp(client.Width, 1, texW - x);
        var h = Math.Clamp(client.Height, 1, texH - y);
        return new RectInt(x, y, w, h);
    }

    /// <summary>No pixel change, only the pointer moved — no JPEG.</summary>
    private ZaltariaMediaMessage CursorOnly(string sessionId, DisplayLayout layout, ulong seq) =>
        new(sessionId, Sid, layout.LayoutGeneration, seq,
            DesktopMediaKind.Cursor, layout, Array.Empty<MediaRect>(), [], ReadCursor(), false, DesktopCodec.Jpeg);

    /// <summary>
    /// The cursor is read against the crop when a window is set, otherwise against the monitor.
    /// </summary>
    private CursorState ReadCursor() => CursorReader.Read(_crop ?? _screen.Bounds);

    public void Dispose()
    {
        // Views and textures are released before the device that created them, and the duplication
        // before its context and device.
        _srv?.Dispose();
        _mips?.Dispose();
        _staging?.Dispose();
        _dup.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}
