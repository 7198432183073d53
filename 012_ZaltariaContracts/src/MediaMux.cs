/*
 * Prepares protobuf media messages for WebSocket sending, where each encoded message must stay
 * within 65,536 bytes. Video batch, codec config and cursor messages go out whole or not at all.
 * For other messages the layout is first split off into a separate Layout-kind message or trimmed,
 * and the message then goes out whole if it fits. Otherwise each rect gets its own message, and a
 * rect larger than the payload budget is cut into numbered chunks for MediaFrameAssembler to
 * rejoin. The protobuf overload changes the message passed in.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Elvitia.Zaltaria.V1;

namespace Zaltaria.Contracts;

/// <summary>
/// Only <see cref="ZaltariaMediaMessage.Types.Kind.VideoBatch"/> may carry more than one rect.
/// Every other <see cref="MediaRect"/> is a single independently decodable blob (JPEG or H.264 keyframe).
/// Oversize rects are chunked as siblings of the same <see cref="ZaltariaMediaMessage"/>.
/// </summary>
public static class MediaMux
{
    private const int MaxWsMessageBytes = 65_536;

    /// <summary>
    /// Maps the abstraction model through MediaProtoMapper first, so the caller's object is not
    /// modified.
    /// </summary>
    public static IReadOnlyList<ZaltariaMediaMessage> Split(Zaltaria.Abstractions.Desktop.ZaltariaMediaMessage msg) =>
        Split(MediaProtoMapper.ToProto(msg));

    public static IReadOnlyList<ZaltariaMediaMessage> Split(ZaltariaMediaMessage pb)
    {
        if (pb.Kind == ZaltariaMediaMessage.Types.Kind.VideoBatch
            || pb.Kind == ZaltariaMediaMessage.Types.Kind.CodecConfig
            || pb.Kind == ZaltariaMediaMessage.Types.Kind.Cursor)
        {
            // An oversize message of these kinds yields an empty list and is dropped rather than
            // split.
            return pb.CalculateSize() <= MaxWsMessageBytes
                ? [pb]
                : [];
        }

        var outList = new List<ZaltariaMediaMessage>(4);
        // With both layout and rects, the layout goes out as its own Layout-kind message
        // ahead of the media, and the media message loses its layout. A layout message still too
        // large after trimming is dropped.
        if (pb.Layout is not null && pb.Rects.Count > 0)
        {
            var framePart = pb.Clone();
            framePart.Rects.Clear();
            framePart.Cursor = null;
            framePart.Kind = ZaltariaMediaMessage.Types.Kind.Layout;
            TrimLayout(framePart);
            if (framePart.CalculateSize() <= MaxWsMessageBytes)
                outList.Add(framePart);
            pb.Layout = null;
        }
        else if (pb.Layout is not null)
        {
            TrimLayout(pb);
        }

        // Size is checked after the layout was moved or trimmed, so a message that was only too
        // large because of its layout can still go out whole.
        if (pb.CalculateSize() <= MaxWsMessageBytes)
        {
            outList.Add(pb);
            return outList;
        }

        // An oversize message without rects has nothing to chunk and is dropped.
        if (pb.Rects.Count == 0)
            return outList;

        // From here on every rect goes in its own message, even one small enough to fit alone, and
        // no part carries a layout.
        foreach (var rect in pb.Rects)
        {
            var raw = rect.Bytes.ToByteArray();
            var chunks = ChunkBytes(pb, rect, raw);
            var chunkTotal = chunks.Count;
            // Keyframes keep their kind. Otherwise a rect cut into several chunks is sent as
            // FullFrame, and an unchunked rect keeps the original kind.
            var frameKind = pb.Kind == ZaltariaMediaMessage.Types.Kind.Keyframe
                ? ZaltariaMediaMessage.Types.Kind.Keyframe
                : chunkTotal > 1
                    ? ZaltariaMediaMessage.Types.Kind.FullFrame
                    : pb.Kind;

            for (var i = 0; i < chunkTotal; i++)
            {
                var part = new ZaltariaMediaMessage
                {
                    SessionId = pb.SessionId,
                    ScreenId = pb.ScreenId,
                    LayoutGeneration = pb.LayoutGeneration,
                    Seq = pb.Seq,
                    Kind = frameKind,
                    Codec = pb.Codec,
                };
                // The cursor goes only on the first chunk of each rect, which matches the probe in
                // PayloadBudget that includes the cursor.
                if (i == 0 && pb.Cursor is not null)
                    part.Cursor = pb.Cursor.Clone();
                part.Rects.Add(new MediaRect
                {
                    RectId = rect.RectId == 0 ? 1u : rect.RectId,
                    X = rect.X,
                    Y = rect.Y,
                    W = rect.W,
                    H = rect.H,
                    Mime = string.IsNullOrEmpty(rect.Mime) ? "image/jpeg" : rect.Mime,
                    ScaleX = rect.ScaleX,
                    ScaleY = rect.ScaleY,
                    SourceW = rect.SourceW,
                    SourceH = rect.SourceH,
                    Bytes = ByteString.CopyFrom(chunks[i]),
                    ChunkIndex = i,
                    ChunkCount = chunkTotal,
                });
                outList.Add(part);
            }
        }

        return outList;
    }

    /// <summary>
    /// Removes windows from the end of the list until the message fits. If it still does not fit
    /// with no windows left, the whole layout is removed.
    /// </summary>
    private static void TrimLayout(ZaltariaMediaMessage pb)
    {
        if (pb.Layout is null)
            return;
        while (pb.CalculateSize() > MaxWsMessageBytes && pb.Layout.Windows.Count > 0)
            pb.Layout.Windows.RemoveAt(pb.Layout.Windows.Count - 1);
        if (pb.CalculateSize() > MaxWsMessageBytes)
            pb.Layout = null;
    }

    private static List<byte[]> ChunkBytes(ZaltariaMediaMessage template, MediaRect rect, byte[] raw)
    {
        // The budget never goes below 1,024 bytes. For example, 150,000 bytes with a 65,000-byte
        // budget give chunks of 65,000, 65,000 and 20,000.
        var maxPayload = Math.Max(1024, PayloadBudget(template, rect));
        if (raw.Length <= maxPayload)
            return [raw];

        var result = new List<byte[]>();
        for (var o = 0; o < raw.Length; o += maxPayload)
        {
            var len = Math.Min(maxPayload, raw.Length - o);
            var chunk = new byte[len];
            Buffer.BlockCopy(raw, o, chunk, 0, len);
            result.Add(chunk);
        }

        return result;
    }

    private static int PayloadBudget(ZaltariaMediaMessage template, MediaRect rect)
    {
        // Builds a message shaped like one outgoing chunk but carrying a one-byte payload, then
        // returns what is left of the limit after its encoded size.
        var probe = new ZaltariaMediaMessage
        {
            SessionId = template.SessionId,
            ScreenId = template.ScreenId,
            LayoutGeneration = template.LayoutGeneration,
            Seq = template.Seq,
            Kind = ZaltariaMediaMessage.Types.Kind.FullFrame,
            Codec = template.Codec,
            Cursor = template.Cursor?.Clone(),
        };
        // The chunk fields are nonzero so they count toward the size; proto3 leaves zero-valued
        // scalars out of the encoding.
        probe.Rects.Add(new MediaRect
        {
            RectId = rect.RectId == 0 ? 1u : rect.RectId,
            X = rect.X,
            Y = rect.Y,
            W = rect.W,
            H = rect.H,
            Mime = string.IsNullOrEmpty(rect.Mime) ? "image/jpeg" : rect.Mime,
            ScaleX = rect.ScaleX,
            ScaleY = rect.ScaleY,
            SourceW = rect.SourceW,
            SourceH = rect.SourceH,
            Bytes = ByteString.CopyFrom([0]),
            ChunkIndex = 99,
            ChunkCount = 99,
        });

        // The 8 spare bytes cover the longer varint length prefix that a payload of tens of
        // kilobytes needs, compared with the probe's one-byte payload.
        return MaxWsMessageBytes - probe.CalculateSize() - 8;
    }

}
