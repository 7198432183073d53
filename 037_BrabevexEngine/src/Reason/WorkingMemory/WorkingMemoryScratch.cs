namespace Brabevex.Engine.Reason.WorkingMemory;

/// <summary>
/// A capped working-memory scratch of slot bindings. The cap defaults to Miller's 7±2. Rebinding a
/// live slot replaces it in place. Otherwise the OLDEST binding is evicted once the cap is exceeded.
/// Bindings carry a <c>hop_index</c> for trace order. Recency for eviction is tracked by an
/// internal monotonic sequence, so the order policy does not depend on the caller's hop numbering.
/// </summary>
/// <remarks>Owned by the calling layer. The reasoner queries it; it never invents a value.</remarks>
public sealed class WorkingMemoryScratch
{
    /// <summary>Miller's 7±2 working-memory cap — the default for any conversation layer's scratch.</summary>
    public const int DefaultCap = 7;

    /// <summary>
    /// Kept in recency order: both a new bind and a rebind append at the end, so index 0 is always
    /// the oldest live binding.
    /// </summary>
    private readonly List<ScratchBinding> _bindings = new();
    /// <summary>
    /// Strictly increasing per bind; eviction ranks by this, never by the caller's hopIndex, which
    /// may repeat or be -1.
    /// </summary>
    private int _nextSequence;

    /// <summary>A fresh, empty scratch with the given cap (default 7, must be ≥ 1).</summary>
    public WorkingMemoryScratch(int cap = DefaultCap)
    {
        // A cap of zero would evict every binding the moment it is added, so it is refused up
        // front.
        if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap), cap, "Working-memory cap must be at least 1.");
        Cap = cap;
    }

    /// <summary>The live cap.</summary>
    public int Cap { get; }

    /// <summary>How many bindings are live right now (≤ <see cref="Cap"/>).</summary>
    public int Count => _bindings.Count;

    /// <summary>Live bindings, oldest first. Stable view; do not mutate the scratch while iterating.</summary>
    public IReadOnlyList<ScratchBinding> Bindings => _bindings;

    /// <summary>
    /// Bind a slot. If <paramref name="slot"/> is already live, the existing binding is replaced in place
    /// (rebind; recency is bumped to last). Otherwise the binding is appended, and every older binding
    /// that no longer fits under <see cref="Cap"/> is evicted oldest-first.
    /// </summary>
    /// <param name="slot">The slot name. Must be non-empty; case-insensitive identity.</param>
    /// <param name="value">The value the slot now holds — a surface string the caller owns.</param>
    /// <param name="kind">Why the binding lands here (<see cref="ScratchBindingKind"/>).</param>
    /// <param name="hopIndex">The binding's per-trace sequence number — pure ordering data, not used for eviction (use <c>-1</c> if unknown).</param>
    /// <param name="provenance">Optional lineage note, e.g. which rule read this slot (null for caller-bound constants).</param>
    public ScratchBinding Bind(string slot, string value, ScratchBindingKind kind, int hopIndex = -1, string? provenance = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(slot);
        ArgumentNullException.ThrowIfNull(value);

        // Trimming happens after the null/empty check, so an all-whitespace slot passes that check
        // and must be caught here.
        var normalised = slot.Trim();
        if (normalised.Length == 0) throw new ArgumentException("Slot must be non-empty.", nameof(slot));

        // Rebind in place: find the existing binding (case-insensitive) and replace it, bumping its
        // recency so it is the youngest again.
        for (var i = 0; i < _bindings.Count; i++)
            if (string.Equals(_bindings[i].Slot, normalised, StringComparison.OrdinalIgnoreCase))
            {
                // The stored slot keeps its first spelling; rebinding "Color" over "color" leaves
                // "color" as the key.
                var rebound = new ScratchBinding(_bindings[i].Slot, value, kind, hopIndex, provenance, sequence: _nextSequence++);
                // Remove then append rather than overwrite, so list order stays equal to recency
                // order for Bindings and PremisesForAudit.
                _bindings.RemoveAt(i);
                _bindings.Add(rebound);
                return rebound;
            }

        // A rebind never changes Count, so only a brand-new slot can push the scratch over the
        // cap.
        var binding = new ScratchBinding(normalised, value, kind, hopIndex, provenance, sequence: _nextSequence++);
        _bindings.Add(binding);
        // With cap 7, the eighth distinct slot evicts the one bound longest ago, even if it was
        // rebound recently relative to others only by sequence.
        EvictWhileOverCap();
        return binding;
    }

    /// <summary>
    /// Look up a live binding by its slot (case-insensitive, trimmed). Returns <see langword="false"/>
    /// when the slot has been evicted, never bound, or cleared.
    /// </summary>
    public bool TryGet(string slot, out ScratchBinding? binding)
    {
        ArgumentException.ThrowIfNullOrEmpty(slot);
        // Lookup uses the same trim and case-insensitive rule as Bind, so " Color " finds "color".
        var normalised = slot.Trim();
        for (var i = 0; i < _bindings.Count; i++)
            if (string.Equals(_bindings[i].Slot, normalised, StringComparison.OrdinalIgnoreCase))
            {
                binding = _bindings[i];
                return true;
            }

        binding = null;
        return false;
    }

    /// <summary>
    /// Drop every live binding and reset the recency sequence. Restores the cap headroom but keeps
    /// no slot history — prefer rebinding when the slot's identity must persist.
    /// </summary>
    public void Clear()
    {
        _bindings.Clear();
        // Resetting is safe only because the list is empty too; no live binding can share a
        // sequence with a later one.
        _nextSequence = 0;
    }

    /// <summary>
    /// The live values the caller has bound, oldest first — the premise set a conversation layer
    /// can attach to the question it is about to compile. It copies values the caller handed in;
    /// it invents none. Empty when nothing is bound.
    /// </summary>
    public IReadOnlyList<string> PremisesForAudit()
    {
        // Returns a fresh array each call, so the caller holding it is unaffected by later binds.
        if (_bindings.Count == 0) return Array.Empty<string>();
        var premises = new string[_bindings.Count];
        for (var i = 0; i < _bindings.Count; i++) premises[i] = _bindings[i].Value;
        return premises;
    }

    private void EvictWhileOverCap()
    {
        while (_bindings.Count > Cap)
        {
            // A linear scan suffices since the list never exceeds Cap + 1 entries.
            var oldest = 0;
            var oldestSequence = _bindings[0].Sequence;
            for (var i = 1; i < _bindings.Count; i++)
                if (_bindings[i].Sequence < oldestSequence)
                {
                    oldestSequence = _bindings[i].Sequence;
                    oldest = i;
                }

            _bindings.RemoveAt(oldest);
        }
    }
}
