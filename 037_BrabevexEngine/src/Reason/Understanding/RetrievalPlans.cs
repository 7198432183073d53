namespace Brabevex.Engine.Reason.Understanding;

#if BRABEVEX_REPEAT_COPY // repeat of base record QueryPlan; the built copy is Reason/Understanding/QueryPlan.cs
/// <summary>
/// Retrieval-shaped queries — questions whose answer is a set, count, or
/// extremum rather than a boolean verdict or a citation-only "named" lookup.
///
/// <para>These are Brabevex's speech back to the researcher's questions: <c>what
/// does the piston do?</c> is a <see cref="DescribePlan"/>, <c>call me</c> a name
/// + <c>what is my name?</c> is a <see cref="NamePlan"/>, <c>which records
/// does Thesis hold?</c> is a <see cref="HoldsPlan"/>. Each one returns text
/// composed from the claims it actually holds — never paraphrased into English
/// Brabevex has no warrant to say, never produced from the language model's
/// priors about the world.</para>
///
/// <para>Closed: every plan-out-plan-in command the agent will ever respond to
/// is a named case here; new shapes are deliberate work (the PRIME DIRECTIVE in
/// its answerable form — a question without a declared retrieval shape is not
/// answered, it is refused as out-of-scope).</para>
/// </summary>
public abstract record QueryPlan
{
    /// <summary>
    /// A one-phrase human description of what this plan retrieves — what the
    /// coverage boundary names when a query comes back empty: <em>I hold no
    /// kind concept; my building knowledge is the structural block
    /// bindings</em>.
    /// </summary>
    public abstract string Describe();
}
#endif

/// <summary>"What is my name?" — every user-introduction the guest has named
/// over the session, in declaration order.</summary>
public sealed record NamePlan(SetExpr Set, bool Plural) : QueryPlan
{
    /// <summary>
    /// Plural plays no part in the label. A singular and a plural name query over the same set
    /// describe identically, while record equality still tells them apart.
    /// </summary>
    public override string Describe() => $"name({Set.Describe()})";
}

/// <summary>"What does X do?" / "What is X?" — what the agent holds about the
/// subject: the subject's own trace claims plus one ownership hop ("every
/// behavior of every part" — Law Three's two-hop ceiling).</summary>
///
/// <param name="Subject">The canonical claim-subject key ("rig/piston",
/// "thesis") — resolved with the same <c>ClaimSubject</c> the grounding layer
/// uses, so a query touches exactly the claims a grounded answer about the
/// same thing would cite.</param>
/// <param name="Display">The two-token prose the researcher named it by —
/// displayed in the composed answer's grammar frame instead of the silicon
/// identifier (which is shown only as the citation: the statement's register,
/// not collapsed).</param>
public sealed record DescribePlan(string Subject, string Display) : QueryPlan
{
    /// <summary>
    /// Only the canonical Subject key appears here, never Display. Two phrasings that resolve to
    /// the same subject therefore yield the same label.
    /// </summary>
    public override string Describe() => $"describe({Subject})";
}

/// <summary>"How many X" — the cardinality of a set retrieval.</summary>
public sealed record CountPlan(SetExpr Set) : QueryPlan
{
    /// <summary>
    /// Nests the set's own description, so the label is only as specific as SetExpr.Describe makes
    /// it.
    /// </summary>
    public override string Describe() => $"count({Set.Describe()})";
}

/// <summary>"Which X is tallest" — the claim-set extremization case closed
/// without amending Law Three: retrieve the set, read its declared
/// <c>height</c> trace claims, compose the argmax.</summary>
public sealed record ExtremePlan(SetExpr Set, string Property) : QueryPlan
{
    /// <summary>
    /// The property goes into the label verbatim. No check is made that the set holds claims for
    /// it.
    /// </summary>
    public override string Describe() => $"extreme({Set.Describe()}, {Property})";
}

/// <summary>
/// "What height is nearest to 120?" — the threshold-selection retrieval
/// shape: retrieve the set, take its extremal <paramref name="Property"/>
/// claims, select the one whose value is numerically closest to
/// <paramref name="Reference"/>.
///
/// <para>Closed here as a new headed conjunct: the set Sigma keeps
/// ranging over claims — the read-only Law Three invariant —
/// and the retrieved record is a claim retrieved. <c>nearest</c> is Sigma's
/// first quantitative selector: distance is a function Brabevex computes over
/// values the claim store declared, so its answer carries <c>Computed</c>
/// grammar warrant. It is deliberately NOT amending <c>extremize</c> — no
/// rule's warrant reaches across a new relation shape.</para>
/// </summary>
public sealed record NearestPlan(SetExpr Set, string Property, double Reference) : QueryPlan
{
    /// <summary>
    /// Formats Reference with the invariant culture so the label reads the same on every machine. A
    /// comma-decimal culture would otherwise print 120.5 as "120,5", and that comma would be
    /// mistaken for the separator between arguments. "0.###" keeps at most three decimals and drops
    /// trailing zeros: 120 gives "nearest(S, height, 120)", 0.12345 gives "0.123". Distinct
    /// references that agree to three places therefore share one label, so the label must not be
    /// used as a key that tells plans apart.
    /// </summary>
    public override string Describe() =>
        $"nearest({Set.Describe()}, {Property}, {Reference.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)})";
}

/// <summary>"Which/what records does X hold" — the ownership faces of the
/// subject: claims about what the subject holds (possesses/keeps),
/// descriptions its relators attribute to it, and the collection-member hop
/// through a receptacle the subject holds (its painting's writings).</summary>
///
/// <param name="Negated"><c>true</c> for the negative ownership query — the
/// identical retrieval shape (holds-retrieval), answered from the corpus's
/// contradiction declarations: held records that it ALSO states as not held
/// stand contradictory and are excluded; confident negative ownership claims
/// (<c>thesis did not keep quaternion-note</c>) are cited as their own
/// evidence. The negation pair is a declared relation in the source, never
/// an inference Brabevex makes.</param>
public sealed record HoldsPlan(string Subject, string Property, string Display, bool Negated = false, bool SubjectPlural = false) : QueryPlan
{
    /// <summary>
    /// The ", negated" suffix is the only place Negated appears in the label, so positive and
    /// negative ownership queries on the same subject and property stay distinguishable. Display
    /// and SubjectPlural are left out, so plans that differ only in wording or number share one
    /// label.
    /// </summary>
    public override string Describe() => $"holds({Subject}, {Property}{(Negated ? ", negated" : "")})";
}

/// <summary>"What must/should/may X" — the modal retrieval shape: answered
/// from the subject's own <c>modality</c> verdict claims (which the inductor
/// derives from <c>authority</c> — Fine's operator, narrowly extended to
/// catholic may/should/must/command). Retrieval first, always: a subject
/// with no modality claims gets the committed out-of-domain refusal, not a
/// general modal reasoner.</summary>
///
/// <param name="Asked">The force the question asks about. <c>Must</c>
/// subsumes any stronger claim; <c>May</c> is satisfied only by a
/// <c>may</c> claim (an agent the corpus names as May is not answered as
/// Must — the level is the statement's content).</param>
public sealed record ModalHoldsPlan(string Subject, string Property, Brabevex.Engine.Language.ModalForce Asked, string Display, bool SubjectPlural = false) : QueryPlan
{
    /// <summary>
    /// Asked is interpolated through its enum name, so renaming a ModalForce member changes every
    /// modal label that uses it.
    /// </summary>
    public override string Describe() => $"modal-holds({Subject}, {Property}, {Asked})";
}

/// <summary>"Is X <em>any</em> Y" — the non-universal existential
/// (Conjunction §XIII's stage-two decidable query), closed through the typed
/// headed conjunct: NOT as a quiet clause in the
/// safety-warranted <c>holds-retrieval</c> (which its anti-scope note holds
/// read-only about), but as its own rule whose headed backward conjunct
/// retrieves through the ground negation complement — Brabevex asks about what
/// it holds, not about the whole of what is true (PRIME DIRECTIVE).
/// <c>"is the dog any haunted"</c> → <c>[dog/rover]* is haunted [true]</c> +
/// <c>the dog is not any haunted</c> + <c>∴ QED</c>.</summary>
public sealed record FuzzyHoldsPlan(string Subject, string Property, string Display, bool SubjectPlural = false) : QueryPlan
{
    /// <summary>
    /// Unlike holds, this label carries no negation marker, because the shape has no Negated flag.
    /// Display and SubjectPlural are omitted here as well.
    /// </summary>
    public override string Describe() => $"fuzzy-holds({Subject}, {Property})";
}
