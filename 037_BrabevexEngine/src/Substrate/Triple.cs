namespace Brabevex.Engine.Substrate;

using Brabevex.Engine.Tokens;

/// <summary>
/// A typed edge produced by the parser. One Triple corresponds to one verb
/// application; all span handling is performed by the parser at
/// triple-extraction time.
///
/// <para>A Triple is the data produced by parsing; it is not itself the
/// fact (which is the compiled (subject, cue, value) triple). This shape is
/// the carrier between the parse-and-match path and the fact-extraction
/// layer that compiles (subject, cue, value) triples out of parsed Triples
/// without per-triple parser access.</para>
///
/// <para><see cref="Subject"/> is required at construction;
/// <see cref="Object"/> is optional. The parser never fabricates a
/// structural participant.</para>
///
/// <para>Rendering form:</para>
/// <code>
/// &lt;ENTITY&gt; [&lt;RELATION&gt; &lt;VERB&gt;] &lt;ENTITY&gt; {&lt;MOD&gt;...} via=&lt;INTRODUCER&gt;
/// </code>
/// </summary>
public sealed record Triple
{
    /// <summary>
    /// The grammatical subject. Required at construction.
    /// </summary>
    public required TripleEntity Subject { get; init; }

    /// <summary>
    /// Grammatical attitude to the action.
    /// </summary>
    public required TripleRelation Relation { get; init; }

    /// <summary>
    /// Canonical verb form for queryable extraction.
    /// </summary>
    public required string Verb { get; init; }

    /// <summary>
    /// Transitive verb's direct object, or <c>null</c> when the verb has none.
    /// </summary>
    public TripleEntity? Object { get; init; }

    /// <summary>
    /// Aspect-mood-modality composite; the generalization orientation is
    /// carried by the sibling <see cref="Level"/>.
    /// </summary>
    public FactTense Tense { get; init; }

    /// <summary>
    /// Surface tokens of grammatically attached modifier participants:
    /// NP-internal adjectives, NP-internal PPs, and VP-internal adjunct PPs
    /// (the latter case also flips SubjectModified). Time-PP and subordinate-clause modifiers
    /// are not populated; the tense composite carries temporal information
    /// and the subordinate cascade carries the rest. Default empty.
    /// </summary>
    public IReadOnlyList<string> Modifiers { get; init; } = [];

    /// <summary>
    /// Sentence index inside a multi-sentence input. Default 0 for
    /// single-sentence inputs.
    /// </summary>
    public int SentenceIndex { get; init; }

    /// <summary>
    /// Surface form of the subordinating conjunction that introduced this
    /// triple inside a subordinate clause, or <c>null</c> for a main clause.
    /// </summary>
    public string? SubordIntroducer { get; init; }

    /// <summary>
    /// Whether the object NP carried an indefinite determiner (or was
    /// determiner-free).
    /// </summary>
    public bool ObjectIndefinite { get; init; }

    /// <summary>
    /// Whether the object NP carried a definite determiner.
    /// </summary>
    public bool ObjectDefinite { get; init; }

    /// <summary>
    /// Syntactic generalization orientation of the constituent tense.
    /// </summary>
    public GeneralizationLevel Level { get; init; }

    /// <summary>
    /// True when the subject NP had a quantifier <c>all</c> or
    /// <c>every</c>.
    /// </summary>
    public bool SubjectUniversal { get; init; }

    /// <summary>
    /// True when the subject NP carried a modifier.
    /// </summary>
    public bool SubjectModified { get; init; }

    /// <summary>
    /// True when the cue carried an <c>if X then</c> /
    /// <c>if X that</c> hedge prefix.
    /// </summary>
    public bool Hedged { get; init; }

    /// <summary>
    /// Retract condition carried for the fact-extraction layer; <c>null</c>
    /// equals no retract condition.
    /// </summary>
    public string? RetractCondition { get; init; }

    /// <summary>
    /// Coordination attached via <c>coord.and</c> / <c>coord.or</c> on a
    /// non-head token. The parser itself produces one <see cref="Triple"/>
    /// per coordinated cue.
    /// </summary>
    public string? Coordination { get; init; }

    /// <summary>
    /// Clause voice of the admitted cue.
    /// </summary>
    public ClauseVoice CueVoice { get; init; }

    /// <summary>
    /// Renders the triple in the triple-rendering form. Useful for
    /// diagnostic-surface outputs and smoke-test trace.
    /// </summary>
    public string Render()
    {
        // The modifier block renders only when at least one modifier exists, so an empty list adds
        // nothing to the line. Modifiers are joined with a pipe inside braces, so two modifiers
        // "red" and "big" render as " {red|big}" with a leading space.
        var mods = Modifiers.Count > 0 ? $" {{{string.Join("|", Modifiers)}}}" : "";
        // A main-clause triple has no introducer and renders without a via suffix; a subordinate
        // triple introduced by "because" ends with " via=because".
        var via = SubordIntroducer is null ? "" : $" via={SubordIntroducer}";
        // Without an object the verb bracket closes the line directly, so a subject "dog" with
        // relation and verb renders as "dog [R barks]" before any modifiers or via suffix. The two
        // branches differ only in the object surface, keeping modifier and via placement
        // identical.
        return Object is not null
            ? $"{Subject.Surface} [{Relation} {Verb}] {Object.Surface}{mods}{via}"
            : $"{Subject.Surface} [{Relation} {Verb}]{mods}{via}";
    }
}
