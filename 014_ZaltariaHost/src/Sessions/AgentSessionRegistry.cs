/*
 * Tracks agent sessions in memory: Touch creates or refreshes an entry, and ListLive returns only
 * those seen within the last 45 seconds, newest first. Expiry is lazy, so stale entries are
 * dropped only when ListLive runs.
 */
using System.Collections.Concurrent;

namespace Zaltaria.Host.Sessions;

public sealed class AgentSessionRegistry
{
    public static readonly TimeSpan IdleTtl = TimeSpan.FromSeconds(45);

    private readonly ConcurrentDictionary<string, AgentSessionInfo> _sessions = new(StringComparer.Ordinal);

    public void Touch(string agentId, string agentName, string? mcpSessionId, string? remoteAddress)
    {
        // A blank session id falls back to a per-agent key, so agent "a1" without one maps to
        // "ses_a1"; a given id is trimmed, " s9 " becoming "s9".
        var key = string.IsNullOrWhiteSpace(mcpSessionId) ? $"ses_{agentId}" : mcpSessionId.Trim();
        // Updates keep Id, AgentId and ConnectedAtUtc, and keep the old RemoteAddress when the new
        // one is null.
        _sessions.AddOrUpdate(
            key,
            _ => new AgentSessionInfo(
                Id: key,
                AgentId: agentId,
                AgentName: agentName,
                ConnectedAtUtc: DateTimeOffset.UtcNow,
                LastSeenUtc: DateTimeOffset.UtcNow,
                RemoteAddress: remoteAddress),
            (_, existing) => existing with
            {
                AgentName = agentName,
                LastSeenUtc = DateTimeOffset.UtcNow,
                RemoteAddress = remoteAddress ?? existing.RemoteAddress,
            });
    }

    public IReadOnlyList<AgentSessionInfo> ListLive()
    {
        Prune();
        return _sessions.Values.OrderByDescending(s => s.LastSeenUtc).ToList();
    }

    private void Prune()
    {
        var cutoff = DateTimeOffset.UtcNow - IdleTtl;
        foreach (var (key, info) in _sessions)
        {
            if (info.LastSeenUtc < cutoff)
            {
                _sessions.TryRemove(key, out _);
            }
        }
    }
}
