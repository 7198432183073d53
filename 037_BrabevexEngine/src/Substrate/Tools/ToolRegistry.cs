namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// Canonical tool surface for the substrate (Tools.md §3.1). A plain
/// data structure — entries + lookups + additive mutation. <b>Deliberately does NOT</b> subscribe to
/// pattern motifs; the 8.5 bridge class is thin and lives separately so the registry stays efficient at
/// large tool counts (AI.md §1, AISTUDIO.md §2.2). Consumers call <see cref="Entries"/> and resolve by
/// id/surface independently.
/// </summary>
public sealed class ToolRegistry
{
    private readonly List<ToolEntry> _entries = [];
    private readonly Dictionary<string, int> _byId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The registered entries, in registration order.</summary>
    public IReadOnlyList<ToolEntry> Entries => _entries;

    /// <summary>Count of registered entries (O(1)).</summary>
    public int Count => _entries.Count;

    /// <summary>True when no entries are registered (O(1)).</summary>
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>
    /// Appends <paramref name="entry"/> and returns its dense slot index. If an entry with the same
    /// <see cref="ToolEntry.ToolId"/> is already registered, the call is a no-op and returns <c>null</c>
    /// — protects against double-registration on reload while keeping the API safe for the engine
    /// startup path.
    /// </summary>
    public int? Register(ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Null or empty ids throw rather than register, so every key in the id index is a
        // non-empty string and TryGet, which rejects empty ids too, can always reach the entry.
        ArgumentException.ThrowIfNullOrEmpty(entry.ToolId);
        // The id check ignores case, so "Foo" and "foo" count as the same skill and the second
        // registration is dropped, not added beside the first.
        if (_byId.ContainsKey(entry.ToolId)) return null;

        // The slot is the index the entry will have after Add, so it must be read before
        // appending; the id index stays valid only while entries are never reordered.
        int slot = _entries.Count;
        _entries.Add(entry);
        _byId[entry.ToolId] = slot;
        return slot;
    }

    /// <summary>O(1) lookup by the stable <see cref="ToolEntry.ToolId"/> string.</summary>
    public bool TryGet(string toolId, out ToolEntry entry)
    {
        ArgumentException.ThrowIfNullOrEmpty(toolId);
        if (_byId.TryGetValue(toolId, out int slot))
        {
            entry = _entries[slot];
            return true;
        }
        entry = null!;
        return false;
    }

    /// <summary>
    /// Binds a user-typed command <paramref name="target"/> (e.g. <c>"registry stats"</c>) to the best
    /// matching skill — the longest <see cref="ToolEntry.ToolId"/> whose id the target equals or ends with
    /// (or, for targets carrying a db noun <c>"registry stats relation"</c>, equals up to that noun). Case-
    /// insensitive, mirroring <see cref="TryGet"/>. Linear over a small registry, called on a user command
    /// — never per token (AI.md §1.1). Null when no registered skill matches.
    /// </summary>
    public ToolEntry? ResolveTarget(string target)
    {
        ArgumentException.ThrowIfNullOrEmpty(target);
        // Both the target and each id are lower-cased and trimmed of a leading "brabevex " word, so
        // "Brabevex Registry Stats" and "registry stats" resolve to the same skill.
        string t = target.Trim().ToLowerInvariant();
        if (t.StartsWith("brabevex ", StringComparison.Ordinal)) t = t["brabevex ".Length..].Trim();
        ToolEntry? best = null;
        int bestLen = -1;
        foreach (ToolEntry e in _entries)
        {
            string id = e.ToolId.ToLowerInvariant();
            string body = id.StartsWith("brabevex ", StringComparison.Ordinal) ? id["brabevex ".Length..] : id;
            // The match is accepted in three ways: equal ids, a target that is the trailing words
            // of an id, or a target that starts with an id followed by a space (the db-noun case).
            // The added space keeps "stats" from matching an id ending in "xstats".
            bool match = id.Equals(t, StringComparison.Ordinal) || body.Equals(t, StringComparison.Ordinal)
                || id.EndsWith(" " + t, StringComparison.Ordinal) || body.EndsWith(" " + t, StringComparison.Ordinal)
                || t.StartsWith(id + " ", StringComparison.Ordinal) || t.StartsWith(body + " ", StringComparison.Ordinal)
                || t.Equals(id, StringComparison.Ordinal) || t.Equals(body, StringComparison.Ordinal);
            // A strictly longer full id is needed to win, so among matches of equal length the one
            // registered first is kept.
            if (match && id.Length > bestLen) { best = e; bestLen = id.Length; }
        }
        return best;
    }

    /// <summary>
    /// Replaces the entry registered under <c>entry.ToolId</c> with a same-id replacement — supports
    /// reload-from-source (doc/5.TOOLS.md §5.5.3). Returns false when no entry with that id is registered
    /// (no-op) so callers can detect mis-targeted re-attestations.
    /// </summary>
    public bool Replace(ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrEmpty(entry.ToolId);
        if (!_byId.TryGetValue(entry.ToolId, out int slot)) return false;
        // The slot stays the same and the id is unchanged, so the id index remains valid without
        // being rebuilt.
        _entries[slot] = entry;
        return true;
    }

    /// <summary>
    /// Removes a skill by id — the <c>/tools remove</c> unregister verb, scoped to UserApproved skills
    /// only: negotiation-approved (user-agreed) skills are the only ones a user may unregister at runtime.
    /// Returns false (no-op) when the id is unknown OR the skill is not UserApproved, so callers can detect a
    /// rejected unregister.
    /// </summary>
    public bool Remove(string toolId)
    {
        ArgumentException.ThrowIfNullOrEmpty(toolId);
        if (!_byId.TryGetValue(toolId, out int slot)) return false;
        // Only UserApproved rows may be removed here; any other source kind refuses even when the
        // id exists.
        if (_entries[slot].SourceKind != ToolSourceKind.UserApproved) return false;
        return RemoveRow(toolId);
    }

    /// <summary>
    /// Removes the row with this id WITHOUT the UserApproved source-kind guard — the replace-on-register
    /// primitive for the persist path. <c>/tools add</c> persists a skill and replaces any same-id row
    /// (delete-then-insert), so the row it replaces may be any source kind; the guarded <see cref="Remove"/>
    /// would refuse. Returns false when the id is unknown.
    /// </summary>
    internal bool RemoveRow(string toolId)
    {
        ArgumentException.ThrowIfNullOrEmpty(toolId);
        if (!_byId.TryGetValue(toolId, out int slot)) return false;
        // RemoveAt moves every later entry down one slot, so the stored slots go stale and the
        // whole index must be rebuilt. The cost is O(n) per removal.
        _entries.RemoveAt(slot);
        Reindex();
        return true;
    }

    /// <summary>Replaces all entries with those from a source iterable; duplicate ids after the first are skipped.</summary>
    public void Load(IEnumerable<ToolEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Both the list and the index are cleared together so no stale slot survives. Register
        // then skips repeat ids, comparing them without regard to case.
        _entries.Clear();
        _byId.Clear();
        foreach (ToolEntry e in entries)
        {
            Register(e);
        }
    }

    private void Reindex()
    {
        _byId.Clear();
        for (int i = 0; i < _entries.Count; i++)
        {
            // Ids here are already unique, since Register enforced it, so rebuilding by index
            // cannot collide.
            _byId[_entries[i].ToolId] = i;
        }
    }
}
