using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The shared admission test for questions OWNED by the query algebra
/// (<see cref="QueryCompiler"/>): comparisons and arithmetic. A layer must not also answer
/// these through an older lane; the algebra is the arbiter. Carries no domain vocabulary, so
/// every layer shares one admission and cannot drift.
/// </summary>
public static class AlgebraOwnedAsk
{
    /// <summary>Whether <paramref name="question"/> is a comparison or arithmetic the algebra owns.</summary>
    public static bool IsComposition(ILanguage language, Func<string, bool> isKnownWord, string question)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(isKnownWord);
        ArgumentNullException.ThrowIfNull(question);
        // The decision is whatever plan shape the compiler produces; any other plan kind,
        // including a failed compile, reads as not owned.
        var plan = QueryCompiler.Compile(language, isKnownWord, question);
        // Only these two plan types count, so a new composition plan type must be added here to be
        // admitted.
        return plan is ArithmeticPlan or ComparePlan;
    }
}
