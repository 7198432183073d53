/*
 * Renders the diagnose step's debug readback as plain text: a header with the subject and
 * gathered-fact count, then for each lens, in PerLens order, its covered count and its top facts.
 */
namespace Brabevex.Engine.Reason.Brainstorm;

using System.Text;
using Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>Diagnose-step debug readback: the facts gathered and, per lens, the strongest facts it covers.</summary>
public sealed record BrainstormReport(string Subject, int RecordsGathered,
    IReadOnlyList<SignalDump> Signals, IReadOnlyList<LensSelection> PerLens)
{
    public string Render()
    {
        var sb = new StringBuilder();
        sb.Append("Brainstorm diagnostics — \"").Append(Subject).Append("\": ").Append(RecordsGathered).Append(" facts gathered\n");
        foreach (var lens in PerLens)
        {
            sb.Append("\n• ").Append(lens.LensId).Append(" — covers ").Append(lens.Covered).Append(" fact(s)\n");
            // Strength is printed to two decimals with the invariant culture, so 0.5 prints as
            // "0.50" with a dot on any machine locale.
            foreach (var (r, strength) in lens.Top)
                sb.Append("    ").Append(strength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append("  ").Append(BrainstormDiagnostics.RenderFact(r)).Append('\n');
        }
        return sb.ToString();
    }
}
