namespace Brabevex.Engine.Reason;

/// <summary>
/// Engine-owned queue of open questions.
/// </summary>
/// <remarks>
/// Creation is novelty-gated: identical pending questions are reconciled by
/// question text and bump novelty instead of accumulating duplicate idle work.
/// Count and selection hide resolved rows, and ties choose the earliest id.
/// </remarks>
public sealed class OpenQuestionQueue
{
    private readonly List<OpenQuestion> _items = new();
    private int _nextId = 1;

    /// <summary>Pending open-question count.</summary>
    public int Count => _items.Count(i => i.Status == OpenQuestionStatus.Open);

    /// <summary>True when no open questions are pending.</summary>
    public bool IsEmpty => Count == 0;

    /// <summary>All queued rows, including resolved rows.</summary>
    public IReadOnlyList<OpenQuestion> All => _items.ToList();

    /// <summary>Pending rows in creation order.</summary>
    public IReadOnlyList<OpenQuestion> OpenItems =>
        _items.Where(i => i.Status == OpenQuestionStatus.Open).ToList();

    /// <summary>Admits or reconciles an open question.</summary>
    /// <remarks>
    /// A pending row for the same question text is updated rather than
    /// duplicated: novelty increases, priority keeps its maximum, and non-empty
    /// source guidance replaces the prior guidance.
    /// </remarks>
    /// <exception cref="ArgumentException">A required text argument is blank.</exception>
    public OpenQuestion Enqueue(string question, string claimType, string sourceGuidance, int priority = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(question);
        ArgumentException.ThrowIfNullOrEmpty(claimType);
        ArgumentNullException.ThrowIfNull(sourceGuidance);

        var trimmedQuestion = question.Trim();

        for (int i = 0; i < _items.Count; i++)
        {
            var row = _items[i];
            // Only pending rows are reconciled; a resolved row with the same text leaves room for
            // a fresh row with a new id.
            if (row.Status != OpenQuestionStatus.Open) continue;
            if (!string.Equals(row.Question, trimmedQuestion, StringComparison.OrdinalIgnoreCase)) continue;

            // Records are immutable, so the updated copy must be written back into the list for
            // the change to stick.
            var updated = row with
            {
                Novelty = row.Novelty + 1,
                Priority = Math.Max(row.Priority, priority),
                SourceGuidance = sourceGuidance.Length > 0 ? sourceGuidance : row.SourceGuidance
            };
            _items[i] = updated;
            return updated;
        }

        // Ids rise by one per new row and are never reused, which is what makes the earliest-id
        // tie-break match creation order.
        var created = new OpenQuestion(
            _nextId++,
            trimmedQuestion,
            claimType.Trim(),
            sourceGuidance.Trim(),
            priority,
            Novelty: 0,
            OpenQuestionStatus.Open);
        _items.Add(created);
        return created;
    }

    /// <summary>
    /// Increases a pending row's novelty score.
    /// </summary>
    /// <returns><c>true</c> when an open row with the id exists and is updated.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> is less than one.</exception>
    public bool BumpNovelty(int id, int amount = 1)
    {
        if (amount < 1) throw new ArgumentOutOfRangeException(nameof(amount));

        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id && _items[i].Status == OpenQuestionStatus.Open)
            {
                _items[i] = _items[i] with { Novelty = _items[i].Novelty + amount };
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the pending row with the highest combined priority and novelty.
    /// </summary>
    /// <remarks>Ties choose the earliest creation id.</remarks>
    public OpenQuestion? ServiceNext()
    {
        OpenQuestion? best = null;
        foreach (var row in _items)
        {
            if (row.Status != OpenQuestionStatus.Open) continue;
            // Rank is priority plus novelty; a row with priority 1 and novelty 2 (rank 3) beats
            // one with priority 2 and novelty 0.
            if (best is null || Rank(row) > Rank(best) || (Rank(row) == Rank(best) && row.Id < best.Id))
                best = row;
        }
        return best;
    }

    /// <summary>Marks a pending row resolved.</summary>
    /// <returns><c>true</c> when an open row with the id is resolved.</returns>
    public bool Resolve(int id)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id)
            {
                // Resolving an already-resolved id returns false and stays resolved; ids are
                // unique, so the search stops at the first match.
                if (_items[i].Status != OpenQuestionStatus.Open) return false;
                _items[i] = _items[i] with { Status = OpenQuestionStatus.Resolved };
                return true;
            }
        }
        return false;
    }

    private static int Rank(OpenQuestion q) => q.Priority + q.Novelty;

    /// <summary>
    /// PB_IDLE_994923743: on declining a user query gating on a
    /// missing fact, park the question for autonomous research
    /// AND annotate the user-visible decline prose so the USER
    /// sees the park. A user asking "what color is a rose" gets
    /// the decline followed by "I've noted that as an open
    /// question to look into when idle."
    ///
    /// <para>The method enqueues the question (via
    /// <see cref="Enqueue"/>) and returns the input
    /// <paramref name="declineProse"/> with an appended
    /// "noted as an open question" annotation. Idempotent
    /// against the engine's open-question queue: a duplicate
    /// enqueue collapses through <see cref="Enqueue"/>'s
    /// novelty gate, and prose that already carries the
    /// annotation is returned unchanged.</para>
    /// </summary>
    public static string ParkAndAnnotate(
        OpenQuestionQueue queue,
        string question,
        string claimType,
        string sourceGuidance,
        string declineProse,
        int priority = 1)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentException.ThrowIfNullOrEmpty(question);
        ArgumentException.ThrowIfNullOrEmpty(claimType);
        ArgumentNullException.ThrowIfNull(sourceGuidance);
        ArgumentNullException.ThrowIfNull(declineProse);

        // The question is enqueued even when the prose is already annotated, so a repeat still
        // raises novelty through the reconcile path.
        queue.Enqueue(question, claimType, sourceGuidance, priority);

        // Already-annotated caller — don't double-annotate. The
        // marker phrase is the engine's own canonical wording in
        // the open-question contract; idempotency holds.
        if (declineProse.Contains("open question", StringComparison.OrdinalIgnoreCase) ||
            declineProse.Contains("noted that", StringComparison.OrdinalIgnoreCase))
        {
            return declineProse;
        }

        var trimmed = declineProse.TrimEnd();
        // A final period is supplied only when missing, so the appended sentence never follows a
        // doubled or absent full stop.
        if (!trimmed.EndsWith(".", StringComparison.Ordinal))
            trimmed += ".";
        return trimmed + " I've noted that as an open question to look into when idle.";
    }
}
