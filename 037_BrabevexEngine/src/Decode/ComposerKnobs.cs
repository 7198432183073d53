using System.Collections.Generic;
using Brabevex.Engine.Compose;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Tunable knobs for one in-process compose call. The defaults reproduce the standard
/// path, and overrides let one process run several configurations side by side.
/// </summary>
public sealed record ComposerKnobs
{
    /// <summary>Target sentence budget.</summary>
    public int MaxSentences { get; init; } = 2;

    /// <summary>Surface beam width (how many candidates survive each step).</summary>
    public int BeamWidth { get; init; } = 12;

    /// <summary>Candidate-score weight on topic affinity.</summary>
    public float TopicWeight { get; init; } = 1.0f;

    /// <summary>Candidate-score weight on the triple prior.</summary>
    public float TripleWeight { get; init; } = 200.0f;

    /// <summary>Per-sentence source-bias weight.</summary>
    public byte SourceArticles { get; init; } = 5;

    /// <summary>Sampling temperature of the surface scorer.</summary>
    public float Temperature { get; init; } = 20f;

    /// <summary>Nucleus-sampling mass kept from the candidate pool.</summary>
    public float TopP { get; init; } = 0.95f;

    /// <summary>Whether the topic anchor is used.</summary>
    public bool TopicAnchor { get; init; } = true;

    /// <summary>Weight of the topic-anchor bonus; 0 disables it.</summary>
    public float TopicCohesion { get; init; }

    /// <summary>Whether the subject/triple-anchor bonus is used.</summary>
    public bool TripleAnchor { get; init; }

    /// <summary>Writing register of the composed text.</summary>
    public RegisterProfile Register { get; init; } = RegisterProfile.Standard;

    /// <summary>Whether the insight stream is added to the output. Off by default.</summary>
    public bool Insights { get; init; }

    /// <summary>Opt-in category-quality gate over the insight stream. Off by default.</summary>
    public bool CategoryQualityGate { get; init; }

    /// <summary>Whether low-quality insights are admitted. Off by default.</summary>
    public bool LowQualityInsights { get; init; }

    /// <summary>Beamless stepwise compose. On by default.</summary>
    public bool BeamlessCompose { get; init; } = true;

    /// <summary>Whole-piece expansion of the selected plan points. On by default.</summary>
    public bool WholePiece { get; init; } = true;

    /// <summary>Hashes of sentences to leave out; <c>null</c> suppresses none.</summary>
    public IReadOnlySet<ulong>? SuppressSentenceHashes { get; init; }
}
