/*
 * Encodes a protobuf media message into the binary WebSocket frame the browser reads: a JSON block
 * with message and per-rect metadata, then each rect's bytes back to back. Kind gives the
 * lowercase kind name used both in that JSON and in MediaWireFrame. The screen origin and keyframe
 * size hints come from the message's layout or from its first rect. Frame pairs the kind with the
 * encoded bytes.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers.Binary;
using Google.Protobuf;
using Elvitia.Zaltaria.V1;

namespace Zaltaria.Contracts;

/// <summary>
/// WebSocket media wire frame: the JSON kind together with the encoded binary frame.
/// </summary>
/// <param name="Kind">JSON kind (for example clipboard).</param>
/// <param name="Bytes">Binary frame as produced by <see cref="MediaSpikeJson.ToBinary"/>.</param>
/// <remarks>Tile coordinates and multi-rect metadata are carried under <c>rects</c> in the JSON block.</remarks>
public sealed record MediaWireFrame(
    string? Kind,
    byte[]? Bytes);

public static class MediaSpikeJson
{
    /// <summary>
    /// Null-valued properties are left out of the JSON, so the size, scale and origin fields below
    /// are absent, not null, when their source value is missing or not positive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Kind(ZaltariaMediaMessage msg)
    {
        // Either the Clipboard kind or a first rect whose mime DesktopClipboard.IsMime accepts
        // labels the message as clipboard, whatever its other kind.
        if (msg.Kind == ZaltariaMediaMessage.Types.Kind.Clipboard
            || msg.Rects.Count > 0 && Zaltaria.Abstractions.Desktop.DesktopClipboard.IsMime(msg.Rects[0].Mime))
            return "clipboard";

        // The enum name is lowercased with underscores removed, so VideoBatch becomes videobatch.
        return msg.Kind.ToString().ToLowerInvariant().Replace("_", "");
    }

    public static MediaWireFrame Frame(ZaltariaMediaMessage msg) =>
        new(Kind(msg), ToBinary(msg));

    /// <summary>
    /// Binary WS frame: <c>[uint32 metaLength][UTF-8 JSON][payload]</c>.
    /// </summary>
    public static byte[] ToBinary(ZaltariaMediaMessage msg)
    {
        var first = msg.Rects.Count > 0 ? msg.Rects[0] : null;
        var hint = ScreenOrigin(msg);
        // A matching layout screen supplies both the origin and the physical size; the keyframe
        // rule applies only when there is no such screen.
        var phys = hint ?? KeyframePhys(msg, first);
        var blobs = new byte[msg.Rects.Count][];
        var rects = new object[msg.Rects.Count];
        var totalPayload = 0;
        for (var i = 0; i < msg.Rects.Count; i++)
        {
            var r = msg.Rects[i];
            // The byteLength written below tells the reader where each rect's slice ends within
            // the payload.
            var blob = r.Bytes.IsEmpty ? [] : r.Bytes.ToByteArray();
            blobs[i] = blob;
            totalPayload += blob.Length;
            rects[i] = new
            {
                x = r.X,
                y = r.Y,
                w = r.W,
                h = r.H,
                rectId = r.RectId,
                chunkIndex = r.ChunkIndex,
                chunkCount = r.ChunkCount,
                srcW = r.SourceW > 0 ? r.SourceW : (int?)null,
                srcH = r.SourceH > 0 ? r.SourceH : (int?)null,
                byteLength = blob.Length,
            };
        }

        var meta = new
        {
            kind = Kind(msg),
            seq = msg.Seq,
            sessionId = msg.SessionId,
            screenId = msg.ScreenId,
            layoutGeneration = msg.LayoutGeneration,
            srcW = first is { SourceW: > 0 } ? first.SourceW : (int?)null,
            srcH = first is { SourceH: > 0 } ? first.SourceH : (int?)null,
            mime = first?.Mime,
            scaleX = first is { ScaleX: > 0 } ? first.ScaleX : (double?)null,
            scaleY = first is { ScaleY: > 0 } ? first.ScaleY : (double?)null,
            originX = hint?.x,
            originY = hint?.y,
            physKeyframeW = phys?.w,
            physKeyframeH = phys?.h,
            cursor = msg.Cursor is null
                ? null
                : new
                {
                    x = msg.Cursor.X,
                    y = msg.Cursor.Y,
                    hotspotX = msg.Cursor.HotspotX,
                    hotspotY = msg.Cursor.HotspotY,
                    shapeId = string.IsNullOrEmpty(msg.Cursor.ShapeId) ? "default" : msg.Cursor.ShapeId,
                    visible = msg.Cursor.Visible,
                },
            rects,
        };
        var metaBytes = JsonSerializer.SerializeToUtf8Bytes(meta, Json);
        // For example, 200 bytes of JSON and rects of 1,000 and 500 bytes give a 1,704-byte
        // buffer, with the first rect at offset 204 and the second at 1,204.
        var buf = new byte[4 + metaBytes.Length + totalPayload];
        BinaryPrimitives.WriteUInt32LittleEndian(buf, (uint)metaBytes.Length);
        metaBytes.CopyTo(buf.AsSpan(4));
        var offset = 4 + metaBytes.Length;
        foreach (var blob in blobs)
        {
            // Empty blobs add nothing, and their zero byteLength in the JSON keeps the reader's
            // offsets aligned.
            if (blob.Length == 0)
                continue;
            blob.CopyTo(buf.AsSpan(offset));
            offset += blob.Length;
        }
        return buf;
    }

    /// <summary>
    /// Returns the bounds of the layout screen whose id equals the message's screen id. Ids
    /// starting with wnd_ in any case, a missing layout, or no match give null.
    /// </summary>
    private static (int x, int y, int w, int h)? ScreenOrigin(ZaltariaMediaMessage msg)
    {
        if ((msg.ScreenId ?? "").StartsWith("wnd_", StringComparison.OrdinalIgnoreCase))
            return null;

        var screen = msg.Layout?.Screens.FirstOrDefault(s => s.ScreenId == msg.ScreenId);
        return screen is null
            ? null
            : (screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);
    }

    /// <summary>
    /// Reports the full source size at origin 0,0 for every keyframe, and for a full frame only
    /// when its rect sits at 0,0 and its width differs from SourceW. For example, a full frame with
    /// W 960 and SourceW 1920 gives 1920 by SourceH, while one with W 1920 gives null.
    /// </summary>
    private static (int x, int y, int w, int h)? KeyframePhys(ZaltariaMediaMessage msg, MediaRect? first)
    {
        if (first is null || first.SourceW <= 0 || first.SourceH <= 0)
            return null;
        if (msg.Kind != ZaltariaMediaMessage.Types.Kind.Keyframe
            && msg.Kind != ZaltariaMediaMessage.Types.Kind.FullFrame)
        {
            return null;
        }
        // JPEG P-frames use rect x/y = 0,0 with srcW/srcH = full display (harness encode mode).
        // H.264 keyframe AU is display-sized (possibly downscaled); viewport must match Fit.
        if (msg.Kind == ZaltariaMediaMessage.Types.Kind.FullFrame)
        {
            if (first.X != 0 || first.Y != 0 || first.SourceW == first.W)
                return null;
        }

        return (0, 0, first.SourceW, first.SourceH);
    }
}
