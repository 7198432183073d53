namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>The speech-act class of an whole-input clause window — the ONE
/// field the four answer families previously inferred as four booleans
/// (asTaskRange / taskAssertion / taskExec / todicSatisfaction on
/// SftFrameResult; interrogative / directive on the legacy polarityProjection).
/// The classifier function reads ONLY the ROOT segment's head POS (plus
/// conditional demonstratives); operator idiom tables (<c>LexFeature.MetaTaxonomic</c>,
/// <c>LexGrammarKind.VerbParticleVerb</c>) stay where they are — the IR marks a
/// metalinguistic prompt <see cref="Meta"/> and the goal-interpretation layer
/// owns the refusal (ack-r4a / p4-web boundary, distinct naturality, VALUE not
/// ROUTING).</summary>
public enum SpeechForce
{
    /// <summary>A declaration ("A towel is soft.", "My car is red.").</summary>
    Assert,

    /// <summary>An interrogative — wh-, do/Aux, copula, or modal-fronted.</summary>
    Ask,

    /// <summary>A writing task ("Write a limerick about octopuses.").</summary>
    Write,

    /// <summary>A procedural instruction (imperative, or deontic cue on the head).</summary>
    Do,

    /// <summary>An imperative the whole-input segmentation proved does NOT co-occur
    /// with the asserted bodies it contains (the conditional exclusion the
    /// whole-input segmenter is the existing definition of; no concrete
    /// probe hits it yet, the class is kept so the family can express it).</summary>
    Command,

    /// <summary>A reason/goal statement ("I need X to do Y," "my goal is ...").</summary>
    Goal,

    /// <summary>Metalinguistic — about language/examiner structure, not the
    /// scenario (MetaTaxonomic-idiom_family carrier). Refusal MOVE is goal-
    /// interpretation-layer; the IR only marks it.</summary>
    Meta,
}
