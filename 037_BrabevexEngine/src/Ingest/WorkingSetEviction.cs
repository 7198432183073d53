using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Drops the in-memory working set (vocab / articles / N-gram counts) of an
/// <c>EncryptedTier2Store</c> after a final distillation pass, so a host does not keep a
/// full corpus's worth of working data resident after an ingest. The N-gram counts are
/// brought up to date with <see cref="Brabevex.Engine.Substrate.NgramOracle.FoldNew"/> before
/// the distill runs.
///
/// Activation is controlled by the <see cref="EnvFlag"/> environment variable: the library
/// default evicts only when the flag is explicitly set, while the interactive host default
/// evicts unless the flag explicitly disables it.
/// </summary>
public static class WorkingSetEviction
{
    /// <summary>
    /// Read afresh on every call, so a change to the environment takes effect at once without a
    /// restart.
    /// </summary>
    public const string EnvFlag = "BRABEVEX_EPHEMERAL_KNOWLEDGE";

    /// <summary>
    /// Library default: evict only when <c>BRABEVEX_EPHEMERAL_KNOWLEDGE</c> is explicitly set
    /// (grid runner, tests that inspect the raw store directly).
    /// </summary>
    public static bool IsEnabled()
    {
        // Unset or unknown values count as off.
        return IsTruthy(Environment.GetEnvironmentVariable(EnvFlag));
    }

    /// <summary>
    /// Host default for interactive <c>brabevex chat</c>: evict unless the operator explicitly
    /// disables the flag (<c>0</c> / <c>false</c> / <c>no</c> / <c>off</c>).
    /// </summary>
    public static bool IsHostDefaultEnabled()
    {
        // Unset or unknown values count as on; only an explicit false-like value turns it off.
        return !IsFalsey(Environment.GetEnvironmentVariable(EnvFlag));
    }

    /// <summary>
    /// Folds new articles into the N-gram counts, runs a sense distill, then drops the
    /// working set. The caller is responsible for having saved the substrate to its target
    /// state path beforehand (<c>Save</c> after the initial ingest). Returns the distill
    /// report for the caller's timing log.
    /// </summary>
    public static SenseDistiller.DistillReport Evict(EncryptedTier2Store store)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Folding has to happen before the distill and before the drop, or the new articles would
        // never reach the N-gram counts.
        store.Ngrams.FoldNew(store.Articles);
        // The distill reads the vocab and articles, so it has to run before DropWorkingSet
        // discards them; 4 is passed straight to the distiller.
        SenseDistiller.DistillReport report = SenseDistiller.Distill(store.Vocab, store.Articles, 4);
        // Anything not saved before this call is lost, since the working set is gone afterwards.
        store.DropWorkingSet();
        return report;
    }

    private static bool IsTruthy(string? value)
    {
        // "1" is compared exactly; the words are matched ignoring case, so "TRUE" and "On" count
        // but " true" with spaces does not.
        return value is not null &&
               (value is "1" ||
                value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsFalsey(string? value)
    {
        return value is not null &&
               (value is "0" ||
                value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("no", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("off", StringComparison.OrdinalIgnoreCase));
    }
}
