using Brabevex.Engine.Decode;

namespace Brabevex.Engine.Compose;

/// <summary>
/// A linguistic <i>register</i> (compose form): the shape of the composed answer rather than
/// its content — how long it runs, how its sentences are built, whether argument markers and
/// insights appear. Distinct from the <see cref="Brabevex.Engine.Substrate.Tinc.Axes.Modality"/>
/// discourse axis (which measures argument <i>depth</i>); this is the <i>presentation</i>
/// register, a compose-form property that travels independently of the substrate content it
/// renders.
/// </summary>
/// <remarks>
/// The default register, <see cref="Standard"/>, is the English-composed essay form.
/// <see cref="Simple"/> is the controlled-words shape derived from observed Simple
/// English norms instead of granting permission to simplify an already standard-register
/// answer.
/// </remarks>
public enum Register
{
    /// <summary>The English-composed essay register — long coherent sentences, argument markers, insights permitted.</summary>
    Standard,

    /// <summary>The Simple English register — short sentences, basic vocabulary, no insights.</summary>
    Simple,
}

/// <summary>
/// Parameters that shape how a register composes: its sentence-length and vocabulary limits,
/// and which composer features it switches on. A profile is a <b>presentation</b> preference
/// — content selection and fact ordering are owned elsewhere and are not driven from here.
/// </summary>
public sealed record RegisterProfile
{
    /// <summary>Sentence bound for a brief answer.</summary>
    public const int BriefMaxSentences = 1;

    /// <summary>Sentence bound when a short answer is preferred.</summary>
    public const int PreferShortMaxSentences = 1;

    /// <summary>The essay-form register (the default).</summary>
    public static RegisterProfile Standard { get; } = new();

    /// <summary>The Simple English register (shorter sentences, simpler words, no insights).</summary>
    public static RegisterProfile Simple { get; } = new()
    {
        Kind = Register.Simple,
        MaxSentences = 4,
        MaxSentenceContentWords = 18,
        MaxModifiersPerSentence = 1,
        DiscourseMarkers = false,
        ConditionalPairing = false,
        AllowInsights = false,
    };

    /// <summary>Which register this profile defines.</summary>
    public Register Kind { get; init; } = Register.Standard;

    /// <summary>
    /// Upper bound on the number of sentences composed — the controlled-simplicity bound that
    /// keeps a simple answer short. Unbounded by default.
    /// </summary>
    /// <remarks>
    /// <see cref="ApplyTo"/> caps <see cref="ComposerKnobs.MaxSentences"/> at this value.
    /// </remarks>
    public int MaxSentences { get; init; } = int.MaxValue;

    /// <summary>
    /// Per-factoid content-word cap (the "smallest amount of words"). A factoid whose gate-checkable
    /// content words exceed this is elided whole. Defaults to <c>50</c>.
    /// </summary>
    public int MaxSentenceContentWords { get; init; } = 50;

    /// <summary>
    /// How many <c>modificator</c>/<c>quote</c> units a single factoid may carry before the simple
    /// composer elides it — the simple register's "simpler sentences, simpler words" extra limit:
    /// <b>bare clauses</b>, each content word one <b>countable small instruction</b>. Defaults to
    /// <c>2</c>; set to <c>1</c> a factoid keeps at most one modifier, dropping the
    /// rest — a factoid carrying two or more modifiers is elided whole rather than emitted ungated.
    /// </summary>
    /// <remarks>
    /// This is a <b>controlled</b> budget, not an incidental drop: it bounds each sentence to a
    /// countable number of small instructions, so the gate's countable property holds across every
    /// sentence composed.
    /// </remarks>
    public int MaxModifiersPerSentence { get; init; } = 2;

    /// <summary>
    /// Whether composed sentences may be joined by a discourse connective. The standard
    /// register uses <c>true</c>; the simple register uses <c>false</c> to rely on <i>simpler sentences</i>
    /// alone — juxtaposition with no discourse marker. Defaults to <c>true</c>.
    /// </summary>
    public bool DiscourseMarkers { get; init; } = true;

    /// <summary>
    /// Whether the compose pipeline is permitted to post-process adjacent sentences to
    /// conditional shape when the realizing clause opens with a <i>conditional</i>. The standard
    /// register uses <c>true</c>; the simple register uses <c>false</c>, so no conditional
    /// pairing is injected into its sentences. Defaults to <c>true</c>.
    /// </summary>
    public bool ConditionalPairing { get; init; } = true;

    /// <summary>
    /// Whether the <i>insights</i> the standard register emits may appear at all. The simple
    /// register uses <c>false</c>: it composes <b>only</b> factoids, so no insight line reaches
    /// its answer. Defaults to <c>true</c>.
    /// </summary>
    /// <remarks>
    /// The flag reaches the composer through <see cref="ApplyTo"/>, which clears
    /// <see cref="ComposerKnobs.Insights"/> when insights are disallowed.
    /// </remarks>
    public bool AllowInsights { get; init; } = true;

    /// <summary>The profile for a given <paramref name="register"/>.</summary>
    public static RegisterProfile For(Register register) =>
        register == Register.Simple ? Simple : Standard;

    /// <summary>
    /// Applies this profile onto a base <see cref="ComposerKnobs"/>, capping its sentence bound
    /// at the profile's and clearing insights when the profile disallows them. Register-neutral
    /// axes (modality, time, turing) are left untouched: the question decides those, not the
    /// presentation register.
    /// </summary>
    /// <remarks>
    /// <see cref="AllowInsights"/> reaches the composer as its <i>fact</i> gate: when the profile
    /// disallows insights the resulting <see cref="ComposerKnobs.Insights"/> is cleared, so the
    /// simple register composes only factoids.
    /// </remarks>
    public ComposerKnobs ApplyTo(ComposerKnobs knobs)
    {
        // A null base would otherwise surface as a NullReferenceException inside the
        // with-expression rather than as an argument error naming the parameter.
        System.ArgumentNullException.ThrowIfNull(knobs);
        // The with-expression copies every other knob unchanged, so modality, time and turing pass
        // through as the question set them.
        return knobs with
        {
            Register = this,
            MaxSentences = System.Math.Min(knobs.MaxSentences, MaxSentences),
            Insights = knobs.Insights && AllowInsights,
        };
    }
}
