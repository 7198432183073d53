namespace Zaltaria.Abstractions.Desktop;

public enum DesktopMediaKind
{
    Layout,
    Keyframe,
    Dirty,
    Cursor,
    Heartbeat,
    Nack,
    DirtyChunk,
    Audio,
    Clipboard,
}

public static class DesktopMediaLimits
{
    /// <summary>Max inner payload bytes per <c>zaltaria:media</c> frame.</summary>
    public const int MaxPayloadBytes = 64 * 1024;

    /// <summary>
    /// Reserved for framing around the image inside a zaltaria:media frame.
    /// </summary>
    public const int PayloadOverheadBytes = 512;

    /// <summary>
    /// 64 * 1024 - 512 = 65024 bytes left for JPEG data in one frame.
    /// </summary>
    public const int MaxJpegBytes = MaxPayloadBytes - PayloadOverheadBytes;

    /// <summary>
    /// The default sits inside the MinFps to MaxFps range of 1 to 30.
    /// </summary>
    public const int DefaultMaxFps = 20;
    public const int MinFps = 1;
    public const int MaxFps = 30;

    /// <summary>
    /// Zero here means no default edge cap.
    /// </summary>
    public const int DefaultMaxEdgePx = 0;

    public const int RemoteMaxEdgePx = 1920;

    /// <summary>
    /// Encoding quality starts at 75 and should not drop below this floor of 35.
    /// </summary>
    public const int JpegQualityFloor = 35;
    public const int JpegQualityStart = 75;

    /// <summary>Virtual screen id: small in-app desktop preview (tile grid + active app).</summary>
    public const string PreviewScreenId = "preview";

    /// <summary>Virtual screen id: paired file workspace preview.</summary>
    public const string FilesScreenId = "files";

    /// <summary>Grid preview long edge when no other edge cap is set (lightweight monitoring).</summary>
    public const int PreviewMaxEdgePx = 960;

    /// <summary>Preview stream FPS cap.</summary>
    public const int PreviewFps = 1;

    /// <summary>Periodic full keyframe so remote viewers can recover from partial updates.</summary>
    public const int KeyframeRefreshMs = 8000;

    /// <summary>Max staleness when LLM viewer covers another display (refresh but skip change detection).</summary>
    public const int OtherScreenStillMs = 2000;

    /// <summary>When dirty regions cover this fraction of the frame, send a full keyframe instead.</summary>
    public const double DirtyKeyframeAreaRatio = 0.2;

    /// <summary>When the encoded dirty region lot is this fraction of frame area, send keyframe instead.</summary>
    public const double DirtyUnionKeyframeRatio = 0.3;

    /// <summary>Padding around dirty rects when encoding a dirty lot (must match viewer decode).</summary>
    public const int DirtyUnionPadPx = 320;

    public const int WindowDirtyPadPx = 8;
    public const int WindowMaxEdgePx = 960;

    /// <summary>
    /// Only one dirty rectangle per update at most.
    /// </summary>
    public const int DirtyMaxRects = 1;

    /// <summary>
    /// Sets the minimum spacing between keyframes, in milliseconds.
    /// </summary>
    public const int MinKeyframeGapMs = 250;

    /// <summary>
    /// Key string shared with viewers, so both sides must use the same value.
    /// </summary>
    public const string ViewerSnapKey = "viewersnap";
}
