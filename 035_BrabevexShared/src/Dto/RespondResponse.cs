using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Response payload for POST /respond.
/// </summary>
/// <param name="Response">The composed response text.</param>
/// <param name="SessionId">The session id (minted by the server if absent in the request).</param>
/// <param name="ElapsedMs">Latency of the full pipeline in milliseconds.</param>
/// <param name="AssumedSense">When non-null, the context engine detected a tied polysemous homograph
/// and substituted the dominant sense (canonical name) in place of the original term.</param>
/// <param name="Alternatives">When non-null, the canonical names of senses that tied for dominant and
/// could not be resolved deterministically. The same information is appended as prose to
/// <see cref="Response"/>; clients that do not parse prose can read this list directly.</param>
/// <param name="EffectivePrompt">When non-null, the actual prompt used for retrieval
/// after any context rewriting or topic resolution. Null when no rewrite was applied.</param>
/// <param name="LastResolvedSubject">When non-null, the most recent specific topic resolved
/// during the session.</param>
/// <param name="RecentTopics">When non-null, the recent session topics in chronological order,
/// most recent first.</param>
/// <param name="Citations">Substrate-article IDs that grounded this response, in paragraph
/// order, deduplicated. Each citation maps back to an entry in the response prose by its
/// position: the Nth unique ID corresponds to the Nth <c>[N]</c> marker if any have been
/// emitted, otherwise citations are appended after the response body. Null when the
/// response is not article-anchored (most non-factual paths).</param>
/// <param name="Brainstorm">When non-null, a non-gating brainstorming offer surfaced by the
/// trigger detector — a single open-ended question paired with its surfacing rationale.
/// The caller decides whether and how to pursue it (typically as an explicit follow-up
/// turn); the server does not propose, decide, or action on its behalf. Null when no
/// trigger fired.</param>
/// <param name="Concepts">Proactively retrieved concept gists the response touches but does
/// not centrally discuss — "you probably mean ...". Shallow hints derived from semantic
/// retrieval (currently sharing the default polysemy rejection cutoff, a reused approximation
/// of relatedness rather than a calibrated one). Advisory and never stated as fact. Empty when
/// no neighbors survive the floor.</param>
/// <param name="Inferences">Derived conclusions — Trail 2 (inference derivation). Each carries
/// the premises, the <see cref="EvidenceRef"/> records that justified them, and the resulting
/// conclusion, as discrete inspectable data. Result-level streaming: present when responding,
/// absent otherwise.</param>
public sealed record RespondResponse(
    [property: JsonPropertyName("response")] string Response,
    [property: JsonPropertyName("session")] string SessionId,
    [property: JsonPropertyName("elapsed_ms")] long ElapsedMs,
    [property: JsonPropertyName("assumed_sense")] string? AssumedSense = null,
    [property: JsonPropertyName("alternatives")] IReadOnlyList<string>? Alternatives = null,
    [property: JsonPropertyName("effective_prompt")] string? EffectivePrompt = null,
    [property: JsonPropertyName("last_resolved_subject")] string? LastResolvedSubject = null,
    [property: JsonPropertyName("recent_topics")] IReadOnlyList<string>? RecentTopics = null,
    [property: JsonPropertyName("citations")] IReadOnlyList<string>? Citations = null,
    [property: JsonPropertyName("brainstorm")] BrainstormBriefingDto? Brainstorm = null,
    [property: JsonPropertyName("concepts")] IReadOnlyList<ConceptHintDto>? Concepts = null,
    [property: JsonPropertyName("inferences")] IReadOnlyList<InferenceDto>? Inferences = null);

/// <summary>
/// A non-gating brainstorming offer: the question the detector surfaced and <i>why</i> —
/// so the agent caller can evaluate relevance and decide whether to pursue it rather
/// than being handed a fact it must not assert. Mirrors the
/// grounded-vs-guessed distinction: the planner performs retrieval to ground the
/// question, arranges it, and attaches its <see cref="Rationale"/>, but never answers
/// it and never decides it is worth asking.
/// </summary>
/// <remarks>
/// Named for its rationale:
/// the offer is a candidate to pursue, and asking it verbatim
/// (with the rationale) is the one permitted use of it.
/// </remarks>
/// <param name="Question">A single open-ended question the caller should offer the
/// user — a motivated candidate to pursue, not a fact to assert.</param>
/// <param name="Rationale">Why the detector surfaced it: the signal and its strength,
/// so the caller can evaluate relevance before acting on the offer.</param>
public sealed record BrainstormBriefingDto(
    [property: JsonPropertyName("question")] string Question,
    [property: JsonPropertyName("rationale")] string Rationale);

/// <summary>
/// One surfaced connection — a related concept the responding torso retrieved but the
/// prompt or response did not address directly. An advisory proactive-context signal ("you
/// probably mean X"), distinct from <c>assumed_sense</c> (a shift that already happened) and
/// from alternatives (unresolved ties): the gist is shown outright, and the mark is never
/// stated as fact. <c>summary</c> is the body's <c>Summary:</c> sentence — the same gist a
/// direct mark discussion renders — absent when the concept has no articulated gist, in
/// which case the surface renders a constructive fallback.
/// </summary>
public sealed record ConceptHintDto(
    [property: JsonPropertyName("term")] string Term,
    [property: JsonPropertyName("summary")] string? Summary);

/// <summary>
/// One derived inference over the /respond wire (Trail 2). A pure DTO mirroring
/// <see cref="Core.Engine.Inference"/> — the three <see cref="Mode"/> strings are the bare
/// wire tokens (<c>deductive</c> / <c>abductive</c> / <c>probabilistic</c>), never a display
/// abbreviation. <see cref="Premises"/> paraphrase each premise; <see cref="Evidence"/> are
/// the corpus records that justified them (<c>id</c> + source, each independently
/// dereferenceable). <see cref="Rationale"/> is the match margin / exception reason
/// (nullable); <see cref="Describe"/> is the mode's human description line (nullable —
/// absent only for a hand-constructed inference, which <c>Compose</c> never emits).
/// </summary>
/// <param name="Mode">On-the-wire mode token.</param>
/// <param name="Premises">Paraphrased premises — what holds.</param>
/// <param name="Evidence">Evidence records, in grounding order.</param>
/// <param name="Conclusion">Paraphrased derived conclusion.</param>
/// <param name="Rationale">Match margin / exception reason, or null.</param>
/// <param name="Describe">The mode's human description line, or null.</param>
public sealed record InferenceDto(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("premises")] IReadOnlyList<string> Premises,
    [property: JsonPropertyName("evidence")] IReadOnlyList<string> Evidence,
    [property: JsonPropertyName("conclusion")] string Conclusion,
    [property: JsonPropertyName("rationale")] string? Rationale = null,
    [property: JsonPropertyName("describe")] string? Describe = null);
