using System.Runtime.Versioning;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Captures what the default render device plays and hands it out as fixed-size 16-bit PCM frames
/// through a bounded queue.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WasapiLoopbackPump : IDisposable
{
    private MMDeviceEnumerator? _mm;
    private MMDevice? _device;
    private WasapiLoopbackCapture? _cap;

    /// <summary>
    /// Holds at most 12 frames; when the reader falls behind, the oldest frame is dropped so
    /// playback stays near live.
    /// </summary>
    private readonly Channel<byte[]> _q = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(12)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.DropOldest,
    });

    private readonly MemoryStream _acc = new();
    /// <summary>
    /// Frame size in bytes, recomputed in TryStart from the real format.
    /// </summary>
    private int _target = 3840;

    public int SampleRate { get; private set; } = 48_000;
    public int Channels { get; private set; } = 2;
    public string? LastError { get; private set; }

    public bool TryStart()
    {
        try
        {
            _mm = new MMDeviceEnumerator();
            _device = _mm.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                      ?? _mm.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            var cap = _device is null ? new WasapiLoopbackCapture() : new WasapiLoopbackCapture(_device);
            SampleRate = cap.WaveFormat.SampleRate;
            Channels = Math.Max(1, cap.WaveFormat.Channels);
            // Bytes for 20 ms of 16-bit audio: 48000 Hz * 2 channels * 2 bytes / 50 = 3840. Never
            // below 1600.
            _target = Math.Max(1600, SampleRate * Channels * 2 / 50); // ~20 ms in S16
            cap.DataAvailable += OnData;
            cap.RecordingStopped += (_, _) => { };
            cap.StartRecording();
            _cap = cap;
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Releases whatever was created before the failure so a later TryStart begins fresh.
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Never blocks; returns false when no complete frame is queued.
    /// </summary>
    public bool TryRead(out byte[] pcm) => _q.Reader.TryRead(out pcm!);

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0 || _cap is null)
            return;
        // Formats other than 16-bit PCM or 32-bit samples convert to an empty array, and the
        // buffer is ignored.
        var s16 = ToS16(_cap.WaveFormat, e.Buffer, e.BytesRecorded);
        if (s16.Length == 0)
            return;

        _acc.Write(s16, 0, s16.Length);
        // Cuts as many whole frames as the buffer holds and keeps the leftover bytes at the start
        // of the stream for the next callback.
        while (_acc.Length >= _target)
        {
            var frame = new byte[_target];
            _acc.Position = 0;
            _ = _acc.Read(frame, 0, _target);
            var remaining = (int)(_acc.Length - _target);
            if (remaining > 0)
            {
                var tail = new byte[remaining];
                _ = _acc.Read(tail, 0, remaining);
                _acc.SetLength(0);
                _acc.Write(tail, 0, tail.Length);
            }
            else
            {
                _acc.SetLength(0);
            }

            // With DropOldest a full queue still accepts the frame by discarding the oldest one.
            _ = _q.Writer.TryWrite(frame);
        }
    }

    private static byte[] ToS16(WaveFormat fmt, byte[] src, int bytes)
    {
        if (fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample == 16)
        {
            var o = new byte[bytes];
            Buffer.BlockCopy(src, 0, o, 0, bytes);
            return o;
        }

        // Any 32-bit format is read as float here. Samples outside -1..1 are clamped, so 1.5 gives
        // 32767.
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat || fmt.BitsPerSample == 32)
        {
            var n = bytes / 4;
            var o = new byte[n * 2];
            for (var i = 0; i < n; i++)
            {
                var f = BitConverter.ToSingle(src, i * 4);
                var v = (short)Math.Clamp((int)Math.Round(f * 32767.0), short.MinValue, short.MaxValue);
                // Little-endian: low byte first.
                o[i * 2] = (byte)v;
                o[i * 2 + 1] = (byte)(v >> 8);
            }

            return o;
        }

        return Array.Empty<byte>();
    }

    public void Dispose()
    {
        // Clearing _cap first makes OnData ignore any callbacks that arrive while stopping.
        var cap = _cap;
        _cap = null;
        if (cap is null)
            return;
        try
        {
            cap.StopRecording();
        }
        catch
        {
        }

        cap.Dispose();
        try
        {
            _device?.Dispose();
        }
        catch
        {
        }

        _device = null;
        try
        {
            _mm?.Dispose();
        }
        catch
        {
        }

        _mm = null;
    }
}
