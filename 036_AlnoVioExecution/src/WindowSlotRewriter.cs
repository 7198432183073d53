using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution;

/// <summary>
/// Replaces each window-function node with a slot beyond the input row so the window is computed there.
/// </summary>
public sealed class WindowSlotRewriter(int firstSlot) : BoundTreeRewriter
{
    private readonly List<BoundWindowFunction> _windows = [];

    /// <summary>
    /// The window functions moved out, in slot order.
    /// </summary>
    public IReadOnlyList<BoundWindowFunction> Windows => _windows;

    /// <inheritdoc/>
    public override BoundExpression Visit(BoundExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        if (expression is not BoundWindowFunction window)
        {
            return base.Visit(expression);
        }

        // Repeated window expressions each get their own slot. Slots are never shared.
        _windows.Add(window);
        // The window's own arguments are not visited. The n-th window found, counting from zero,
        // gets slot firstSlot + n; with firstSlot 4, the third gets slot 6.
        return new BoundSlotReference(window.Span, window.Type, firstSlot + _windows.Count - 1);
    }
}
