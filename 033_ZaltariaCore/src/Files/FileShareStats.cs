namespace Zaltaria.Core.Files;

/// <summary>Today's transfer counters for the Files page.</summary>
public sealed record FileShareSnapshot(
    int TransfersToday,
    int DirectToday,
    int RelayToday,
    long BytesInToday,
    long BytesOutToday,
    string LastMethod,
    double LastBps);

/// <summary>
/// Counts puts and gets per local day: how many, by which method (direct or relay), and bytes in
/// (put) and out (get). Counters start again at the first transfer of a new day.
/// </summary>
public sealed class FileShareStats
{
    private readonly object _gate = new();
    private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);
    private FileShareSnapshot _today = new(0, 0, 0, 0, 0, "", 0);

    public void Record(string method, string direction, long bytes, double bps)
    {
        var put = direction == "put";
        if (!put && direction != "get")
        {
            return;
        }

        lock (_gate)
        {
            RollDay();
            _today = _today with
            {
                TransfersToday = _today.TransfersToday + 1,
                DirectToday = _today.DirectToday + (method == "direct" ? 1 : 0),
                RelayToday = _today.RelayToday + (method == "relay" ? 1 : 0),
                BytesInToday = _today.BytesInToday + (put ? bytes : 0),
                BytesOutToday = _today.BytesOutToday + (put ? 0 : bytes),
                LastMethod = method,
                LastBps = bps
            };
        }
    }

    public FileShareSnapshot Snapshot()
    {
        lock (_gate)
        {
            RollDay();
            return _today;
        }
    }

    private void RollDay()
    {
        var day = DateOnly.FromDateTime(DateTime.Now);
        if (day != _day)
        {
            _day = day;
            _today = new FileShareSnapshot(0, 0, 0, 0, 0, "", 0);
        }
    }
}
