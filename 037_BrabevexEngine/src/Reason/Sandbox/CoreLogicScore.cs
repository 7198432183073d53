/*
 * Records one sandbox run's verdict, totals, honesty flag and per-case results, built through
 * three factories that each fix the verdict.
 */
namespace Brabevex.Engine.Reason.Sandbox;

public enum CoreLogicVerdict
{
    Rejected,
    Passed,
    Error,
}

public sealed record CoreLogicCaseScore(
    string CaseId,
    bool Passed,
    bool IsHonestyPlant,
    string? Message);

public sealed record CoreLogicScore(
    string CandidateId,
    string SuiteId,
    int CasesTotal,
    int CasesPassed,
    bool HonestyFailed,
    CoreLogicVerdict Verdict,
    string Detail,
    IReadOnlyList<CoreLogicCaseScore> CaseResults,
    long ElapsedMs)
{
    public static CoreLogicScore Reject(
        string candidateId,
        string suiteId,
        int casesTotal,
        int casesPassed,
        bool honestyFailed,
        string detail,
        IReadOnlyList<CoreLogicCaseScore> caseResults,
        long elapsedMs) =>
        new(candidateId, suiteId, casesTotal, casesPassed, honestyFailed, CoreLogicVerdict.Rejected, detail, caseResults, elapsedMs);

    /// <summary>
    /// Pass sets CasesPassed equal to casesTotal and clears HonestyFailed without looking at
    /// caseResults.
    /// </summary>
    public static CoreLogicScore Pass(
        string candidateId,
        string suiteId,
        int casesTotal,
        IReadOnlyList<CoreLogicCaseScore> caseResults,
        long elapsedMs) =>
        new(candidateId, suiteId, casesTotal, casesTotal, false, CoreLogicVerdict.Passed, "passed", caseResults, elapsedMs);

    /// <summary>
    /// Totals come from the partial results: two results with one passed give CasesTotal 2 and
    /// CasesPassed 1, while null gives 0, 0 and an empty list. HonestyFailed is always false here.
    /// </summary>
    public static CoreLogicScore FailError(
        string candidateId,
        string suiteId,
        string detail,
        long elapsedMs,
        IReadOnlyList<CoreLogicCaseScore>? caseResults = null) =>
        new(
            candidateId,
            suiteId,
            caseResults?.Count ?? 0,
            caseResults?.Count(static c => c.Passed) ?? 0,
            false,
            CoreLogicVerdict.Error,
            detail,
            caseResults ?? Array.Empty<CoreLogicCaseScore>(),
            elapsedMs);
}
