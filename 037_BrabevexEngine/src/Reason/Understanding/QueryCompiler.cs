using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.IntentIr;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>The machine question compiler: a question → the typed <see cref="QueryPlan"/> algebra. The intent IR lowers to
/// a plan directly (<see cref="IntentIrLowering"/>); the legacy composer remains reachable behind an environment flag.</summary>
public static class QueryCompiler
{
    /// <summary>The compiler A/B gate: <c>BRABEVEX_LEGACY_COMPILER=1</c> routes compilation back through the pre-IR composer
    /// (<see cref="IntentGeometry"/>). The A/B runs two processes with the environment variable, so the arms never race on
    /// a process-state field.</summary>
    public static bool UseLegacyCompiler =>
        Environment.GetEnvironmentVariable("BRABEVEX_LEGACY_COMPILER") is "1" or "true" or "TRUE";

    /// <summary>Compile a question — through the intent IR by default (<see cref="IntentIrBuilder"/> →
    /// <see cref="IntentIrLowering.ToQueryPlan"/>); the legacy composer when <see cref="UseLegacyCompiler"/> is set.</summary>
    public static QueryPlan? Compile(ILanguage lang, Func<string, bool> isKnownWord, string question)
    {
        // The null checks run before the flag is read, so both compilers reject the same null
        // inputs.
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(isKnownWord);
        ArgumentNullException.ThrowIfNull(question);
        // The flag is read from the environment on every call, so changing it mid-process switches
        // compilers for later calls.
        if (UseLegacyCompiler) return CompileLegacy(lang, isKnownWord, question);
        return IntentIrLowering.ToQueryPlan(IntentIrBuilder.Build(lang, isKnownWord, question));
    }

    /// <summary>The pre-IR machine compilation, composed by <see cref="IntentGeometry"/>. Public so experiment harnesses can
    /// compile the exact bootstrap composition.</summary>
    public static QueryPlan? CompileLegacy(ILanguage lang, Func<string, bool> isKnownWord, string question) =>
        IntentGeometry.ComposePlan(lang, isKnownWord, question);
}
