using System.Text;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// The conductor of the symposium: it gathers every perspective's take on one subject, then selects a tight,
/// relevant set of facts per lens. It does not synthesize ideas or generate briefing prose beyond the
/// plain rendering in <see cref="RenderBriefing"/>.
/// </summary>
public static class BrainstormOrchestrator
{
    /// <summary>
    /// Gather a subject's diagnostics ONCE, then select, per perspective, the facts that perspective's lens
    /// weights. This is a pure selection over the same record set via <see cref="LensSignals"/>; nothing is
    /// stored. Facts are NEVER compared across perspectives.
    /// </summary>
    /// <param name="braintrust">The assembled lens panel — resolved by <see cref="LensLibrary.Resolve"/> to
    /// its lenses in panel order.</param>
    /// <param name="tracer">Optional selection trace; <c>null</c> records nothing.</param>
    public static BrainstormSelection Select(BrainstormContext ctx, string subject, Braintrust braintrust, int perLensLimit = 6, Brabevex.Engine.Tracing.Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentNullException.ThrowIfNull(braintrust);

        IReadOnlyList<Lens> lenses = LensLibrary.Resolve(braintrust);
        // The subject's diagnostics gathered ONCE — every perspective reads this same set.
        List<Record> gathered = BrainstormDiagnostics.Gather(ctx, subject);
        IReadOnlyList<LensSignals> signals = LensSignals.MaterializeAll(ctx, gathered);

        // A reverse-causal lens reads the cause-facts that run out to the subject — a different pull than the
        // subject's own diagnostics. Gather that ONCE only if some lens in the panel needs it.
        bool anyReverseCausal = false;
        foreach (Lens l in lenses)
        {
            // One reverse-causal lens is enough to pay for the second gather; otherwise both
            // reverse pools stay empty.
            anyReverseCausal |= l.GathersReverseCausal;
        }
        IReadOnlyList<Record> reverseGathered = Array.Empty<Record>();
        IReadOnlyList<LensSignals> reverseSignals = Array.Empty<LensSignals>();
        if (anyReverseCausal)
        {
            reverseGathered = BrainstormDiagnostics.GatherReverseCausal(ctx, subject);
            reverseSignals = LensSignals.MaterializeAll(ctx, reverseGathered);
        }

        // Convene is traced after gathering, so its line follows whatever the gather records and
        // comes before every consult line.
        TraceConvene(tracer, braintrust, subject);

        List<PerspectiveSelection> perspectives = new(lenses.Count);
        foreach (Lens lens in lenses)
        {
            TraceConsult(tracer, lens.DisplayLabel);

            // This lens's view: every gathered fact it weights, with its selection weight. The forward pool is
            // the subject's own diagnostics; a reverse-causal lens ALSO consults the reverse-causal facts. The
            // lens's SelectionPredicate decides both whether a fact is in its view and how much it's weighted.
            List<(Record Record, double Weight)> scored = new();
            for (int i = 0; i < gathered.Count; i++)
            {
                // signals[i] lines up with gathered[i] only because MaterializeAll returns one
                // signal per record in input order; the reverse pool relies on the same pairing.
                double w = lens.SelectionPredicate(signals[i]);
                // Zero or negative weight means the fact is outside this lens's view, so it is
                // never kept even as a filler.
                if (w > 0d)
                {
                    scored.Add((gathered[i], w));
                }
            }
            if (lens.GathersReverseCausal)
            {
                for (int i = 0; i < reverseGathered.Count; i++)
                {
                    double w = lens.SelectionPredicate(reverseSignals[i]);
                    if (w > 0d)
                    {
                        scored.Add((reverseGathered[i], w));
                    }
                }
            }
            // Most-weighted first.
            scored.Sort((a, b) => b.Weight.CompareTo(a.Weight));

            // Top-K most relevant facts in the lens's own frame.
            List<Record> top = new(Math.Min(perLensLimit, scored.Count));
            // Both bounds matter: a limit of zero or below yields an empty list, and fewer scored
            // facts than the limit yields all of them.
            for (int k = 0; k < scored.Count && k < perLensLimit; k++)
            {
                top.Add(scored[k].Record);
            }
            perspectives.Add(new PerspectiveSelection(lens.Id, lens.DisplayLabel, top));
        }

        // The count covers both pools even when only some lenses read the reverse pool, so a
        // subject with only reverse-causal facts still renders a briefing.
        return new BrainstormSelection(subject, braintrust.Name, gathered.Count + reverseGathered.Count, perspectives);
    }

    /// <summary>
    /// The on-demand auto-research variant: before the symposium speculates about a subject it knows thinly,
    /// <b>investigate</b> it first. The <see cref="PerspectiveDecomposer"/> turns the subject into focused
    /// inquiries per perspective; each is fed to the <see cref="IAutoResearcher"/>. A perspective that already
    /// holds enough on the subject (coverage ≥ <paramref name="coverageTarget"/>) is not researched. Only when
    /// some research added records does the orchestrator rebuild the derived indexes and distill once. The
    /// result is then selected and stamped with what each perspective researched.
    /// </summary>
    public static BrainstormSelection SelectWithResearch(BrainstormContext ctx, string subject, Braintrust braintrust, IAutoResearcher researcher, Brabevex.Engine.Reason.Thinking.ISubstrateMaintenance? maintenance, Brabevex.Engine.Tracing.Tracer tracer, int perLensLimit = 6, int coverageTarget = 3)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentNullException.ThrowIfNull(braintrust);
        ArgumentNullException.ThrowIfNull(researcher);
        ArgumentNullException.ThrowIfNull(tracer);

        IReadOnlyList<Lens> lenses = LensLibrary.Resolve(braintrust);
        IReadOnlyList<PerspectiveQuestion> queries = PerspectiveDecomposer.Decompose(ctx.Language, subject, braintrust);
        Dictionary<string, int> coverage = Coverage(ctx, subject, lenses);
        TraceConvene(tracer, braintrust, subject);

        // Drive the auto-research loop once per under-covered perspective. A perspective that is already
        // covered is recorded as not researched. Follow-up distillation is batched below.
        Dictionary<string, PerspectiveResearch> researched = new(StringComparer.Ordinal);
        bool anyEvidence = false;
        foreach (Lens lens in lenses)
        {
            TraceConsult(tracer, lens.DisplayLabel);
            // A lens missing from the coverage map reads as zero and is researched.
            coverage.TryGetValue(lens.Id, out int cov);
            // With a target of zero or below every perspective counts as covered and nothing is
            // researched.
            bool covered = cov >= coverageTarget;
            if (covered)
            {
                researched[lens.Id] = new PerspectiveResearch(Ran: false, QueriesIssued: 0, RecordsAdded: 0);
                continue;
            }

            int added = 0, issued = 0;
            foreach (PerspectiveQuestion q in queries)
            {
                // Questions are matched to lenses by ordinal id equality; a question whose id
                // matches no resolved lens is never issued.
                if (q.LensId != lens.Id)
                {
                    continue;
                }

                issued++;
                // The perspective's own question about the subject, attributed to this lens.
                added += researcher.Research(q.Query, "brainstorm:" + lens.Id, tracer);
            }
            // Ran is false when the decomposer produced no question for this lens, even though the
            // lens was under-covered; for example three questions for this lens give Ran true,
            // QueriesIssued 3.
            researched[lens.Id] = new PerspectiveResearch(Ran: issued > 0, QueriesIssued: issued, RecordsAdded: added);
            if (added > 0)
            {
                anyEvidence = true;
            }
        }

        // New research enlarges the graph the lenses read — rebuild the derived indexes, then distill the new
        // evidence once.
        if (anyEvidence && maintenance != null)
        {
            // Order matters: the entity store and n-gram oracle are rebuilt before senses are
            // distilled over the new evidence.
            maintenance.RebuildEntityStore();
            maintenance.RebuildNgramOracle();
            maintenance.DistillSenses();
        }

        // Select re-gathers from scratch, so records added by research are visible here. The
        // tracer is deliberately not passed, so convene and consult are not traced a second time.
        BrainstormSelection sel = Select(ctx, subject, braintrust, perLensLimit);
        List<PerspectiveSelection> stamped = new(sel.Perspectives.Count);
        foreach (PerspectiveSelection p in sel.Perspectives)
        {
            // Research is stamped by lens id, so a lens resolved in Select but absent from this
            // loop's map keeps Research null instead of failing.
            stamped.Add(researched.TryGetValue(p.LensId, out PerspectiveResearch? r)
                ? p with { Research = r }
                : p);
        }

        return sel with { Perspectives = stamped };
    }

    /// <summary>
    /// One convene line per panel — names the panel and the subject.
    /// </summary>
    private static void TraceConvene(Brabevex.Engine.Tracing.Tracer? tracer, Braintrust braintrust, string subject)
    {
        tracer?.Record(Brabevex.Engine.Tracing.TraceKind.Narration, $"convene panel=\"{braintrust.Name}\" subject=\"{subject}\"");
    }

    /// <summary>
    /// One consult line per perspective as it runs its lens.
    /// </summary>
    private static void TraceConsult(Brabevex.Engine.Tracing.Tracer? tracer, string label)
    {
        tracer?.Record(Brabevex.Engine.Tracing.TraceKind.Narration, "consult perspective=\"" + label + "\"");
    }

    /// <summary>
    /// How many gathered facts each lens's predicate matches. <see cref="SelectWithResearch"/> compares this
    /// count against its coverage target to decide whether a perspective is researched.
    /// </summary>
    private static Dictionary<string, int> Coverage(BrainstormContext ctx, string subject, IReadOnlyList<Lens> lenses)
    {
        // Coverage reads only the forward pool, so a reverse-causal lens's coverage ignores the
        // cause-facts it will later select from.
        List<Record> gathered = BrainstormDiagnostics.Gather(ctx, subject);
        IReadOnlyList<LensSignals> signals = LensSignals.MaterializeAll(ctx, gathered);

        Dictionary<string, int> coverage = new(StringComparer.Ordinal);
        foreach (Lens lens in lenses)
        {
            int n = 0;
            foreach (LensSignals s in signals)
            {
                if (lens.SelectionPredicate(s) > 0d)
                {
                    n++;
                }
            }
            coverage[lens.Id] = n;
        }
        return coverage;
    }

    /// <summary>
    /// Render a <see cref="BrainstormSelection"/> as the terminal briefing: "Brainstorm on …" then each
    /// perspective's top facts. With nothing gathered it says so plainly rather than inventing a symposium.
    /// </summary>
    public static string RenderBriefing(BrainstormSelection sel)
    {
        ArgumentNullException.ThrowIfNull(sel);
        StringBuilder sb = new();
        sb.Append("Brainstorm on \"").Append(sel.Subject).Append("\" — ").Append(sel.BraintrustName).Append(" panel\n");

        // An empty gather short-circuits before any perspective line, so empty perspectives are
        // shown as "(nothing stood out)" only when some other fact was gathered.
        if (sel.FactsConsidered == 0)
        {
            sb.Append("\nI don't know enough about \"").Append(sel.Subject).Append("\" yet to convene a panel.\n");
            return sb.ToString();
        }

        foreach (PerspectiveSelection persp in sel.Perspectives)
        {
            sb.Append("\n▸ ").Append(persp.Label).Append('\n');
            if (persp.Facts.Count == 0)
            {
                sb.Append("   (nothing stood out)\n");
                continue;
            }
            // Every bullet, in the perspective's own frame. A reverse edge of the subject is flipped by
            // SubjectClause so the bullet reads in the right direction.
            foreach (Record f in persp.Facts)
            {
                sb.Append("   • ").Append(SubjectClause(sel.Subject, f)).Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The clause for one fact about the subject. When <paramref name="r"/> is the subject's own REVERSE edge
    /// (its object mentions the subject and its subject does not), it reads "SUBJECT VERB subject" in the
    /// triple's order; every other shape composes as the subject followed by <see cref="FactClause"/>.
    /// </summary>
    public static string SubjectClause(string subject, Record r)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentNullException.ThrowIfNull(r);
        // Reverse edges keep the triple's order with the record's subject first; other shapes put
        // the subject first, e.g. "the museum is a building".
        return IsReverseOf(subject, r) ? $"{r.Subj.Surface} {r.Verb} {subject}" : subject + " " + FactClause(r);
    }

    /// <summary>True iff <paramref name="r"/> has an object that mentions the subject while its own subject
    /// does not — e.g. "the founder founded the museum" gathered under "the museum".</summary>
    private static bool IsReverseOf(string subject, Record r)
    {
        EntityRef? obj = r.Obj;
        if (obj is null)
        {
            return false;
        }
        // Matching is lower-cased, trimmed and ordinal, so "Museum" matches "the museum shop" but
        // a differently spelled or inflected form does not.
        string topic = subject.Trim().ToLowerInvariant();
        // A subject that trims to empty cannot mention anything; this guard also keeps Contains
        // from matching every surface.
        if (topic.Length == 0)
        {
            return false;
        }
        string subj = r.Subj.Surface.Trim().ToLowerInvariant();
        // Compare trimmed, lower-cased surfaces.
        return Mentions(obj.Surface.Trim().ToLowerInvariant(), topic) && !Mentions(subj, topic);
    }

    /// <summary>True when <paramref name="surface"/> is non-empty and <i>is</i> <paramref name="topic"/> or
    /// contains it as an ordinal substring.</summary>
    private static bool Mentions(string surface, string topic) =>
        surface.Length > 0 && (surface == topic || surface.Contains(topic, StringComparison.Ordinal));

    /// <summary>
    /// The fact clause for one triple, read after the subject: "is a X", "is not a X", "is X", "has X", the
    /// verb for intransitives, "is PREP X" for preposition relations, and "VERB X" otherwise. Modifiers, when
    /// present and the relation carries them, follow in parentheses.
    /// </summary>
    internal static string FactClause(Record r)
    {
        // A missing object renders as an empty string, so a relation with no object may read with
        // a trailing space.
        string obj = r.Obj?.Surface ?? string.Empty;
        // Stored modifiers are pipe-joined; for example "slowly|at night" renders as " (slowly, at
        // night)".
        string mods = r.ModifiersJoined.Length > 0 ? " (" + r.ModifiersJoined.Replace("|", ", ") + ")" : string.Empty;

        return r.Relation switch
        {
            TripleRelation.IsA    => "is a " + obj,
            TripleRelation.NotIsA => "is not a " + obj,
            TripleRelation.Attr   => "is " + obj,
            TripleRelation.AtLoc  => "is " + obj,
            TripleRelation.Has    => "has " + obj + mods,
            // the intransitive path carries its preposition / particle as a modifier
            TripleRelation.DidIntrans => r.Verb + mods,
            // preposition-derived relations surface their preposition as the verb form
            TripleRelation.About or TripleRelation.From or TripleRelation.With or
            TripleRelation.Against or TripleRelation.For or TripleRelation.When
                => "is " + TypedPreposition(r) + " " + obj + mods,
            _ => r.Verb + " " + obj + mods,
        };
    }

    /// <summary>The surface for a preposition relation: the triple's own verb when it has one, otherwise a
    /// fixed one-word particle per relation kind ("about"/"from"/…).</summary>
    private static string TypedPreposition(Record r) =>
        !string.IsNullOrWhiteSpace(r.Verb)
            ? r.Verb.Trim()
            : r.Relation switch
            {
                TripleRelation.About => "about",
                TripleRelation.From => "from",
                TripleRelation.With => "with",
                TripleRelation.Against => "against",
                TripleRelation.For => "for",
                TripleRelation.When => "in",
                _ => string.Empty,
            };
}
