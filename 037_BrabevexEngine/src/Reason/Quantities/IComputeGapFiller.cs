namespace Brabevex.Engine.Reason.Quantities;

/// <summary>
/// Seam for attempting to compute the value of a <see cref="Quantity"/> that
/// was extracted from an assignment in the current problem state but has no
/// stored value. Wired by the host (Thinking) as closures over the
/// default working stores; Reason never reaches the substrate types directly.
///
/// Return null when the requested quantity cannot be derived from the
/// current entity's state (e.g. asking for eggs eaten before any action is
/// recorded, or a quantity whose only operand is itself the asked quantity).
/// </summary>
public interface IComputeGapFiller
{
    // `entities` is the ORDERED mention list: index 0 is the subject (first-NP),
    // index 1 is the second mention (the "of Y" operand for a rate/fraction/percent ask).
    Quantity? Compute(Dimension target, System.Collections.Generic.IReadOnlyList<string> entities);
}
