
namespace Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>
/// An immutable record containing all components of a grammar triple along with provenance metadata.
/// </summary>
/// <param name="Subj">The subject entity reference.</param>
/// <param name="Relation">The relation type between subject and object.</param>
/// <param name="Verb">The verb connecting the entities.</param>
/// <param name="Obj">The object entity reference.</param>
/// <param name="ModifiersJoined">String of joined grammatical modifiers.</param>
/// <param name="ArticleId">The article identifier where this triple was found.</param>
/// <param name="SentenceIdx">The sentence index within the article.</param>
/// <param name="Provenance">The origin source of this triple (user input, Wikipedia, etc.).</param>
/// <param name="Tense">The tense of the triple (temporal orientation and narrative stance).</param>
/// <param name="ObjectIndefinite">Whether the object is indefinite (bare singular noun).</param>
/// <param name="SubordIntroducer">The subordinate clause introducer (if any).</param>
/// <param name="Level">The generalization level of the triple.</param>
/// <param name="RetractCondition">The temporal connective that introduced a retraction marker (sequencing failure).</param>
/// <param name="Coordination">The coordination pattern indicating ambiguity.</param>
/// <param name="CueVoice">The grammatical voice of the clause per CCGClauseVoice verb-morphology signal.</param>
/// <param name="ObjectDefinite">Whether the object DP carried the definite determiner (`the`). Unlike `ObjectIndefinite`, explicitly claims the object is the unique referent.</param>
/// <param name="Hedged">Whether the clause is embedded under a clause-internal traffic sign that marks its content as a reported or contingent assertion rather than established fact (H-2a, substrate v0.17). Orthogonal to Tense — Past+Hedged targets the bounded process bucket, distinct from Past+unhedged perfective events. Reference-to-prior-utterance hedges (earlier, earlier in this conversation, you said/claimed, that/the claim that, the it) are deliberately non-entailing and never set Hedged.</param>
public sealed record Record(
    EntityRef Subj,
    TripleRelation Relation,
    string Verb,
    EntityRef Obj,
    string ModifiersJoined,
    uint ArticleId,
    uint SentenceIdx,
    Source Provenance,
    FactTense Tense = FactTense.Unknown,
    bool ObjectIndefinite = false,
    string SubordIntroducer = "",
    GeneralizationLevel Level = GeneralizationLevel.Unknown,
    string RetractCondition = "",
    string Coordination = "",
    ClauseVoice CueVoice = ClauseVoice.Unknown,
    bool ObjectDefinite = false,
    bool Hedged = false);
