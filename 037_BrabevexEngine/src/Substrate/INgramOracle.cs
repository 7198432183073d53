using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Token n-gram counts as a <b>relatedness oracle</b>: unigram, bigram and trigram counts,
/// and the conditional probability and collocation tests derived from them.
/// </summary>
public interface INgramOracle
{
    bool IsEmpty { get; }

    ulong Unigram(TokenId t);
    ulong Bigram(TokenId a, TokenId b);
    ulong Trigram(TokenId a, TokenId b, TokenId c);

    /// <summary>
    /// How often <paramref name="b"/> followed <paramref name="a"/>, as a share of every time
    /// <paramref name="a"/> occurred at all. 0 only if <paramref name="a"/> itself is unseen.
    /// </summary>
    double PBGivenA(TokenId a, TokenId b)
        => Unigram(a) == 0 ? 0 : (double)Bigram(a, b) / Unigram(a);

    /// <summary>
    /// A collocation is admitted by an <b>observation threshold</b> (<paramref name="minCount"/>
    /// — enough occurrences of the pair) <b>and</b> a <b>share threshold</b>
    /// (<paramref name="minP"/> — <paramref name="b"/> following <paramref name="a"/> often
    /// enough relative to all occurrences of <paramref name="a"/>). Both are needed: share alone
    /// lets a rare pair qualify on a thin sample; count alone lets a merely common pair qualify.
    /// </summary>
    bool Collocates(TokenId a, TokenId b, ulong minCount, double minP)
        => Bigram(a, b) >= minCount && PBGivenA(a, b) >= minP;
}
