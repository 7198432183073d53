using System.Collections.Concurrent;

namespace AlnoVio.Execution;

/// <summary>
/// Process-wide IDENTITY value source: one monotonic counter per identity
/// column, claimed by the DML path at INSERT time.  Values are consumed even if
/// the inserting transaction rolls back.  The counter
/// is interlocked rather than transaction-locked - two concurrent inserting
/// transactions just claim distinct values - and a database reopen re-seeds
/// each counter past the column's current maximum so a fresh process can
/// never reissue a value it previously handed out.
/// </summary>
public sealed class IdentityAllocator
{
    /// <summary>
    /// Identity columns and sequences share this counter map, and keys are compared
    /// case-insensitively. Each entry holds the next value to hand out.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _next = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (long Seed, long Increment)> _sequences =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Sequence keys whose counter advanced since the last drain.</summary>
    private readonly ConcurrentDictionary<string, byte> _dirtySequences = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Async-scoped SCOPE_IDENTITY(): the last value claimed by the current logical call chain; absent until this scope has inserted.</summary>
    private readonly AsyncLocal<long?> _scopeIdentity = new();
    /// <summary>Global LAST_INSERT_ID() fallback; long.MinValue until the first claim.</summary>
    private long _lastGlobal = long.MinValue;
    /// <summary>
    /// The most recently claimed value visible to the current call chain, or null before any
    /// insert on it.  Scope-local first (SCOPE_IDENTITY semantics: an
    /// insert's own async descendants see their parent's value), then the
    /// process-wide fallback for a chain that never inserted itself.
    /// </summary>
    public long? ScopeIdentity => _scopeIdentity.Value ?? (Volatile.Read(ref _lastGlobal) is var last && last != long.MinValue ? last : (long?)null);

    /// <summary>Records a claimed value on both the scope-local and the global slot.</summary>
    private void Remember(long value)
    {
        _scopeIdentity.Value = value;
        Volatile.Write(ref _lastGlobal, value);
    }

    /// <summary>
    /// Idempotent seed for a recovered database: lifts the counter to
    /// past the column's current maximum so the next claim cannot collide
    /// with a recovered row.  Never lowers a counter already past the seed.
    /// </summary>
    public void EnsureSeeded(string key, long seed, long increment, long? maxExisting)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (increment == 0) throw new ArgumentOutOfRangeException(nameof(increment), "IDENTITY increment cannot be 0");
        // GetOrAdd writes only when the key is absent, so an existing counter is kept. For
        // example, seed 1, increment 1, max 41 gives 42; seed -1, increment -1, max -50 gives -51.
        _next.GetOrAdd(key, _ => maxExisting is null
            ? seed
            : increment > 0 ? Math.Max(seed, maxExisting.Value + increment) : Math.Min(seed, maxExisting.Value + increment));
    }

    /// <summary>Claims the next value for a key, seeding unseen keys lazily.</summary>
    public long Next(string key, long seed, long increment)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (increment == 0) throw new ArgumentOutOfRangeException(nameof(increment), "IDENTITY increment cannot be 0");
        // Adds the key only when it is absent, so later calls ignore the seed argument.
        _next.TryAdd(key, seed);
        while (true)
        {
            long current = _next.GetOrAdd(key, seed);
            // Checked arithmetic throws on overflow instead of wrapping back onto values already
            // issued, and the counter is left unchanged.
            long following = checked(current + increment);
            // Compare-and-swap means only the caller that saw the current value wins. Losers
            // retry, so each value is returned once.
            if (_next.TryUpdate(key, following, current))
            {
                Remember(current);
                // A sequence claim marks its sequence as dirty.
                if (_sequences.ContainsKey(key)) _dirtySequences[key] = 0;
                return current;
            }
        }
    }

    /// <summary>
    /// Hands over the sequences whose counter advanced since the last
    /// drain, clearing the side map.
    /// </summary>
    public List<string> DrainDirtySequences()
    {
        var drained = new List<string>();
        foreach (string key in _dirtySequences.Keys)
            if (_dirtySequences.TryRemove(key, out _)) drained.Add(key);
        return drained;
    }

    /// <summary>
    /// Records an explicitly used value: lifts the counter past it and
    /// remembers it as the scope's last value.
    /// </summary>
    public void NoticeUsed(string key, long used, long seed, long increment)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // A zero increment is ignored here, whereas Next throws on it.
        if (increment == 0) return;
        EnsureSeeded(key, seed, increment, used);
        while (true)
        {
            if (!_next.TryGetValue(key, out long current)) return;
            // Lift only past the counter; never move it back.
            bool ahead = increment > 0 ? used + increment > current : used + increment < current;
            if (!ahead)
                return;
            if (_next.TryUpdate(key, used + increment, current))
            {
                Remember(used);
                return;
            }
        }
    }

    /// <summary>Resets a key's counter to the given seed.</summary>
    public void Reset(string key, long seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Unlike EnsureSeeded and NoticeUsed, this can move the counter backwards. It leaves the
        // sequence definition and dirty marks untouched.
        _next[key] = seed;
    }

    /// <summary>True when the key has a counter entry or a sequence definition.</summary>
    public bool IsRegistered(string key) => _next.ContainsKey(key) || _sequences.ContainsKey(key);

    /// <summary>
    /// Registers a user sequence's definition.  A persisted next value
    /// replaces the counter; otherwise the counter is seeded through
    /// <see cref="EnsureSeeded"/>, which keeps a counter that already exists.
    /// </summary>
    public void RegisterSequence(string key, long seed, long increment, long? nextValue = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        _sequences[key] = (seed, increment);
        // A persisted value overwrites the counter even when the counter is further along.
        if (nextValue is { } persisted) _next[key] = persisted;
        else EnsureSeeded(key, seed, increment, null);
    }

    /// <summary>
    /// Forgets a sequence's definition and counter; the caller pins the
    /// existence rules (IF EXISTS) before asking.
    /// </summary>
    public bool TryDropSequence(string key)
    {
        // The definition is always removed; the return value reports only whether a counter was
        // removed.
        _sequences.TryRemove(key, out _);
        return _next.TryRemove(key, out _);
    }

    /// <summary>
    /// The sequence's definition and the live counter, when registered.
    /// </summary>
    public bool TryGetSequence(string key, out long seed, out long increment, out long next)
    {
        seed = 0; increment = 0; next = 0;
        if (!_sequences.TryGetValue(key, out var definition)) return false;
        seed = definition.Seed; increment = definition.Increment;
        // A sequence with no counter yet reports its seed as the next value.
        next = _next.TryGetValue(key, out long current) ? current : definition.Seed;
        return true;
    }

    /// <summary>
    /// Claims the next value of a user sequence, or null when the key has
    /// neither a sequence definition nor a counter; a bare counter advances
    /// with start 1 and increment 1.
    /// </summary>
    public long? TryNextSequence(string key)
    {
        if (!_sequences.TryGetValue(key, out var definition))
        {
            if (!_next.ContainsKey(key)) return null;
            // The counter already exists, so the seed of 1 is not used; only the increment of 1
            // applies.
            definition = (1, 1);
        }
        return Next(key, definition.Seed, definition.Increment);
    }
}
