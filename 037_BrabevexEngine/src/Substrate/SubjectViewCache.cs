using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// A SESSION-lifetime LRU cache of per-subject n-gram views, so a subject's view is built once
/// instead of on every query. The cache needs no time bound — it is bounded by <see cref="MaxEntries"/>
/// (least-recently-used eviction, O(1): a doubly-linked list + a node map) and by per-subject
/// <see cref="Invalidate"/> calls the caller makes the instant it mutates the store.
/// <para>A subject with NO qualifying article yet is deliberately NOT cached (a null build),
/// so a new article about an unseen entity simply builds fresh on the next request, no
/// invalidation plumbing needed for subjects the cache had never seen.</para></summary>
public sealed class SubjectViewCache
{
    /// <summary>Default LRU bound. Tune for larger bodies with <see cref="MaxEntries"/>.</summary>
    public const int DefaultMaxEntries = 1024;

    /// <summary>
    /// _views, _recent and _recentByKey must always hold the same key set; every mutator below
    /// updates all three.
    /// </summary>
    private readonly Dictionary<TokenId, SubjectView> _views = new();

    // Intrusive LRU: a doubly-linked list in recency order (back = most recent) + a node map for
    // O(1) touch/evict.
    private readonly LinkedList<TokenId> _recent = new();
    private readonly Dictionary<TokenId, LinkedListNode<TokenId>> _recentByKey = new();

    /// <param name="maxEntries">LRU bound (default <see cref="DefaultMaxEntries"/>).</param>
    public SubjectViewCache(int maxEntries = DefaultMaxEntries)
    {
        // A bound of zero would evict every insert immediately, so only positive bounds are
        // accepted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        MaxEntries = maxEntries;
    }

    /// <summary>The LRU bound: past this many distinct cached subjects the least-recently-used
    /// one is evicted (a later request rebuilds it — an O(built) cost the cache otherwise saves).</summary>
    public int MaxEntries { get; }

    /// <summary>Cached subject count (≤ <see cref="MaxEntries"/>).</summary>
    public int Count => _views.Count;

    /// <summary>Read-only view of the cached subject views. Callers must not mutate
    /// the returned views; the cache owns them.</summary>
    public IReadOnlyDictionary<TokenId, SubjectView> Views => _views;

    /// <summary>Returns the cached view for <paramref name="subject"/>, building it on first
    /// request. Returns <c>null</c> when no loaded article is about the subject — that is never
    /// cached (see class docs), so callers get the same null-or-built answer <see cref="SubjectView.BuildFor"/> would give.</summary>
    public SubjectView? GetOrBuild(TokenId subject, ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(articles);
        // A hit moves the subject to the most-recent end before returning it.
        if (_views.TryGetValue(subject, out var cached)) { Touch(subject); return cached; }
        var built = SubjectView.BuildFor(subject, articles);
        if (built is null) return null;
        Insert(subject, built);
        return built;
    }

    /// <summary>Drop one subject's cached view (call after mutating any article that is — or could
    /// now be — about it). A no-op for a subject the cache never held, and for an uncached key.</summary>
    public void Invalidate(TokenId subject)
    {
        // The node is removed only when the view was present, keeping the three collections in
        // step.
        if (_views.Remove(subject) && _recentByKey.Remove(subject, out var node)) _recent.Remove(node);
    }

    /// <summary>Empty the whole cache (a tool-level reset, e.g. starting a fresh corpus load).</summary>
    public void Clear() { _views.Clear(); _recent.Clear(); _recentByKey.Clear(); }

    // --- LRU list mechanics (Touch on hit, Insert on miss, O(1) each). ---

    private void Insert(TokenId subject, SubjectView view)
    {
        _views[subject] = view;
        var node = _recent.AddLast(subject);
        _recentByKey[subject] = node;
        // Only one entry is added per insert, so this loop normally evicts at most one subject,
        // taken from the least-recent front.
        while (_views.Count > MaxEntries)
        {
            var oldest = _recent.First;
            // The list and map are kept in step with _views, so a null front would only follow an
            // inconsistent state; breaking avoids a throw.
            if (oldest is null) break;
            _recent.RemoveFirst();
            _recentByKey.Remove(oldest.Value);
            _views.Remove(oldest.Value);
        }
    }

    private void Touch(TokenId subject)
    {
        // A subject evicted or invalidated between lookup and touch is left alone rather than
        // re-added.
        if (!_recentByKey.TryGetValue(subject, out var node)) return;
        _recent.Remove(node);
        _recentByKey[subject] = _recent.AddLast(subject);
    }
}
