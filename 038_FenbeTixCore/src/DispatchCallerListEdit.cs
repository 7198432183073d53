/*
 * Computes the next caller grant list for set, add and remove edits, comparing names after
 * trimming and ignoring case. Add and Remove both first rebuild the current list through
 * DistinctPreserve, which drops blank and repeated names while keeping first-seen order and
 * spelling. They then check each incoming name against a case-insensitive set built from that
 * list.
 */
namespace FenbeTix.Core;

/// <summary>
/// Normalizes manager grant-list edits for `repos set --authorized-callers`. `set` may clear to [];
/// add/remove must supply callers. Pure logic for FormatTests.
/// </summary>
public static class DispatchCallerListEdit
{
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    public static bool IsArityValid(string action, int callerCount)
    {
        // Zero callers pass only when action is exactly "set"; the comparison is case-sensitive,
        // so "Set" with no callers fails.
        if (callerCount > 0) return true;
        return action == "set";
    }

    public static (List<string> Next, int AddedCount, int SkippedDuplicates) Add(
        IEnumerable<string>? current,
        IEnumerable<string> toAdd)
    {
        var list = DistinctPreserve(current);
        var set = new HashSet<string>(list, NameComparer);
        var added = 0;
        var skipped = 0;

        foreach (var raw in toAdd)
        {
            var name = raw?.Trim() ?? "";
            if (name.Length == 0) continue;
            // A name already present under any casing counts as skipped; e.g. current [alice] plus
            // [ALICE, bob] gives [alice, bob], added 1, skipped 1.
            if (!set.Add(name)) { skipped++; continue; }
            list.Add(name);
            added++;
        }

        return (list, added, skipped);
    }

    public static (List<string>? NextOrNull, string? Error) Remove(
        IEnumerable<string>? current,
        IEnumerable<string> toRemove)
    {
        var list = DistinctPreserve(current);
        var set = new HashSet<string>(list, NameComparer);
        var removeSet = new HashSet<string>(NameComparer);

        foreach (var raw in toRemove)
        {
            var name = raw?.Trim() ?? "";
            if (name.Length == 0) continue;
            // Validation is all-or-nothing: the first unknown name returns an error with a null
            // list, even if earlier names were known.
            if (!set.Contains(name))
                return (null, $"Caller '{name}' is not on the grant list.");
            removeSet.Add(name);
        }

        if (removeSet.Count == 0)
            return (list, null);

        var next = list.Where(n => !removeSet.Contains(n)).ToList();
        return (next, null);
    }

    private static List<string> DistinctPreserve(IEnumerable<string>? current)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(NameComparer);
        // A null current list is treated as empty, since the parameter is declared nullable.
        foreach (var raw in current ?? Enumerable.Empty<string>())
        {
            var name = raw?.Trim() ?? "";
            if (name.Length == 0) continue;
            if (seen.Add(name)) list.Add(name);
        }
        return list;
    }
}
