/*
 * Keeps articles in two dictionaries, a unique id map that decides membership and a subject map
 * listing each subject's articles in insertion order. Add, Remove and Clear update both together,
 * so every listed article is also in the id map.
 */
using System.Runtime.InteropServices;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

// In-RAM container for ingested articles. Indexed by Id for fast lookup and
// by Subject for fast graph seeding.
public sealed class ArticleStore
{
    private readonly Dictionary<uint, Article> _byId = new();
    private readonly Dictionary<TokenId, List<Article>> _bySubject = new();

    public int Count => _byId.Count;
    public bool IsEmpty => _byId.Count == 0;

    public IReadOnlyCollection<Article> All => _byId.Values;

    public void Add(Article article)
    {
        ArgumentNullException.ThrowIfNull(article);
        // The duplicate check runs before the subject index is touched, so a rejected Add leaves
        // both indexes unchanged.
        if (!_byId.TryAdd(article.Id, article))
            throw new InvalidOperationException($"Article id {article.Id} already exists.");

        // One lookup finds or creates the subject's slot, and a new subject starts with a
        // one-element list.
        ref var list = ref CollectionsMarshal.GetValueRefOrAddDefault(_bySubject, article.Subject, out var existed);
        if (!existed || list is null)
            list = new List<Article>(1);
        list.Add(article);
    }

    public Article? Get(uint id)
        => _byId.TryGetValue(id, out var article) ? article : null;

    // Drop an article by id, unhooking it from the subject index too.
    public bool Remove(uint id)
    {
        if (!_byId.Remove(id, out var removed)) return false;
        if (_bySubject.TryGetValue(removed.Subject, out var list))
        {
            list.RemoveAll(a => a.Id == id);
            // Dropping empty lists lets BySubject fall back to the shared empty array.
            if (list.Count == 0) _bySubject.Remove(removed.Subject);
        }
        return true;
    }

    /// <summary>
    /// Returns the live list, so callers see later adds and removes.
    /// </summary>
    public IReadOnlyList<Article> BySubject(TokenId subject)
        => _bySubject.TryGetValue(subject, out var list) ? list : Array.Empty<Article>();

    public void Clear()
    {
        _byId.Clear();
        _bySubject.Clear();
    }
}
