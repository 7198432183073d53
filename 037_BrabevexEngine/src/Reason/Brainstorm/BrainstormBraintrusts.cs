/*
 * Declares four fixed panels, each a name with an ordered list of lens ids, and finds one of them
 * by name.
 */
namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>The named ordered list of lenses a brainstorm consults.</summary>
public static class BrainstormBraintrusts
{
    /// <summary>Generic everyday coverage.</summary>
    public static readonly Braintrust Generalist = new("Generalist", ["practitioner", "academic", "skeptic", "economist", "historian"]);

    /// <summary>Investment / market coverage.</summary>
    public static readonly Braintrust Investment = new("Investment", ["bull", "bear", "economist", "historian"]);

    /// <summary>Critical, fault-finding coverage.</summary>
    public static readonly Braintrust Critical = new("Critical", ["skeptic", "bear", "economist", "academic"]);

    /// <summary>Scientific / research coverage.</summary>
    public static readonly Braintrust Scientific = new("Scientific", ["statistician", "academic", "skeptic", "historian"]);

    /// <summary>
    /// This is the order ByName scans, so a panel left out of this list cannot be found by name.
    /// </summary>
    public static readonly IReadOnlyList<Braintrust> All = [Generalist, Investment, Critical, Scientific];

    public static Braintrust? ByName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        foreach (var b in All)
        {
            // The match is ordinal and ignores case, so "critical" returns Critical; if no panel
            // matches, the result is null rather than an exception.
            if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                return b;
        }

        return null;
    }
}
