using System;
using System.Collections.Generic;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Beam for beam-search decoding.
/// Score is the SUM of log-probs; PerTokenScore divides by length so
/// we don't favor short beams just because each extra token adds a negative log-prob.
/// </summary>
public sealed class Beam
{
    public List<TokenId> Seq { get; }
    public float Score { get; set; }
    public int Sentences { get; set; }
    public bool Terminal { get; set; }
    public int ContentCount { get; set; }
    public IReadOnlyList<float> CentroidSum { get; set; }

    /// <summary>
    /// Seed beam from prompt/identity context.
    /// </summary>
    public static Beam FromSeed(IReadOnlyList<TokenId> seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        var b = new Beam(new List<TokenId>(seed), 0f, 0, false, 0, Array.Empty<float>());
        return b;
    }

    /// <summary>
    /// Private so beams come only from FromSeed, ExtendedWith or SnapshotTerminal; the list passed
    /// in becomes the beam's own sequence.
    /// </summary>
    private Beam(List<TokenId> seq, float score, int sentences, bool terminal, int contentCount, IReadOnlyList<float> centroidSum)
    {
        Seq = seq;
        Score = score;
        Sentences = sentences;
        Terminal = terminal;
        ContentCount = contentCount;
        CentroidSum = centroidSum;
    }

    public float PerTokenScore()
    {
        // Clamped to 1 so an empty seed gives Score itself instead of dividing by zero; e.g. Score
        // -6 over 3 tokens gives -2.
        float denom = Math.Max(1f, Seq.Count);
        return Score / denom;
    }

    /// <summary>
    /// Null for an empty sequence rather than throwing.
    /// </summary>
    public TokenId? Last()
    {
        return Seq.Count == 0 ? null : Seq[^1];
    }

    /// <summary>
    /// Returns a new beam extended by one token. Copy-on-write so prior beams
    /// aren't mutated.
    /// </summary>
    public Beam ExtendedWith(TokenId next, float stepScore, bool isSentenceTerminal)
    {
        var newSeq = new List<TokenId>(Seq.Count + 1);
        newSeq.AddRange(Seq);
        newSeq.Add(next);
        // The extension always comes back non-terminal, and ContentCount and the centroid list
        // carry over unchanged; only the score and sentence count advance.
        return new Beam(newSeq, Score + stepScore, Sentences + (isSentenceTerminal ? 1 : 0), false, ContentCount, CentroidSum);
    }

    /// <summary>
    /// Copies the sequence so later extensions of this beam cannot alter the terminal snapshot.
    /// </summary>
    public Beam SnapshotTerminal()
    {
        return new Beam(new List<TokenId>(Seq), Score, Sentences, true, ContentCount, CentroidSum);
    }
}
