using System.Globalization;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Renders a number in the prover's output policy.
/// </summary>
public static class NumberRender
{
    /// <summary>
    /// Humanizes the value: an integer-valued double is shown unseparated when
    /// small ("2") and thousands-separated when large ("70,021"); a
    /// genuinely-fractional value keeps at most <paramref name="maxDecimals"/>
    /// decimals with trailing zeros trimmed. NaN/Infinity fall back to the
    /// invariant round-trip form.
    /// </summary>
    public static string Humanize(double n, int maxDecimals = 2)
    {
        if (double.IsNaN(n) || double.IsInfinity(n))
            return n.ToString(CultureInfo.InvariantCulture);

        // Values within 1e-9 of an integer count as integers, which absorbs floating-point noise
        // such as 2.0000000001 showing as "2".
        if (Math.Abs(n - Math.Round(n)) < 1e-9)
        {
            if (Math.Abs(Math.Round(n)) >= long.MaxValue)
                return Math.Round(n).ToString("#,0", CultureInfo.InvariantCulture);
            var i = (long)Math.Round(n);
            // Thousands separators start at 10000 in either sign, so 9999 stays "9999" and 70021
            // becomes "70,021".
            return Math.Abs(i) < 10000
                ? i.ToString(CultureInfo.InvariantCulture)
                : i.ToString("#,0", CultureInfo.InvariantCulture);
        }

        // A maxDecimals of zero or less gives no '#' places, so a fractional value is rounded to a
        // whole number.
        var decimals = new string('#', Math.Max(0, maxDecimals));
        return Math.Abs(n) >= 10000
            ? n.ToString("#,0." + decimals, CultureInfo.InvariantCulture)
            : n.ToString("0." + decimals, CultureInfo.InvariantCulture);
    }
}
