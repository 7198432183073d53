namespace Zaltaria.Contracts;

/// <summary>Root-hub WebSocket route for desktop hosts.</summary>
public static class HostAttachWire
{
    /// <summary>Socket path on the Zaltaria.Server root hub.</summary>
    public const string Path = "/host";
    /// <summary>ClientKey validation path.</summary>
    public const string ValidateUserPath = "/host/validate-user";
    public const string HostKeyHeader = "x-zaltaria-host-client-key";
    /// <summary>Max reassembled frame.</summary>
    public const int MaxFrameBytes = 16 * 1024 * 1024;

    /// <summary>Inner frame kinds (first byte of the WebSocket binary message).</summary>
    public const byte Register = 1;
    public const byte Ack = 2;
    public const byte Media = 3;
    public const byte Input = 4;
    public const byte Heartbeat = 5;
    /// <summary>Payload {"watching":true|false,"sessions":n}.</summary>
    public const byte Watch = 6;
    /// <summary>Host → hub: capability state.</summary>
    public const byte Caps = 7;
    /// <summary>File-share frames.</summary>
    public const byte File = 8;
    /// <summary>Account-desktop app requests for screenshot / control-state reads and inputs.</summary>
    public const byte Agent = 9;

    /// <summary>
    /// 90 s is six HostPing intervals of 15 s.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(90);
    /// <summary>Client heartbeat cadence.</summary>
    public static readonly TimeSpan HostPing = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan MediaIdleTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Case-insensitive reading binds camelCase or PascalCase names; nulls are dropped on write, so
    /// unset optional record fields such as OwnerUserId are omitted.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static byte[] Encode(byte kind, ReadOnlySpan<byte> payload)
    {
        // Layout is one kind byte, then the payload; an empty payload gives a one-byte frame, e.g.
        // Encode(Heartbeat, []) is [5].
        var frame = new byte[1 + payload.Length];
        frame[0] = kind;
        payload.CopyTo(frame.AsSpan(1));
        return frame;
    }

    public static byte[] EncodeJson<T>(byte kind, T value)
        => Encode(kind, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Json));

    public static (byte Kind, ReadOnlyMemory<byte> Payload) Decode(ReadOnlyMemory<byte> frame)
    {
        // With no kind byte there is nothing to dispatch on, so an empty message is rejected
        // rather than read as kind 0.
        if (frame.Length < 1) throw new System.IO.InvalidDataException("empty_host_frame");
        // The payload slices the caller's memory without copying.
        return (frame.Span[0], frame.Slice(1));
    }

    public static T? ReadJson<T>(ReadOnlyMemory<byte> payload)
        => System.Text.Json.JsonSerializer.Deserialize<T>(payload.Span, Json);

    public static async Task SendAsync(
        System.Net.WebSockets.WebSocket ws,
        byte kind,
        ReadOnlyMemory<byte> payload,
        SemaphoreSlim write,
        CancellationToken ct)
    {
        var buf = Encode(kind, payload.Span);
        // A WebSocket allows one outstanding send, so every sender on this socket must share the
        // same semaphore. The 20 s SendTimeout starts only once the lock is held.
        await write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A socket that closed during the wait drops the frame without error.
            if (ws.State != System.Net.WebSockets.WebSocketState.Open) return;
            using var send = CancellationTokenSource.CreateLinkedTokenSource(ct);
            send.CancelAfter(SendTimeout);
            await ws.SendAsync(new ArraySegment<byte>(buf), System.Net.WebSockets.WebSocketMessageType.Binary,
                endOfMessage: true, send.Token).ConfigureAwait(false);
        }
        finally { write.Release(); }
    }

    /// <summary>Reassemble one WebSocket message into a fresh byte[]; null on close.</summary>
    public static async Task<byte[]?> ReceiveAsync(
        System.Net.WebSockets.WebSocket ws,
        byte[] scratch,
        System.IO.MemoryStream acc,
        CancellationToken ct)
    {
        // acc is reset and reused on every call, so it must not be shared by concurrent receives.
        acc.SetLength(0);
        while (true)
        {
            var w = await ws.ReceiveAsync(new ArraySegment<byte>(scratch), ct).ConfigureAwait(false);
            // A close message returns null even when part of a data message was already read.
            if (w.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
            acc.Write(scratch, 0, w.Count);
            // Checked after each read, so acc can overshoot 16 MiB by up to one scratch length
            // before this throws.
            if (acc.Length > MaxFrameBytes) throw new System.IO.InvalidDataException("host_frame_too_large");
            if (w.EndOfMessage) break;
        }
        // ToArray copies, leaving acc free for the next call.
        return acc.ToArray();
    }

    /// <summary>Bound close/abort. A dead transport must not pin the owning task in Close/Abort
    /// for the socket's own TCP timeout — this is cleanup only.</summary>
    public static async Task CloseQuietlyAsync(System.Net.WebSockets.WebSocket ws)
    {
        try
        {
            // Only these states can start a close handshake; any other state goes straight to
            // Abort.
            if (ws.State is System.Net.WebSockets.WebSocketState.Open or System.Net.WebSockets.WebSocketState.CloseReceived)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "end", cts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch { /* close is best-effort */ }
        // Abort runs even after a clean close, so the socket is always released.
        try { ws.Abort(); } catch { /* abort is best-effort */ }
    }
}

/// <summary>HostId = stable per-physical-PC id; HostClientKey = that host's own identity.</summary>
public sealed record HostRegisterMessage(
    string HostId,
    string HostClientKey,
    string DisplayName,
    bool DesktopReady,
    /// <summary>
    /// The account this desktop intends to serve.
    /// </summary>
    string? OwnerUserId = null);

public sealed record HostAckMessage(bool Ok, string? Error);

public sealed record HostWatchMessage(
    bool Watching,
    int Sessions,
    /// <summary>Zaltaria account in play (the CLIENT-KEY being viewed).</summary>
    string? UserClientKey = null,
    /// <summary>Display ids this session is viewing.</summary>
    string[]? ScreenIds = null);

public sealed record HostCapsMessage(
    bool DesktopReady,
    /// <summary>Whether the host is accepting file-share requests.</summary>
    bool FileShare = false,
    /// <summary>Grants this host's control-state/actions to the same account's own agents.</summary>
    bool AllowAgents = false,
    /// <summary>Separate grant for account-desktop agent access.</summary>
    bool AllowDesktopAgents = false);
