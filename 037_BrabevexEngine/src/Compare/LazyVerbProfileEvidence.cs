/*
 * Delays building the verb-keyed map until ByVerb is first read, then returns that same map on
 * every later read. The build runs once even when several threads read ByVerb at the same time.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Compare;

public sealed class LazyVerbProfileEvidence : IVerbProfileEvidence
{
    private readonly Lazy<IReadOnlyDictionary<string, HashSet<string>>> _lazy;

    public LazyVerbProfileEvidence(Func<IReadOnlyDictionary<string, HashSet<string>>> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        _lazy = new Lazy<IReadOnlyDictionary<string, HashSet<string>>>(
            build, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyDictionary<string, HashSet<string>> ByVerb => _lazy.Value;
}
