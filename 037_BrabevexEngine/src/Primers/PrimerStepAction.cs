/*
 * Byte-backed enums for a primer step's action and its status; the zero defaults are
 * FetchAndIngest and Passed.
 */
namespace Brabevex.Engine.Primers;

public enum PrimerStepAction : byte
{
    FetchAndIngest = 0,
    MineCompounds = 1,
    TestQuery = 2,
}

public enum PrimerStepStatus : byte
{
    Passed = 0,
    Failed = 1,
    SkippedIdempotent = 2,
    Errored = 3,
}
