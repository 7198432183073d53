using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Two separate ngram-oracles (private + public) sharing one
/// interface. ML-style federation: counts never collapse into one
/// table; the predict-loop sums across both. Each oracle keeps
/// its own per-tenant vocab in its TokenId encoding; the merger
/// resolves surface forms to either side on a per-side basis and
/// adds the counts.
/// </summary>
public sealed class MergedNgramOracle : INgramOracle
{
    private readonly INgramOracle _private;
    private readonly Vocab.Vocab _privateVocab;
    private readonly INgramOracle _public;
    private readonly Vocab.Vocab _publicVocab;

    /// <summary>
    /// Construct from two oracles, each paired with the vocabulary
    /// that mints its TokenIds.
    /// </summary>
    public MergedNgramOracle(
        INgramOracle privateOracle,
        Vocab.Vocab privateVocab,
        INgramOracle publicOracle,
        Vocab.Vocab publicVocab)
    {
        ArgumentNullException.ThrowIfNull(privateOracle);
        ArgumentNullException.ThrowIfNull(privateVocab);
        ArgumentNullException.ThrowIfNull(publicOracle);
        ArgumentNullException.ThrowIfNull(publicVocab);

        _private = privateOracle;
        _privateVocab = privateVocab;
        _public = publicOracle;
        _publicVocab = publicVocab;
    }

    /// <summary>True when both halves are empty.</summary>
    public bool IsEmpty => _private.IsEmpty && _public.IsEmpty;

    /// <summary>Unigram = private count + public count for the
    /// surface-form equivalent in each oracle's own vocab.</summary>
    public ulong Unigram(TokenId t)
    {
        // The token is looked up unchanged in the private oracle; only the public side is
        // re-encoded, so a token absent from the public vocab contributes zero there.
        var priv = _private.Unigram(t);
        var publ = ToPublic(t) is { } other ? _public.Unigram(other) : 0UL;
        // Plain ulong addition is unchecked by default, so two sums past ulong.MaxValue wrap
        // rather than throw.
        return priv + publ;
    }

    /// <summary>Bigram = private + public sum after re-encoding
    /// both surface forms into the public vocab.</summary>
    public ulong Bigram(TokenId a, TokenId b)
    {
        var priv = _private.Bigram(a, b);
        // If any token of the n-gram has no public equivalent, the public count is skipped
        // entirely and only the private count is returned.
        if (ToPublic(a) is { } aPub && ToPublic(b) is { } bPub)
        {
            return priv + _public.Bigram(aPub, bPub);
        }
        return priv;
    }

    /// <summary>Trigram = private + public sum after re-encoding
    /// each surface form into the public vocab.</summary>
    public ulong Trigram(TokenId a, TokenId b, TokenId c)
    {
        var priv = _private.Trigram(a, b, c);
        if (ToPublic(a) is { } aPub && ToPublic(b) is { } bPub && ToPublic(c) is { } cPub)
        {
            return priv + _public.Trigram(aPub, bPub, cPub);
        }
        return priv;
    }

    /// <summary>
    /// Re-encode any private-vocab TokenId as the public-vocab
    /// equivalent by looking up the underlying surface form, then
    /// resolving it in the public vocab. Returns null when any
    /// lookup fails (private-only token or out of range).
    /// </summary>
    private TokenId? ToPublic(TokenId t)
    {
        // Only SurfaceId is read; whatever else TokenId carries is dropped when moving to the
        // public side.
        var surface = _privateVocab.Surface(t.SurfaceId);
        // An empty surface counts the same as a failed lookup, so it never matches a public entry.
        if (string.IsNullOrEmpty(surface))
        {
            return null;
        }
        if (!_publicVocab.TryGetId(surface, out var pub))
        {
            return null;
        }
        // The second argument is always 0, so any extra component the private token held is not
        // carried over.
        return TokenId.From(pub, 0);
    }
}
