namespace Brabevex.Engine.Reason.Understanding;

/// <summary>Two-operand arithmetic operation between two quantities.</summary>
public enum ArithmeticOp
{
    /// <summary>
    /// Values are explicit, so any persisted number keeps its meaning if members are reordered.
    /// </summary>
    Subtract = 0,
    Add = 1
}
