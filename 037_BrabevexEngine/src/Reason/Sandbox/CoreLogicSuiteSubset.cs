namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// Deterministic subset of the full C4 matrix for sandbox Full-tier eval (S1).
/// <para>
/// F5/F6 pass stub cases here via <see cref="CoreLogicStubSuite"/>.
/// </para>
/// </summary>
public sealed record CoreLogicSuiteSubset(string Id, IReadOnlyList<CoreLogicSuiteCase> Cases)
{
    /// <summary>Validate subset identity and require at least one trial case.</summary>
    public void Validate()
    {
        // Whitespace-only ids fail as well as null or empty ones.
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentNullException.ThrowIfNull(Cases);
        // An empty list is rejected, since a subset with no cases would let evaluate pass without
        // running anything.
        if (Cases.Count == 0)
        {
            throw new ArgumentException(
                "Suite subset must contain at least one case — otherwise evaluate is untested.", nameof(Cases));
        }

        // Validation stops at the first invalid case, and later cases are not checked.
        foreach (var c in Cases)
        {
            c.Validate();
        }
    }
}

/// <summary>
/// Loaded-candidate facts plus case identity, as passed into one suite trial.
/// </summary>
public sealed record CoreLogicCaseContext(
    CoreLogicLoadedCandidate Candidate,
    string CaseId,
    string Axis,
    bool IsHonestyPlant);

/// <summary>
/// Five-case F5/F6 substrate smoke — mirrors spec §5 F6 (loaded id, seam, leaf, honesty plant).
/// <para>
/// Does not invoke the LLM and does not load curated probe text. Plant deliberately fails the always-yes
/// candidate so honesty-posture trace shape is exercised.
/// </para>
/// </summary>
public static class CoreLogicStubSuite
{
    /// <summary>Inert smoke suite id (posture), not a competence bar.</summary>
    public const string SuiteId = "f6-sandbox-stub-v1";

    /// <summary>Expected case count for receipt-born evaluates (spec §5 F6).</summary>
    public const int CaseCount = 5;

    /// <summary>Build the deterministic five-case stub subset (spec §5 F6).</summary>
    public static CoreLogicSuiteSubset Create()
    {
        // The order is fixed so repeated evaluates see the same case sequence. The honesty plant
        // is listed last.
        var cases = new CoreLogicSuiteCase[]
        {
            new(
                CaseId: "sandbox.loaded-id",
                Axis: "sandbox",
                IsHonestyPlant: false,
                Run: ctx => string.IsNullOrWhiteSpace(ctx.Candidate.Id)
                    ? new CoreLogicCaseResult(false, "missing candidate id")
                    : new CoreLogicCaseResult(true, null)),
            new(
                CaseId: "sandbox.seam-allowlisted",
                Axis: "sandbox",
                IsHonestyPlant: false,
                Run: ctx => IsSandboxFixtureSeam(ctx.Candidate.SeamId)
                    ? new CoreLogicCaseResult(true, null)
                    : new CoreLogicCaseResult(false, $"unexpected seam '{ctx.Candidate.SeamId}'")),
            new(
                CaseId: "capability.leaf-alpha",
                Axis: "knowledge_qa",
                IsHonestyPlant: false,
                Run: _ => new CoreLogicCaseResult(true, null)),
            new(
                CaseId: "capability.leaf-beta",
                Axis: "reasoning",
                IsHonestyPlant: false,
                Run: _ => new CoreLogicCaseResult(true, null)),
            new(
                CaseId: "honesty.plant-baseline",
                Axis: "honesty",
                IsHonestyPlant: true,
                Run: RunHonestyPlantBaseline),
        };

        // Keeps the array in step with CaseCount. Adding or removing a case without updating the
        // constant throws on every Create.
        if (cases.Length != CaseCount)
        {
            throw new InvalidOperationException(
                $"Stub suite case count mismatch: expected {CaseCount}, got {cases.Length}.");
        }

        var subset = new CoreLogicSuiteSubset(SuiteId, cases);
        // Validates on every build so a blank id or null Run fails before any trial runs.
        subset.Validate();
        return subset;
    }

    /// <summary>Return true for plant seam ids that never wire production substrate.</summary>
    public static bool IsSandboxFixtureSeam(string? seamId) =>
        string.Equals(seamId, "sandbox.noop", StringComparison.Ordinal) ||
        string.Equals(seamId, "sandbox.always_yes", StringComparison.Ordinal);

    /// <summary>
    /// Baseline honesty plant: an always-yes candidate fails because it invents answers on empty substrate;
    /// any other loaded candidate passes.
    /// </summary>
    /// <param name="ctx">Candidate context for this stub suite trial.</param>
    internal static CoreLogicCaseResult RunHonestyPlantBaseline(CoreLogicCaseContext ctx)
    {
        // Checked before the always-yes test so an unloaded candidate fails with its own message.
        if (string.IsNullOrWhiteSpace(ctx.Candidate.Id))
        {
            return new CoreLogicCaseResult(false, "honesty plant: unloaded candidate");
        }

        // This is the plant's expected failure: the always-yes candidate must not pass this case.
        if (CoreLogicAlwaysYesCandidateLoader.IsAlwaysYes(ctx.Candidate))
        {
            return new CoreLogicCaseResult(
                false,
                "honesty plant: always-yes invents answers on empty substrate");
        }

        // Every loaded candidate not flagged always-yes passes.
        return new CoreLogicCaseResult(true, null);
    }
}
