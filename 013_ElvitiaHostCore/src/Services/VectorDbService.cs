namespace Elvitia.Host.Core.Services;

/// <summary>The accounts whose vector databases this host serves, with the drive files assigned to each.</summary>
public class VectorDbService
{
    private readonly Dictionary<string, HashSet<string>> _accounts = new();

    public IReadOnlyCollection<string> AssignedFileIds(string accountId)
    {
        // Returns a copy, so callers can enumerate it outside the lock; an unknown account gives
        // an empty list.
        lock (_accounts)
            return _accounts.TryGetValue(accountId, out var files) ? files.ToList() : Array.Empty<string>();
    }

    public void Assign(string accountId, IEnumerable<string> fileIds)
    {
        lock (_accounts)
        {
            if (!_accounts.TryGetValue(accountId, out var files))
                _accounts[accountId] = files = new HashSet<string>();
            // Assigning adds to earlier assignments and never removes any; duplicate file ids
            // collapse.
            files.UnionWith(fileIds);
        }
    }

    public bool Release(string accountId)
    {
        lock (_accounts) return _accounts.Remove(accountId);
    }
}
