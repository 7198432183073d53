/*
 * Holds the current host id, client key and issue time, using volatile reads and writes so that
 * other threads see new values without a lock.
 */
namespace Zaltaria.Host.Orc;

public sealed class HostOrcCredentials
{
    private string? _clientKey;
    private string? _hostId;
    private long _issuedUtcTicks;

    public string? ClientKey => Volatile.Read(ref _clientKey);

    public string? HostId => Volatile.Read(ref _hostId);

    public DateTimeOffset IssuedUtc
    {
        get
        {
            var ticks = Volatile.Read(ref _issuedUtcTicks);
            // Zero ticks means nothing has been set, which maps to the default value that IsFresh
            // treats as stale.
            return ticks == 0 ? default : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    public bool IsFresh(TimeSpan maxAge)
    {
        if (string.IsNullOrWhiteSpace(ClientKey) || IssuedUtc == default) return false;
        // With maxAge of 25 minutes, a key issued 24 minutes ago is fresh and one issued 26
        // minutes ago is not.
        return DateTimeOffset.UtcNow - IssuedUtc <= maxAge;
    }

    public void Set(string hostId, string clientKey, DateTimeOffset? issuedUtc = null)
    {
        Volatile.Write(ref _hostId, hostId);
        Volatile.Write(ref _clientKey, clientKey);
        Volatile.Write(ref _issuedUtcTicks, (issuedUtc ?? DateTimeOffset.UtcNow).UtcTicks);
    }
}
