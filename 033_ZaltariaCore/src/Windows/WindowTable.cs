/*
 * Keeps a lock-guarded table that maps OS window handles to opaque random ids. RefreshFromOs
 * reconciles the table against a full window enumeration: new handles get freshly minted ids,
 * known ones have their fields updated, and handles missing from the snapshot are dropped along
 * with their ids. TryGet, Resolve and Invalidate look up or remove entries by id. Every member
 * shares one lock over two dictionaries that are kept in step.
 */
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Core.Windows;

/// <summary>
/// An entry in the window target table
/// </summary>
public sealed class WindowEntry
{
    public required WindowId Id { get; init; }
    public required OsWindowHandle Handle { get; set; }
    public required ProcessIdentity Process { get; set; }
    public string Title { get; set; } = "";
    public RectInt BoundsScreen { get; set; }
    public RectInt ClientBoundsScreen { get; set; }
    public bool IsFocused { get; set; }
    /// <summary>
    /// Set to 1 when an entry is created; nothing in this table changes it afterwards.
    /// </summary>
    public int Generation { get; set; }
}

/// <summary>
/// Mints window ids for live OS windows.
/// </summary>
/// <remarks>
/// Stable for the lifetime of the OS window and never equal to the OS handle;
/// a window that closes and reopens gets a new id.
/// </remarks>
public sealed class WindowTable
{
    private readonly object _gate = new();
    /// <summary>
    /// _byId and _handleToId must stay in step, with each id present in both; every change updates
    /// both dictionaries under _gate.
    /// </summary>
    private readonly Dictionary<string, WindowEntry> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the platform-plus-native-id string from HandleKey, not by the handle object.
    /// </summary>
    private readonly Dictionary<string, WindowId> _handleToId = new(StringComparer.Ordinal);

    /// <summary>
    /// Mints/updates/forgets ids against an OS window enumeration
    /// </summary>
    public IReadOnlyList<WindowInfo> RefreshFromOs(IReadOnlyList<OsWindowSnapshot> snapshots)
    {
        // Expects the complete current set of windows, because any window left out of the
        // snapshots loses its id. The result follows the snapshot order.
        lock (_gate)
        {
            // Handles seen in this round, used after the loop to evict stale entries.
            var liveHandles = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<WindowInfo>(snapshots.Count);

            foreach (var snap in snapshots)
            {
                var key = HandleKey(snap.Handle);
                liveHandles.Add(key);

                // A handle repeated within one snapshot reuses the id minted for its first
                // occurrence and yields a second result item.
                if (!_handleToId.TryGetValue(key, out var id))
                {
                    id = MintId();
                    _handleToId[key] = id;
                    _byId[id.Value] = new WindowEntry
                    {
                        Id = id,
                        Handle = snap.Handle,
                        Process = snap.Process,
                        Title = snap.Title,
                        BoundsScreen = snap.BoundsScreen,
                        ClientBoundsScreen = snap.ClientBoundsScreen,
                        IsFocused = snap.IsFocused,
                        Generation = 1
                    };
                }
                else
                {
                    // Refresh the volatile fields
                    var entry = _byId[id.Value];
                    // The handle is reassigned even though its key matched, since the key covers
                    // only the platform and native id.
                    entry.Handle = snap.Handle;
                    entry.Process = snap.Process;
                    entry.Title = snap.Title;
                    entry.BoundsScreen = snap.BoundsScreen;
                    entry.ClientBoundsScreen = snap.ClientBoundsScreen;
                    entry.IsFocused = snap.IsFocused;
                }

                var live = _byId[id.Value];
                result.Add(new WindowInfo(live.Id, live.Title, live.BoundsScreen, live.ClientBoundsScreen,
                    live.IsFocused, live.Process));
            }

            // ToList copies the keys so removals don't modify the dictionary while it is being
            // enumerated.
            foreach (var gone in _handleToId.Keys.Where(h => !liveHandles.Contains(h)).ToList())
            {
                if (_handleToId.Remove(gone, out var id))
                    _byId.Remove(id.Value);
            }

            return result;
        }
    }

    public WindowEntry? TryGet(WindowId id)
    {
        lock (_gate)
        { return _byId.TryGetValue(id.Value, out var e) ? e : null; }
    }

    public OsWindowHandle? Resolve(WindowId id)
    {
        lock (_gate)
        { return _byId.TryGetValue(id.Value, out var e) ? e.Handle : null; }
    }

    /// <summary>
    /// Removes both mappings; if the window is still live, the next refresh mints a new id for it.
    /// </summary>
    public void Invalidate(WindowId id)
    {
        lock (_gate)
        {
            if (_byId.Remove(id.Value, out var e))
                _handleToId.Remove(HandleKey(e.Handle));
        }
    }

    /// <summary>
    /// Including the platform keeps equal native ids from different platforms apart.
    /// </summary>
    private static string HandleKey(OsWindowHandle h) => $"{h.Platform}:{h.NativeId}";

    /// <summary>
    /// 16 random bytes encode to 22 base64 characters once the "==" padding is dropped. Swapping
    /// '+' and '/' for '-' and '_' makes the id URL-safe, and it is prefixed with "wnd_".
    /// Uniqueness rests on randomness alone and is not checked against existing ids.
    /// </summary>
    private static WindowId MintId()
    {
        var raw = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return new WindowId("wnd_" + raw);
    }
}
