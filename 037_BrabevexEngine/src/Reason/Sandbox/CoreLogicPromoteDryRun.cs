using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// <c>Core-logic promote dry-run</c> report for a manual core-logic promote. Text only
/// (<paramref name="ProductionReplaced"/> is always false). Error-triage classifier: no inference.
/// </summary>
public sealed record CoreLogicPromoteDryRunReport(
    string Mode,
    CoreLogicPromoteCandidateMeta Meta,
    CoreLogicScore Score,
    string Disposition,
    bool ProductionReplaced,
    CoreLogicProductionSwapResult SwapRefusal,
    CoreLogicPromoteGateResult Gate)
{
    /// <summary>Human-readable report text (same as <see cref="CoreLogicPromoteDryRun.Format"/>).</summary>
    public string FormatText() => CoreLogicPromoteDryRun.Format(this);
}

/// <summary>Result of writing the dry-run report to a path (no production replace).</summary>
public sealed record CoreLogicPromoteDryRunWriteResult(
    CoreLogicPromoteDryRunReport Report,
    string ReportText,
    string ReportPath,
    bool ProductionReplaced,
    CoreLogicProductionSwapResult SwapRefusal);

/// <summary>
/// Core-logic promote dry-run: reports what a manual promote WOULD decide without ever
/// replacing production. Error-triage classifier — no inference.
/// </summary>
public static class CoreLogicPromoteDryRun
{
    public const string Mode = "dry-run";
    public const string ProductionReplaceFalse = "production_replace=false";

    // Error-triage disposition (every candidate gets exactly one; none promote).
    public const string DispositionEligible = "eligible_for_manual_promote";
    public const string DispositionHoldRejected = "hold_rejected";
    public const string DispositionHoldError = "hold_error";

    // ------------------------------------------------------------------ build

    /// <summary>
    /// Build the dry-run report from a scored candidate. Always refuses the production swap;
    /// never writes production. The score's candidate id must match the metadata id.
    /// </summary>
    public static CoreLogicPromoteDryRunReport Build(CoreLogicScore score, CoreLogicLoadedCandidate candidate)
    {
        // The candidate overload checks only the candidate; the score is null-checked in the meta
        // overload it calls.
        ArgumentNullException.ThrowIfNull(candidate);
        return Build(score, CoreLogicPromoteCandidateMeta.From(candidate));
    }

    public static CoreLogicPromoteDryRunReport Build(CoreLogicScore score, CoreLogicPromoteCandidateMeta meta)
    {
        ArgumentNullException.ThrowIfNull(score);
        ArgumentNullException.ThrowIfNull(meta);
        // Runs before the id comparison, so invalid metadata fails here rather than reporting an
        // id mismatch.
        meta.Validate();
        // Ordinal comparison, so ids differing only in case or culture-equivalent characters are
        // treated as a mismatch and the build throws.
        if (!string.Equals(score.CandidateId, meta.CandidateId, StringComparison.Ordinal))
            throw new ArgumentException(
                $"Score candidate id '{score.CandidateId}' does not match meta id '{meta.CandidateId}'.",
                nameof(score));

        // The refusal is built before the gate runs and regardless of its outcome, so every report
        // carries a swap refusal, even an eligible one.
        var swap = CoreLogicProductionSwap.Refuse(meta.CandidateId);
        var gate = CoreLogicPromoteGate.Check(score);
        var disposition = DispositionOf(score, gate);

        // ProductionReplaced is set to false here and never from any input; the report has no path
        // that sets it to true.
        return new CoreLogicPromoteDryRunReport(
            Mode: Mode,
            Meta: meta,
            Score: score,
            Disposition: disposition,
            ProductionReplaced: false,
            SwapRefusal: swap,
            Gate: gate);
    }

    // ------------------------------------------------------------------ format

    public static string Format(CoreLogicPromoteDryRunReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var m = report.Meta;
        var s = report.Score;

        var sb = new StringBuilder(512);
        sb.AppendLine("# Core-logic promote dry-run");
        sb.Append("mode=").AppendLine(report.Mode);
        sb.AppendLine(ProductionReplaceFalse);
        sb.Append("candidate_id=").AppendLine(m.CandidateId);
        sb.Append("kind=").AppendLine(m.Kind.ToString());
        sb.Append("version=").AppendLine(m.Version);
        sb.Append("seam_id=").AppendLine(m.SeamId);
        // Optional metadata prints as an empty value rather than being omitted, so every report
        // has the same set of keys in the same order.
        sb.Append("payload_token=").AppendLine(m.PayloadToken ?? "");
        sb.Append("baseline_id=").AppendLine(m.BaselineId ?? "");
        sb.Append("suite_id=").AppendLine(s.SuiteId);
        sb.Append("verdict=").AppendLine(s.Verdict.ToString());
        // Invariant culture keeps the numbers free of locale group separators, e.g. 1234 prints as
        // "1234" rather than "1,234".
        sb.Append("cases_total=").AppendLine(s.CasesTotal.ToString(CultureInfo.InvariantCulture));
        sb.Append("cases_passed=").AppendLine(s.CasesPassed.ToString(CultureInfo.InvariantCulture));
        // Booleans are written as lowercase "true"/"false" rather than through bool.ToString,
        // which gives "True"/"False".
        sb.Append("honesty_failed=").AppendLine(s.HonestyFailed ? "true" : "false");
        sb.Append("elapsed_ms=").AppendLine(s.ElapsedMs.ToString(CultureInfo.InvariantCulture));
        sb.Append("detail=").AppendLine(s.Detail ?? "");
        sb.Append("disposition=").AppendLine(report.Disposition);
        sb.Append("gate_status=").AppendLine(report.Gate.Status);
        sb.Append("gate_allowed=").AppendLine(report.Gate.Allowed ? "true" : "false");
        sb.Append("gate_honesty_green=").AppendLine(report.Gate.HonestyGreen ? "true" : "false");
        sb.Append("gate_suite_passed=").AppendLine(report.Gate.SuitePassed ? "true" : "false");
        sb.Append("gate_blocks_auto_promote=").AppendLine(report.Gate.BlocksAutoPromote ? "true" : "false");
        sb.Append("gate_detail=").AppendLine(report.Gate.Detail);
        sb.Append("swap_status=").AppendLine(report.SwapRefusal.Status);
        sb.Append("swap_swapped=").AppendLine(report.SwapRefusal.Swapped ? "true" : "false");
        sb.Append("swap_reason=").AppendLine(report.SwapRefusal.Reason);

        sb.AppendLine();
        sb.AppendLine("## Promote gate checklist");
        foreach (var item in report.Gate.Checklist)
        {
            sb.Append("- [").Append(item.Passed ? "PASS" : "FAIL").Append("] ")
              .Append(item.Id).Append(" — ").AppendLine(item.Detail);
        }

        sb.AppendLine();
        sb.AppendLine("## Cases");
        foreach (var cr in s.CaseResults)
        {
            sb.Append("- [").Append(cr.Passed ? "PASS" : "FAIL").Append("] ")
              .Append(cr.CaseId)
              .Append(" honesty=").Append(cr.IsHonestyPlant ? "true" : "false");
            // The message is appended only when it has visible text, so a case line with a null or
            // whitespace message ends after the honesty flag.
            if (!string.IsNullOrWhiteSpace(cr.Message))
                sb.Append(" message=").Append(cr.Message);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>Build then format a candidate report from a scored candidate and metadata.</summary>
    public static string FormatReport(CoreLogicScore score, CoreLogicPromoteCandidateMeta meta) =>
        Format(Build(score, meta));

    /// <summary>Build then format from candidate storage coordinates.</summary>
    public static string FormatReport(CoreLogicScore score, CoreLogicLoadedCandidate candidate) =>
        Format(Build(score, candidate));

    /// <summary>Write the dry-run report to a path. Never touches production.</summary>
    public static CoreLogicPromoteDryRunWriteResult WriteReport(
        CoreLogicScore score,
        CoreLogicPromoteCandidateMeta meta,
        string reportPath)
    {
        // The path is checked before the report is built, so a blank path throws without any score
        // or metadata validation.
        ArgumentException.ThrowIfNullOrWhiteSpace(reportPath);
        var report = Build(score, meta);
        var text = Format(report);
        // GetDirectoryName gives null for a root path and an empty string for a bare file name; in
        // both cases the file is written relative to the current directory with no folder created.
        var dir = Path.GetDirectoryName(reportPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Overwrites any existing file at the path. The text returned in the result is exactly the
        // text written to the file.
        File.WriteAllText(reportPath, text);
        return new CoreLogicPromoteDryRunWriteResult(report, text, reportPath, ProductionReplaced: false, report.SwapRefusal);
    }

    public static CoreLogicPromoteDryRunWriteResult WriteReport(
        CoreLogicScore score,
        CoreLogicLoadedCandidate candidate,
        string reportPath)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return WriteReport(score, CoreLogicPromoteCandidateMeta.From(candidate), reportPath);
    }

    // ------------------------------------------------------------------ triage

    /// <summary>
    /// Error-triage disposition: exactly one of the three; none of them promote.
    /// Deterministic mapping from the score + promote gate — no inference.
    /// </summary>
    public static string DispositionOf(CoreLogicScore score, CoreLogicPromoteGateResult gate)
    {
        ArgumentNullException.ThrowIfNull(score);
        ArgumentNullException.ThrowIfNull(gate);

        // Clean pass under a satisfied gate → eligible for manual promote (still no auto-promote).
        if (gate.Allowed && score.Verdict == CoreLogicVerdict.Passed)
            return DispositionEligible;

        // Machinery error / blocked gate → hold_error.
        if (score.Verdict == CoreLogicVerdict.Error
            || string.Equals(gate.Status, "blocked_error", StringComparison.Ordinal))
            return DispositionHoldError;

        // Everything else → hold_rejected.
        return DispositionHoldRejected;
    }

    /// <summary>Disposition from a verdict alone (no gate) — same triage mapping.</summary>
    public static string DispositionOf(CoreLogicVerdict verdict) => verdict switch
    {
        CoreLogicVerdict.Passed => DispositionEligible,
        CoreLogicVerdict.Rejected => DispositionHoldRejected,
        CoreLogicVerdict.Error => DispositionHoldError,
        _ => DispositionHoldError,
    };
}
