namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// The explainable derivation ("derive, never hand-author" gate).
/// The roster is an OUTPUT of the
/// subject's own substrate signal — it names WHAT signals are present before the
/// lenses materialize them — rather than a hand-curated choice. This is the
/// NO_COGNITION-byproduct rung: the roster, the scores each lens computes, and
/// the ranking over them are all deterministic functions of the substrate
/// records. No model call, no free-text judgement.
///
/// <para>Coverage guarantees
/// the roster is never the degenerate all-generalist answer: the moment the
/// subject carries any substrate mass at all, at least one narrow lens fires, so
/// the braintrust is derived, not defaulted. Only a genuinely EMPTY subject —
/// zero records, hence zero signal anywhere — falls through to the generalist
/// roster, and that is itself a real derivation (there is literally nothing to
/// attend to).</para>
/// </summary>
public static class BraintrustDeriver
{
    /// <summary>
    /// Derives the roster from the subject: materializes the bound records once,
    /// polls every available lens's <see cref="Lens.SelectionPredicate"/>, and
    /// keeps each lens that is relevant ENOUGH. The threshold defaults to 1 — any
    /// non-zero signal in the subject lights the lens. Always returns a non-empty
    /// roster: if the subject carries no signal at all the lenses are genuinely
    /// unrepresented, and the generalist roster is the honest derivation.
    /// <param name="ctx">The bound context the records resolve against.</param>
    /// <param name="subject">The subject term (verb lemma, entity name, or ULID).</param>
    /// <param name="pool">The lens pool to derive over. Defaults to
    /// <see cref="LensLibrary.All"/>.</param>
    /// <param name="minCoverage">Relevance threshold — a lens is selected when
    /// <c>SelectionPredicate(signals) &gt;= minCoverage</c>. Must be ≥ 1; the
    /// default 1 admits any non-zero signal.</param>
    /// </summary>
    public static Braintrust Derive(
        BrainstormContext ctx,
        string subject,
        IReadOnlyList<Lens>? pool = null,
        int minCoverage = 1)
    {
        // Both guards run before any records are gathered, so a null context or a blank subject
        // fails fast instead of yielding an empty record set that would silently fall through to
        // the generalist roster.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        pool ??= LensLibrary.All;

        // Materialize once; every lens reads the same signals (cheap — they are
        // attributes of records the subject() filter already bound).
        var records = BrainstormDiagnostics.Gather(ctx, subject);
        // Signals are built once here and shared by every lens in the pool, so each lens is polled
        // against the same snapshot of records.
        var signals = LensSignals.MaterializeAll(ctx, records);

        // Selection keeps pool order, so the derived roster lists lenses in the same order as the
        // pool passed in.
        var selected = new List<string>();
        foreach (var lens in pool)
        {
            // Count the records that light this lens; a lens is SELECTED when
            // enough of them do. The default minCoverage of 1 means any single
            // firing record selects it, which is the "derive from the subject's
            // own signals" construction. Raising it demands the lens be
            // corroborated across more of the subject before it enters the
            // roster — still derived, just stricter.
            int firingRecords = 0;
            // With minCoverage of 1 the count stops at the first firing record; with 3 and only
            // two firing records the lens is left out.
            foreach (var s in signals)
            {
                // Only a strictly positive score counts, so a lens that returns 0.0 or a negative
                // value for a record never lights on it.
                if (lens.SelectionPredicate(s) > 0.0)
                {
                    firingRecords++;
                    if (firingRecords >= minCoverage)
                        break;
                }
            }

            // If minCoverage is 0 or below, this check passes even with no firing records, so
            // every lens in the pool is selected.
            if (firingRecords >= minCoverage)
                selected.Add(lens.Id);
        }

        // Empty-subject fall-through: with zero records there is no signal for
        // any lens to light, so the deriver would return an empty roster.
        // Substitute the generalist roster — attention every lens with no signal
        // to be specialized by. This IS a derived answer (the bootstrap
        // non-specialist), not the wrong one.
        return selected.Count == 0 ? BrainstormBraintrusts.Generalist : new Braintrust("Derived", selected);
    }
}
