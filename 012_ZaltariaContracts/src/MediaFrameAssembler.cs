/*
 * Rebuilds whole images from chunked media messages. A message with no chunked rects passes
 * straight through. A message holding at least as many rects as its first rect's ChunkCount is
 * joined at once. Chunks spread over several messages are buffered per screen, sequence and rect
 * id until every index has arrived. TryComplete is the single entry point and returns false while
 * a set is incomplete; Join and Concat build the single-rect result, and the buffer map is state
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Google.Protobuf;
using Elvitia.Zaltaria.V1;

namespace Zaltaria.Contracts;

/// <summary>
/// Reassembles <see cref="MediaRect"/> chunks per rect_id before the browser decodes (decoder
/// accepts whole JPEGs only). Unchunked frames pass through verbatim.
/// </summary>
public sealed class MediaFrameAssembler
{
    /// <summary>
    /// Chunks collected so far for one key. Head is the message that created the entry and supplies
    /// every field of the joined result except the bytes.
    /// </summary>
    private sealed class Partial
    {
        public Partial(int count, ZaltariaMediaMessage head)
        {
            Count = count;
            Head = head;
            Chunks = new Dictionary<int, ByteString>();
        }

        public int Count { get; }

        public ZaltariaMediaMessage Head { get; }

        public Dictionary<int, ByteString> Chunks { get; }
    }

    /// <summary>
    /// Keys have the form "screenId\nseq\nrectId"; an entry stays until its set completes or it is
    /// evicted.
    /// </summary>
    private readonly Dictionary<string, Partial> _parts = new(StringComparer.Ordinal);

    public bool TryComplete(ZaltariaMediaMessage msg, [NotNullWhen(true)] out ZaltariaMediaMessage? ready)
    {
        ready = null;
        if (msg.Rects.Count == 0)
        {
            ready = msg;
            return true;
        }

        var head = msg.Rects[0];
        // A ChunkCount below 1 is treated as one chunk.
        var chunkCount = head.ChunkCount < 1 ? 1 : head.ChunkCount;
        if (chunkCount == 1 && msg.Rects.All(r => r.ChunkCount <= 1))
        {
            ready = msg;
            return true;
        }

        // The whole chunk set is in one message: every rect's bytes are joined in ChunkIndex
        // order, so rects with indexes 2, 0 and 1 become bytes 0+1+2.
        if (chunkCount > 1 && msg.Rects.Count >= chunkCount)
        {
            var ordered = new List<ByteString>(msg.Rects.Count);
            foreach (var r in msg.Rects.OrderBy(r => r.ChunkIndex))
                ordered.Add(r.Bytes);
            ready = Join(msg, Concat(ordered));
            return true;
        }

        var keyBase = $"{msg.ScreenId}\n{msg.Seq}\n{head.RectId}";
        // A different chunk count for the same key replaces the old entry and discards its chunks.
        if (!_parts.TryGetValue(keyBase, out var p) || p.Count != chunkCount)
        {
            p = new Partial(chunkCount, msg);
            _parts[keyBase] = p;
            // Past 12 entries, other keys are removed until 8 remain, so 13 entries lose 5. Which
            // keys go depends on dictionary enumeration order, and the entry just stored is always
            // kept.
            if (_parts.Count > 12)
            {
                foreach (var drop in _parts.Keys.Where(k => k != keyBase).Take(_parts.Count - 8).ToList())
                    _parts.Remove(drop);
            }
        }

        // Only the first rect of a buffered message is stored. The unsigned cast rejects negative
        // and too-large indexes in one test, and a repeated index overwrites earlier bytes without
        // raising the count.
        var idx = head.ChunkIndex;
        if ((uint)idx < (uint)chunkCount)
            p.Chunks[idx] = head.Bytes;

        // For example, with a count of 3 and indexes 0 and 2 stored, this returns false; once
        // index 1 arrives the set completes.
        if (p.Chunks.Count < chunkCount)
            return false;

        _parts.Remove(keyBase);
        ready = Join(p.Head, Concat(p.Chunks.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList()));
        return true;
    }

    /// <summary>
    /// Clones the head message and replaces its rects with one unchunked rect built from the head's
    /// first rect. RectId 0 becomes 1 and an empty mime becomes image/jpeg, the same defaults
    /// MediaMux applies.
    /// </summary>
    private static ZaltariaMediaMessage Join(ZaltariaMediaMessage head, byte[] jpeg)
    {
        var h = head.Rects[0];
        var full = head.Clone();
        full.Rects.Clear();
        full.Rects.Add(new MediaRect
        {
            RectId = h.RectId == 0 ? 1u : h.RectId,
            X = h.X,
            Y = h.Y,
            W = h.W,
            H = h.H,
            Mime = string.IsNullOrEmpty(h.Mime) ? "image/jpeg" : h.Mime,
            ScaleX = h.ScaleX,
            ScaleY = h.ScaleY,
            SourceW = h.SourceW,
            SourceH = h.SourceH,
            Bytes = ByteString.CopyFrom(jpeg),
            ChunkIndex = 0,
            ChunkCount = 1,
        });
        return full;
    }

    private static byte[] Concat(IEnumerable<ByteString> parts)
    {
        // Null or empty parts add nothing, and the total is summed first so a single array holds
        // all the bytes.
        var total = parts.Sum(p => p?.Length ?? 0);
        var buf = new byte[total];
        var o = 0;
        foreach (var p in parts)
        {
            if (p is null || p.IsEmpty)
                continue;
            p.CopyTo(buf, o);
            o += p.Length;
        }

        return buf;
    }
}
