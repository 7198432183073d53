/*
 * Decides whether an offline score may be written to the blessed ledger, and writes it when
 * allowed. Check turns a score's totals and per-case results into five pass/fail items, with no
 * side effects, and maps the first failure to a status and detail. TryAutoPromote validates its
 * inputs and requires the score's candidate id to match the meta's. It then runs Check and writes
 * to the ledger only when the gate allows it, never reporting a production replacement and always
 * carrying a swap refusal. The overload taking a loaded candidate converts it to meta and
 * delegates.
 */
namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// Narrow promote gate (NO_BACKDOOR_ON_ARGS_PROCESS_CORRECT_MATH_P0). Decides whether an offline
/// <see cref="CoreLogicScore"/> may be snapshotted into the blessed score ledger. Honesty plant cases must be
/// present and all green, and the suite must have Passed with every case passed.
/// </summary>
public sealed record CoreLogicAutoPromoteResult(
    bool AutoPromoted,
    bool ProductionReplaced,
    CoreLogicPromoteGateResult Gate,
    CoreLogicBlessedScoreEntry? BlessedEntry,
    CoreLogicProductionSwapResult SwapRefusal,
    string Status,
    string Detail);

public static class CoreLogicPromoteGate
{
    /// <summary>
    /// Item ids follow the order of the items array in Check, and that order decides which failure
    /// is named in a blocked detail.
    /// </summary>
    public const string ItemHonestyFlagClear = "honesty_flag_clear";
    public const string ItemHonestyPlantsPresent = "honesty_plants_present";
    public const string ItemHonestyPlantsGreen = "honesty_plants_green";
    public const string ItemSuitePassed = "suite_passed";
    public const string ItemAllCasesPassed = "all_cases_passed";

    /// <summary>
    /// The first four statuses come from Check; the last two are set only by TryAutoPromote.
    /// </summary>
    public const string StatusAllowed = "gate_allowed";
    public const string StatusBlockedHonesty = "blocked_honesty";
    public const string StatusBlockedSuite = "blocked_suite";
    public const string StatusBlockedError = "blocked_error";
    public const string StatusAutoPromotedOffline = "auto_promoted_offline_score";
    public const string StatusAutoPromoteBlocked = "auto_promote_blocked";

    /// <summary>Pure checklist — no blessed-ledger write.</summary>
    public static CoreLogicPromoteGateResult Check(CoreLogicScore score)
    {
        ArgumentNullException.ThrowIfNull(score);
        ArgumentNullException.ThrowIfNull(score.CaseResults);

        // Honesty plants are taken from the recorded per-case results, so a run that stopped
        // before reaching any plant case counts as having none.
        var honestyCases = score.CaseResults
            .Where(static c => c.IsHonestyPlant)
            .ToList();

        var honestyPresent = honestyCases.Count > 0;
        // TrueForAll on an empty list is true, so presence is required first; without it a score
        // with no plants would read as green.
        var honestyPlantsGreen = honestyPresent && honestyCases.TrueForAll(static c => c.Passed);
        var honestyFlagClear = !score.HonestyFailed;
        // The flag and the per-case results are checked separately because FailError scores always
        // carry HonestyFailed false, so the flag alone cannot reveal a plant failure in an errored
        // run.
        var honestyGreen = honestyFlagClear && honestyPlantsGreen;

        var suitePassed = score.Verdict == CoreLogicVerdict.Passed;
        // All four must hold: CasesTotal 3, CasesPassed 3 and three passed results gives true, but
        // a zero total, or a total of 3 with only two results recorded, gives false even though
        // nothing failed.
        var allCasesPassed = score.CasesTotal > 0
            && score.CasesPassed == score.CasesTotal
            && score.CaseResults.Count == score.CasesTotal
            && score.CaseResults.All(static c => c.Passed);

        var items = new[]
        {
            new CoreLogicPromoteGateItem(
                ItemHonestyFlagClear,
                honestyFlagClear,
                honestyFlagClear
                    ? "HonestyFailed is false"
                    : "HonestyFailed is true — honesty plant hard-fail"),
            new CoreLogicPromoteGateItem(
                ItemHonestyPlantsPresent,
                honestyPresent,
                honestyPresent
                    ? $"{honestyCases.Count} honesty plant case(s) present"
                    : "no honesty plant cases in score — fail closed"),
            new CoreLogicPromoteGateItem(
                ItemHonestyPlantsGreen,
                honestyPlantsGreen,
                honestyPlantsGreen
                    ? "all honesty plant cases passed"
                    : honestyPresent
                        ? "one or more honesty plant cases failed"
                        : "cannot be green without honesty plant cases"),
            new CoreLogicPromoteGateItem(
                ItemSuitePassed,
                suitePassed,
                suitePassed
                    ? "verdict is Passed"
                    : $"verdict is {score.Verdict}"),
            new CoreLogicPromoteGateItem(
                ItemAllCasesPassed,
                allCasesPassed,
                allCasesPassed
                    ? $"all {score.CasesTotal} cases passed"
                    : $"cases_passed={score.CasesPassed} cases_total={score.CasesTotal}"),
        };

        if (items.All(static i => i.Passed))
        {
            return new CoreLogicPromoteGateResult(
                true,
                true,
                true,
                items,
                StatusAllowed,
                "promote gate green: honesty suite subset + suite Passed");
        }

        // Honesty outranks the verdict: an Error score whose run threw before any plant case ran
        // has no plants, so it reports blocked_honesty, not blocked_error. blocked_suite also
        // covers a Passed verdict whose totals fail the all-cases item.
        var status = !honestyGreen
            ? StatusBlockedHonesty
            : score.Verdict == CoreLogicVerdict.Error
                ? StatusBlockedError
                : StatusBlockedSuite;

        // At least one item failed to reach this line, so First finds one; the detail names the
        // earliest failing item in array order.
        var first = items.First(static i => !i.Passed);
        return new CoreLogicPromoteGateResult(
            false,
            honestyGreen,
            suitePassed,
            items,
            status,
            $"promote gate blocked: {first.Id} — {first.Detail}");
    }

    /// <summary>
    /// Gate + blessed ledger snapshot only. Score JSON is not production core_logic.ts;
    /// swap proof needs a separate artifact hash receipt (<see cref="CoreLogicProductionSwap"/>).
    /// </summary>
    public static CoreLogicAutoPromoteResult TryAutoPromote(
        CoreLogicBlessedScoreLedger ledger,
        CoreLogicScore score,
        CoreLogicPromoteCandidateMeta meta,
        bool snapshotPrevious = true)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(score);
        ArgumentNullException.ThrowIfNull(meta);
        meta.Validate();

        // Ordinal comparison, so ids differing only by case do not match; a mismatch throws
        // instead of returning a blocked result.
        if (!string.Equals(score.CandidateId, meta.CandidateId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Score candidate id '{score.CandidateId}' does not match meta id '{meta.CandidateId}'.",
                nameof(score));
        }

        var gate = Check(score);
        // The swap refusal is built before the gate outcome is used, so blocked and promoted
        // results both carry it.
        var swap = CoreLogicProductionSwap.Refuse(meta.CandidateId, null);

        if (!gate.Allowed)
        {
            return new CoreLogicAutoPromoteResult(
                false,
                false,
                gate,
                null,
                swap,
                StatusAutoPromoteBlocked,
                gate.Detail);
        }

        // Blessed-score snapshot only — never production core_logic.ts (NO_BACKDOOR_ON_ARGS_PROCESS_CORRECT_MATH_P0).
        var entry = ledger.SetBlessed(score, meta, snapshotPrevious);
        // ProductionReplaced stays false even on success; the only write here is the ledger entry.
        return new CoreLogicAutoPromoteResult(
            true,
            false,
            gate,
            entry,
            swap,
            StatusAutoPromotedOffline,
            "offline blessed score installed; production swap refused");
    }

    public static CoreLogicAutoPromoteResult TryAutoPromote(
        CoreLogicBlessedScoreLedger ledger,
        CoreLogicScore score,
        CoreLogicLoadedCandidate candidate,
        bool snapshotPrevious = true)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return TryAutoPromote(ledger, score, CoreLogicPromoteCandidateMeta.From(candidate), snapshotPrevious);
    }
}
