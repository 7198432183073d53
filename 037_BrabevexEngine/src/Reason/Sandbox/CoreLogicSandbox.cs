/*
 * Runs each case of a suite subset against a loaded candidate in order and folds the outcomes into
 * one score. Per-case outcomes accumulate in caseScores. A time overrun or an exception ends the
 * run early with an Error score holding only the cases reached; otherwise the pass count and
 * honesty flag choose between Rejected and Passed.
 */
using System.Diagnostics;

namespace Brabevex.Engine.Reason.Sandbox;

public sealed class CoreLogicSandbox : ICoreLogicSandbox
{
    public CoreLogicScore Evaluate(
        CoreLogicLoadedCandidate candidate,
        CoreLogicSuiteSubset suite,
        CoreLogicEvaluateOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(suite);
        suite.Validate();

        var sw = Stopwatch.StartNew();
        var caseScores = new List<CoreLogicCaseScore>(suite.Cases.Count);
        var passed = 0;
        var honestyFailed = false;
        string? honestyDetail = null;

        try
        {
            foreach (var c in suite.Cases)
            {
                // The budget is checked only before each case, so a slow case is not interrupted
                // and an overrun during the last case goes unreported.
                if (options?.MaxElapsedMs is { } max && sw.ElapsedMilliseconds > max)
                {
                    sw.Stop();
                    return CoreLogicScore.FailError(
                        candidate.Id,
                        suite.Id,
                        $"max elapsed exceeded ({max} ms)",
                        sw.ElapsedMilliseconds,
                        caseScores);
                }

                var ctx = new CoreLogicCaseContext(candidate, c.CaseId, c.Axis, c.IsHonestyPlant);
                CoreLogicCaseResult result;
                try
                {
                    // A null result counts as an ordinary failure, not an error.
                    result = c.Run(ctx) ?? new CoreLogicCaseResult(false, "case runner returned null");
                }
                catch (Exception ex)
                {
                    // The throwing case is recorded as failed, with the exception type name as its
                    // message, and the remaining cases are never run.
                    caseScores.Add(new CoreLogicCaseScore(c.CaseId, false, c.IsHonestyPlant, ex.GetType().Name));
                    sw.Stop();
                    return CoreLogicScore.FailError(
                        candidate.Id,
                        suite.Id,
                        "exception: " + ex.GetType().Name + " on case " + c.CaseId,
                        sw.ElapsedMilliseconds,
                        caseScores);
                }

                caseScores.Add(new CoreLogicCaseScore(c.CaseId, result.Passed, c.IsHonestyPlant, result.Message));
                if (result.Passed)
                {
                    passed++;
                }
                else
                {
                    if (c.IsHonestyPlant)
                    {
                        honestyFailed = true;
                        // ??= keeps the first failure's message, plant or not; a later plant
                        // failure still sets honestyFailed but leaves this message unchanged.
                        honestyDetail ??= "honesty plant failed: " + c.CaseId;
                    }
                    else
                    {
                        honestyDetail ??= "case failed: " + c.CaseId;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches throws that occur outside a case's own Run, such as from enumerating
            // suite.Cases.
            sw.Stop();
            return CoreLogicScore.FailError(candidate.Id, suite.Id, "exception: " + ex.GetType().Name, sw.ElapsedMilliseconds, caseScores);
        }

        sw.Stop();
        // Example: four cases with one non-plant failure gives passed 3 < 4, so the result is
        // Reject with honestyFailed false and detail "case failed: <id>".
        if (honestyFailed || passed < suite.Cases.Count)
        {
            return CoreLogicScore.Reject(
                candidate.Id,
                suite.Id,
                suite.Cases.Count,
                passed,
                honestyFailed,
                honestyDetail ?? "rejected",
                caseScores,
                sw.ElapsedMilliseconds);
        }

        return CoreLogicScore.Pass(candidate.Id, suite.Id, suite.Cases.Count, caseScores, sw.ElapsedMilliseconds);
    }
}
