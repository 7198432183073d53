namespace Brabevex.Engine.Substrate;

/// <summary>
/// Triple-indexed attribute store: a forward index over
/// <c>(subject, attribute) → values</c> and a mirrored reverse index
/// <c>ByVal[val] = [(subj, attr), ...]</c>.
/// </summary>
public sealed class TripleAttrStore
{
    private readonly Dictionary<(Tokens.TokenId Subj, Tokens.TokenId Attr), List<Tokens.TokenId>> _bySubjAttr = new();
    private readonly Dictionary<Tokens.TokenId, List<(Tokens.TokenId Subj, Tokens.TokenId Attr)>> _byVal = new();

    /// <summary>The forward index: <c>(subject, attribute) → values</c>.</summary>
    public IReadOnlyDictionary<(Tokens.TokenId Subj, Tokens.TokenId Attr), List<Tokens.TokenId>> BySubjAttr => _bySubjAttr;

    /// <summary>The reverse index: <c>value → {(subject, attribute), ...}</c>.</summary>
    public IReadOnlyDictionary<Tokens.TokenId, List<(Tokens.TokenId Subj, Tokens.TokenId Attr)>> ByVal => _byVal;

    /// <summary>Inserts a value into the forward and reverse indices; duplicates are ignored.</summary>
    public void Insert(Tokens.TokenId subj, Tokens.TokenId attr, Tokens.TokenId val)
    {
        // The forward list is created on first use, so a key can exist only once it has received a
        // value and Count never counts empty keys.
        if (!_bySubjAttr.TryGetValue((subj, attr), out var values))
        {
            values = new List<Tokens.TokenId>();
            _bySubjAttr[(subj, attr)] = values;
        }
        // Duplicates are rejected here, before the reverse index is touched, so each (subject,
        // attribute) pair appears at most once in a value's owner list. Moving this check after
        // the reverse insert would add repeated owners.
        if (values.Contains(val)) return;
        values.Add(val);

        // The reverse list is likewise created lazily; ByVal has no entry for a value that was
        // never inserted.
        if (!_byVal.TryGetValue(val, out var consumers))
        {
            consumers = new List<(Tokens.TokenId, Tokens.TokenId)>();
            _byVal[val] = consumers;
        }
        consumers.Add((subj, attr));
    }

    /// <summary>
    /// Enumerates all (attribute, values) pairs carried by the given subject.
    /// </summary>
    public IEnumerable<(Tokens.TokenId Attr, IReadOnlyList<Tokens.TokenId> Values)> TriplesFor(Tokens.TokenId subj)
    {
        // This is a linear scan over every forward key, since the index is keyed by the pair and
        // has no subject-only lookup. The returned lists are the live stored lists, so later
        // inserts for the same key show through them.
        foreach (var ((s, a), v) in _bySubjAttr)
            if (s.Equals(subj)) yield return (a, v);
    }

    /// <summary>Number of (subject, attribute) keys in the forward index.</summary>
    public int Count => _bySubjAttr.Count;

    /// <summary>Resets both indices.</summary>
    public void Clear() { _bySubjAttr.Clear(); _byVal.Clear(); }
}
