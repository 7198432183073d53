using System.Globalization;

namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// One immutable <b>blessed / current production</b> score record plus the
/// promote meta that binds it. Entries are built by
/// <see cref="CoreLogicBlessedScoreLedger.SetBlessed(CoreLogicScore, CoreLogicPromoteCandidateMeta, bool)"/>;
/// rollback restores <see cref="CoreLogicBlessedScoreLedger.PreviousSnapshot"/>
/// after <see cref="CoreLogicBlessedScoreLedger.SnapshotPrevious"/>.
/// <para>
/// <b>STILL LAB-ONLY:</b> ledger swap updates an in-memory record only — no
/// global production router swap, no bless head mutation, no JSON snapshot
/// writer.
/// </para>
/// </summary>
public sealed record CoreLogicBlessedScoreEntry(
    string EntryId,
    CoreLogicPromoteCandidateMeta Meta,
    CoreLogicScore Score)
{
    /// <summary>
    /// A score must belong to the same candidate id as its meta. The comparison is ordinal.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(EntryId);
        ArgumentNullException.ThrowIfNull(Meta);
        ArgumentNullException.ThrowIfNull(Score);
        Meta.Validate();
        if (!string.Equals(Score.CandidateId, Meta.CandidateId, StringComparison.Ordinal))
            throw new ArgumentException(
                $"Score candidate id '{Score.CandidateId}' does not match meta id '{Meta.CandidateId}'.",
                nameof(Score));
    }
}

/// <summary>Result of <see cref="CoreLogicBlessedScoreLedger.Rollback"/>.</summary>
public sealed record CoreLogicRollbackResult(
    bool RolledBack,
    string Status,
    CoreLogicBlessedScoreEntry? Restored,
    CoreLogicBlessedScoreEntry? Discarded,
    bool ProductionReplaced,
    string? Detail);

/// <summary>
/// Lab-only blessed-score snapshot store for decay + rollback:
/// <see cref="Current"/> vs <see cref="PreviousSnapshot"/>;
/// <see cref="Rollback"/> restores previous and refuses production swap.
/// </summary>
public sealed class CoreLogicBlessedScoreLedger
{
    public const string StatusRolledBack = "rolled_back";
    public const string StatusNothingToRollback = "nothing_to_rollback";

    private CoreLogicBlessedScoreEntry? _current;
    private CoreLogicBlessedScoreEntry? _previous;
    /// <summary>
    /// Incremented on every SetBlessed, including calls that throw in entry validation after the
    /// increment. Because of this, ids can skip numbers.
    /// </summary>
    private int _sequence;

    /// <summary>Current in-memory blessed/production score, if any.</summary>
    public CoreLogicBlessedScoreEntry? Current => _current;

    /// <summary>Previous blessed snapshot, if snapshotted or prior Set with snapshot.</summary>
    public CoreLogicBlessedScoreEntry? PreviousSnapshot => _previous;

    /// <summary>
    /// There is only one previous slot, so rollback is a single-level swap, not a history.
    /// </summary>
    public bool CanRollback => _previous is not null;

    /// <summary>
    /// Snapshot <see cref="Current"/> into <see cref="PreviousSnapshot"/> without
    /// replacing current. Throws if no current score exists.
    /// </summary>
    public CoreLogicBlessedScoreEntry SnapshotPrevious()
    {
        if (_current is null)
            throw new InvalidOperationException("Cannot snapshot previous: no current blessed score.");
        // Overwrites any earlier snapshot. Previous and current then reference the same entry
        // until the next set.
        _previous = _current;
        return _previous;
    }

    /// <summary>
    /// Set current blessed score + meta. When <paramref name="snapshotPrevious"/>
    /// is true and prior current exists, snapshots prior into previous first.
    /// </summary>
    public CoreLogicBlessedScoreEntry SetBlessed(
        CoreLogicScore score,
        CoreLogicPromoteCandidateMeta meta,
        bool snapshotPrevious = true)
    {
        // Validation runs before any state change, so a rejected call leaves both current and
        // previous untouched.
        ArgumentNullException.ThrowIfNull(score);
        ArgumentNullException.ThrowIfNull(meta);
        meta.Validate();
        if (!string.Equals(score.CandidateId, meta.CandidateId, StringComparison.Ordinal))
            throw new ArgumentException(
                $"Score candidate id '{score.CandidateId}' does not match meta id '{meta.CandidateId}'.",
                nameof(score));

        // With snapshotPrevious false, the old current is dropped and the existing previous is
        // kept.
        if (snapshotPrevious && _current is not null)
            _previous = _current;

        // The first entry is "blessed-1". Ids are unique only within this ledger instance.
        _sequence++;
        var entry = new CoreLogicBlessedScoreEntry(
            EntryId: "blessed-" + _sequence.ToString(CultureInfo.InvariantCulture),
            Meta: meta,
            Score: score);
        entry.Validate();
        _current = entry;
        return entry;
    }

    /// <summary>Convenience: build meta from loaded candidate then <see cref="SetBlessed(CoreLogicScore, CoreLogicPromoteCandidateMeta, bool)"/>.</summary>
    public CoreLogicBlessedScoreEntry SetBlessed(
        CoreLogicScore score,
        CoreLogicLoadedCandidate candidate,
        bool snapshotPrevious = true)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var meta = CoreLogicPromoteCandidateMeta.From(candidate);
        return SetBlessed(score, meta, snapshotPrevious);
    }

    /// <summary>
    /// Swap current blessed back to <see cref="PreviousSnapshot"/>; discarded
    /// current becomes the new snapshot slot. Requires prior snapshot/set-with-snapshot.
    /// Always reports no global production swap (LAB-ONLY).
    /// </summary>
    public CoreLogicRollbackResult Rollback()
    {
        // Reports failure through the result instead of throwing. ProductionReplaced is false on
        // every path.
        if (_previous is null)
            return new CoreLogicRollbackResult(
                RolledBack: false,
                Status: StatusNothingToRollback,
                Restored: null,
                Discarded: null,
                ProductionReplaced: false,
                Detail: "no previous blessed score snapshot to restore");

        // Previous and current swap places, so calling Rollback twice restores the original
        // current. If only a snapshot was ever taken, both slots may hold the same entry.
        var discarded = _current;
        var restored = _previous;
        _current = restored;
        _previous = discarded;

        // Router is intentionally not injected: rollback never touches production.
        CoreLogicProductionSwap.Refuse(restored.Meta.CandidateId, null);

        return new CoreLogicRollbackResult(
            RolledBack: true,
            Status: StatusRolledBack,
            Restored: restored,
            Discarded: discarded,
            ProductionReplaced: false,
            Detail: "restored previous blessed score snapshot");
    }
}
