namespace Zaltaria.Host.Orc;

/// <summary>State of this host's link to the desktop hub, and the frame rate it sends over it.</summary>
public sealed class OrcMuxStatus
{
    private int _connected;
    private double _fps;

    public bool IsConnected => Volatile.Read(ref _connected) != 0;

    public double FramesPerSecond => Volatile.Read(ref _fps);

    public void SetConnected(bool connected) => Volatile.Write(ref _connected, connected ? 1 : 0);

    public void SetFramesPerSecond(double fps) => Volatile.Write(ref _fps, fps);
}
