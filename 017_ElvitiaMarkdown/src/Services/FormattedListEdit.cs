namespace Elvitia.Markdown.Services;

/// <summary>
/// Decision helpers for list-item structural editing in
/// <see cref="Elvitia.Markdown.Pages.FormattedEditorPage"/>. Extracted because
/// they're pure functions of (selection state, item emptiness, modifier
/// keys), which lets unit tests pin the exact behavior of the
/// "Enter splits / on empty exits" and "Backspace lifts the last empty
/// item out of its list" fixes.
///
/// The DOM walk on the editor side finds the active list item; this class
/// only decides what to do once we know there is one.
/// </summary>
public static class FormattedListEdit
{
    /// <summary>
    /// True when an Enter keystroke at the current caret position should
    /// exit the surrounding list rather than insert a sibling and split.
    /// Conditions come straight off the issue: there must be nothing
    /// typed beyond a single collapsed caret, and the enclosing list
    /// item must be empty (no meaningful text). Shift+Enter is a soft
    /// break (a line break inside the item) and never triggers exit --
    /// otherwise multi-line list items would be impossible.
    /// </summary>
    public static bool ShouldExitOnEnter(bool collapsed, bool emptyItem, bool shift)
    {
        // Shift+Enter never exits, so a soft break can still be added inside an empty item.
        return collapsed && emptyItem && !shift;
    }

    /// <summary>
    /// True when a Backspace keystroke at the current caret position
    /// should lift the surrounding last empty list item out of its list
    /// rather than performing the default index-1 collapse. Mirrors what
    /// text editors do.
    /// </summary>
    public static bool ShouldLiftLastOnBackspace(
        bool collapsed, bool caretAtStart, bool isLastItem, bool shift)
    {
        // Every condition must hold: a collapsed caret at the very start of the last item, with
        // Shift not pressed.
        return collapsed && caretAtStart && isLastItem && !shift;
    }

    /// <summary>
    /// True when a list item ends a trailing cluster of empty items: an
    /// empty list item is a run-terminator only if the *next sibling of
    /// its containing list* is not itself a list item. When the
    /// containing list is the last block of its block-quote (no following
    /// sibling, or only a non-list block) the empty item doubles as a
    /// paragraph-split terminator and collectBlocks drops it.
    /// </summary>
    public static bool IsTrailingEmptyRun(bool followingSiblingIsListItem)
    {
        // Only the following sibling matters: when it is not a list item, the empty item ends the
        // run.
        return !followingSiblingIsListItem;
    }
}
