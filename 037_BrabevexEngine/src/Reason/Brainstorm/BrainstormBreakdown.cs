using TripleRelation = Brabevex.Engine.Substrate.TripleRelation;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>Typed per-perspective view: every advisor's relevant facts, attributed to its lens.</summary>
/// <param name="Subject">The surface being brainstormed.</param>
/// <param name="Panel">The braintrust name (Generalist, Investment, …).</param>
/// <param name="Perspectives">One entry per selected perspective, in selection order.</param>
public sealed record BrainstormBreakdown(string Subject, string Panel, IReadOnlyList<PerspectiveBriefing> Perspectives);

/// <summary>The knowledge one perspective holds about the subject.</summary>
/// <param name="Label">The perspective label (e.g., "bull", "bear", "skeptic").</param>
/// <param name="Points">Rendered fact clauses.</param>
/// <param name="Sources">Distinct source documents cited, in fact order.</param>
/// <param name="Note">Gap message when the perspective has no relevant point; null otherwise.</param>
public sealed record PerspectiveBriefing(
    string Label,
    IReadOnlyList<string> Points,
    IReadOnlyList<string> Sources,
    string? Note);

/// <summary>
/// Renders a <see cref="BrainstormBriefing"/> as English, composing paragraphs
/// from the brainstorm's facts.
/// </summary>
public static class BrainstormCompose
{
    /// <summary>
    /// Renders the brainstorm brief — agreements composed topically from the
    /// substrate, conflicts, and gaps — as English.
    /// </summary>
    public static string Compose(BrainstormContext ctx, BrainstormBriefing briefing, int agreementLimit = 6)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(briefing);

        var sb = new System.Text.StringBuilder();
        sb.Append("Brainstorm on \"").Append(briefing.Subject)
          .Append("\" — ").Append(briefing.BraintrustName).Append(" panel\n");

        sb.Append("\nWhat the advisors agree on\n");
        // Topical composition: sentences from the substrate's own facts about this
        // subject.
        var composed = ComposeFromFacts(ctx, briefing.Subject, agreementLimit, briefing.Agreements);
        // Prose composed from the facts takes priority; raw agreement clauses appear only when
        // composition yields nothing, and a placeholder appears only when there are no agreements
        // at all.
        if (composed.Count > 0)
        {
            foreach (var s in composed)
                sb.Append("   ").Append(s).Append('\n');
        }
        else if (briefing.Agreements.Count > 0)
        {
            foreach (var fact in briefing.Agreements)
                sb.Append("   • ").Append(BrainstormOrchestrator.SubjectClause(briefing.Subject, fact)).Append('\n');
        }
        else
        {
            sb.Append("   (not enough settled to foreground)\n");
        }

        sb.Append("\nWhere they disagree\n");
        // The placeholder and the loop together handle an empty list: the placeholder prints once
        // and the loop adds nothing.
        if (briefing.Contradictions.Count == 0)
            sb.Append("   (no direct conflicts surfaced)\n");
        foreach (var c in briefing.Contradictions)
        {
            sb.Append("   • ").Append(briefing.Subject)
              .Append(' ').Append(BrainstormOrchestrator.FactClause(c.A))
              .Append("  —  but also ").Append(BrainstormOrchestrator.FactClause(c.B))
              .Append("  (better supported: ").Append(BrainstormOrchestrator.FactClause(c.Stronger))
              .Append(")\n");
        }

        sb.Append("\nWhat I couldn't pin down\n");
        if (briefing.Gaps.Count == 0)
            sb.Append("   (every advisor had something to contribute)\n");
        foreach (var g in briefing.Gaps)
            sb.Append("   • ").Append(g.Message).Append('\n');

        return sb.ToString();
    }

    /// <summary>
    /// Compose a topical synthesis from facts about the subject and emit prose
    /// sentences through the event composer.
    /// </summary>
    /// <param name="ctx">The shared ontology → substrate context.</param>
    /// <param name="subject">The original query subject (for headword derivation and event framing).</param>
    /// <param name="limit">Maximum number of facts to incorporate.</param>
    /// <param name="facts">
    /// Optional facts to compose. When null or empty, the composer falls back to a
    /// substrate-wide headword scan. <paramref name="limit"/> caps how many are incorporated.
    /// </param>
    /// <returns>
    /// A list of sentences split by the language. Returns an empty list when
    /// no relevant facts exist or nothing was composed.
    /// </returns>
    public static IReadOnlyList<string> ComposeFromFacts(
        BrainstormContext ctx,
        string subject,
        int limit,
        IReadOnlyList<Brabevex.Engine.Substrate.GrammarTriples.Record>? facts = null)
    {
        // Supplied facts are used as given; only a null or empty list triggers the substrate scan
        // on the subject's last word. Bare fragments are dropped in either case.
        var picked =
            (facts != null && facts.Count > 0
                ? facts
                : Brabevex.Engine.Grammar.Generation.SubstrateSubjectComposer.Gather(
                    ctx.Grammar, HeadWord(subject), ctx.Language))
            .Where(r => !IsBareFragment(r))
            .ToList();
        if (picked.Count == 0)
            return Array.Empty<string>();

        // Only the first limit facts are kept, in their incoming order; for example 10 facts with
        // limit 4 compose from facts 0 to 3.
        var few = picked.Count > limit ? picked.Take(limit).ToList() : picked;

        var document = Brabevex.Engine.Grammar.Generation.SubstrateEventComposer.ComposeDocument(
            Brabevex.Engine.Ingest.BasePrimerGrammar.Value,
            subject,
            few,
            ctx.Language,
            null,
            "who",
            5,
            null,
            null,
            ctx.Vocab,
            ctx.Ngrams,
            null);

        // A blank composed document yields an empty list, which Compose treats the same as having
        // no facts.
        if (string.IsNullOrWhiteSpace(document))
            return Array.Empty<string>();

        return ctx.Language.SplitSentences(document).ToList();
    }

    /// <summary>Last space-delimited token of <paramref name="subject"/>.</summary>
    private static string HeadWord(string subject)
    {
        var parts = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A subject made only of spaces has no tokens and is returned unchanged.
        return parts.Length > 0 ? parts[^1] : subject;
    }

    /// <summary>
    /// True when a composed record is a bare word/phrase (`* REGARDING X`,
    /// `X AT?`) too elliptical to read as a sentence or to answer from.
    /// </summary>
    private static bool IsBareFragment(Brabevex.Engine.Substrate.GrammarTriples.Record r)
        => r.Relation is TripleRelation.About or TripleRelation.When
        && string.IsNullOrWhiteSpace(r.Obj?.Surface)
        && string.IsNullOrWhiteSpace(r.ModifiersJoined);
}

/// <summary>
/// Composes an ordered, attributed <see cref="BrainstormBreakdown"/>
/// from a <see cref="BrainstormContext"/> + selected perspectives.
/// </summary>
/// <remarks>
/// The composer walks <see cref="BrainstormSelection.Perspectives"/> in order,
/// composing each perspective's facts through
/// <see cref="BrainstormCompose.ComposeFromFacts"/> and
/// <see cref="BrainstormOrchestrator.SubjectClause"/>. Perspectives without points
/// carry the gap note from the briefing when one exists; otherwise a default
/// phrasing is used.
/// </remarks>
public static class BrainstormBreakdownBuilder
{
    /// <summary>
    /// Build the per-perspective breakdown.
    /// </summary>
    /// <param name="ctx">Loaded brainstorm context.</param>
    /// <param name="selection">Perspective selection drawing the panel.</param>
    /// <param name="briefing">Briefing produced from the same context+selection.</param>
    /// <param name="perspectiveLimit">Max facts composed per perspective.</param>
    /// <returns>One <see cref="PerspectiveBriefing"/> per selected perspective, in selection order.</returns>
    public static BrainstormBreakdown Build(
        BrainstormContext ctx,
        BrainstormSelection selection,
        BrainstormBriefing briefing,
        int perspectiveLimit = 4)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(briefing);

        // Index any existing gap notes so we can keep the briefing's per-perspective
        // gap phrasing instead of regenerating a near-duplicate.
        var gapNotes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in briefing.Gaps)
        {
            // A later gap with the same label overwrites an earlier one, so only the last message
            // per label is kept.
            gapNotes[g.Label] = g.Message;
        }

        var resolvedPerspectives = new List<PerspectiveBriefing>(selection.Perspectives.Count);

        foreach (var perspective in selection.Perspectives)
        {
            // Perspectives with no facts skip composition; passing an empty list would make
            // ComposeFromFacts fall back to a substrate-wide scan and attribute unrelated facts to
            // this perspective.
            var points = perspective.Facts.Count == 0
                ? new List<string>()
                : new List<string>(BrainstormCompose.ComposeFromFacts(ctx, selection.Subject, perspectiveLimit, perspective.Facts));

            // Per-perspective supplement: phrase the perspective's own typed
            // prepositional relations and merge them de-duplicated.
            var seen = new HashSet<string>(points, StringComparer.OrdinalIgnoreCase);
            foreach (var fact in perspective.Facts)
            {
                if (!IsTypedPrepositional(fact.Relation) || fact.Obj == null || string.IsNullOrWhiteSpace(fact.Obj.Surface))
                    continue;
                var clause = BrainstormOrchestrator.SubjectClause(selection.Subject, fact);
                if (seen.Add(clause))
                    points.Add(clause);
            }

            // Fallback: generic composer produced nothing for this perspective —
            // render the perspective's raw facts directly (deduped).
            if (points.Count == 0 && perspective.Facts.Count > 0)
            {
                foreach (var fact in perspective.Facts)
                {
                    if (fact.Obj == null || string.IsNullOrWhiteSpace(fact.Obj.Surface))
                        continue;
                    var clause = BrainstormOrchestrator.SubjectClause(selection.Subject, fact);
                    if (seen.Add(clause))
                        points.Add(clause);
                }
            }

            // Sources are listed in first-seen fact order; facts whose article is missing or has a
            // blank source are skipped.
            var sources = new List<string>();
            var sourceSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var fact in perspective.Facts)
            {
                var src = ctx.Articles.Get(fact.ArticleId)?.Source;
                if (string.IsNullOrWhiteSpace(src))
                    continue;
                if (sourceSeen.Add(src))
                    sources.Add(src);
            }

            string? note = null;
            // A note is set only when there are no points, so Note is null exactly when Points is
            // non-empty.
            if (points.Count == 0)
            {
                note = gapNotes.TryGetValue(perspective.Label, out var existing)
                    ? existing
                    : $"The {perspective.Label.ToLowerInvariant()} didn't find a clear point to make.";
            }

            resolvedPerspectives.Add(new PerspectiveBriefing(
                perspective.Label,
                points,
                sources,
                note));
        }

        return new BrainstormBreakdown(
            selection.Subject,
            selection.BraintrustName,
            resolvedPerspectives);
    }

    /// <summary>True for the typed prepositional relations the generic composer does not render as prose.</summary>
    private static bool IsTypedPrepositional(TripleRelation rel) => rel switch
    {
        TripleRelation.HonorStructure or TripleRelation.Beside or TripleRelation.Through
            or TripleRelation.In or TripleRelation.Above or TripleRelation.Below => true,
        _ => false,
    };
}
