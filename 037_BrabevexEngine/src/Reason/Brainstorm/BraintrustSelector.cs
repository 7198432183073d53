namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// Resolves a <c>--braintrust</c> argument (or an equivalent selection key) to a
/// <see cref="Braintrust"/>: a named library roster first, falling back to the
/// derived roster when the name is <c>derived</c> (or the reserved <c>auto</c>
/// alias). Isolates name→roster resolution so the runner stays generic, the same
/// way <see cref="Lens"/>'s ReverseCausal filter isolates verb handling.
/// </summary>
public static class BraintrustSelector
{
    /// <summary>The CLI name that means "derive the roster from the subject."</summary>
    public const string DerivedName = "derived";

    /// <summary>
    /// Resolves <paramref name="name"/> against the library; returns the
    /// generalist roster when the name is neither a library braintrust nor a
    /// derived alias. The library lookup is case-insensitive (inherits
    /// <see cref="BrainstormBraintrusts.ByName"/>).
    /// </summary>
    public static Braintrust Resolve(string name, BrainstormContext ctx, string subject)
    {
        // Name is checked only for null here; an empty or blank name finds no library entry and no
        // alias, so it resolves to the generalist roster.
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        // The library is consulted first, so a library braintrust that is itself named "derived"
        // or "auto" would be returned instead of a derived roster.
        var library = BrainstormBraintrusts.ByName(name);
        if (library is not null)
            return library;

        if (string.Equals(name, DerivedName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "auto", StringComparison.OrdinalIgnoreCase))
        {
            // The derivation runs with the default pool and a minCoverage of 1; this path cannot
            // pass a stricter threshold.
            return BraintrustDeriver.Derive(ctx, subject);
        }

        // Unknown names never throw; they quietly fall back to the generalist roster.
        return BrainstormBraintrusts.Generalist;
    }
}
