/*
 * Orders and narrows issue sequences for list views. Sort picks one primary key from the requested
 * field and breaks ties by issue number in the same direction, returning a new list. Filter only
 * chains lazy Where clauses, so nothing is evaluated until the caller enumerates the result.
 */
using FenbeTix.Core.Enums;
using FenbeTix.Core.Models;

namespace FenbeTix.Core;

/// <summary>
/// Sort / filter helpers for issue lists.
/// Pure functions only — no I/O.
/// </summary>
public static class IssueListQuery
{
    /// <summary>
    /// Activity time used for sorting.
    /// Uses UpdatedUtc when set, else ClosedUtc, else CreatedUtc.
    /// </summary>
    public static DateTime ActivityUtc(Issue issue)
        => issue.UpdatedUtc ?? issue.ClosedUtc ?? issue.CreatedUtc;

    public static List<Issue> Sort(IEnumerable<Issue> source, IssueSortField field, bool descending)
    {
        // An unrecognised field falls back to newest activity first, ignoring the descending flag
        // for the primary key.
        IOrderedEnumerable<Issue> ordered = field switch
        {
            IssueSortField.Number => descending
                ? source.OrderByDescending(i => i.Number)
                : source.OrderBy(i => i.Number),
            IssueSortField.Created => descending
                ? source.OrderByDescending(i => i.CreatedUtc)
                : source.OrderBy(i => i.CreatedUtc),
            IssueSortField.Activity => descending
                ? source.OrderByDescending(ActivityUtc)
                : source.OrderBy(ActivityUtc),
            IssueSortField.Priority => descending
                ? source.OrderByDescending(i => i.Priority)
                : source.OrderBy(i => i.Priority),
            _ => source.OrderByDescending(ActivityUtc)
        };

        // Equal primary keys, such as two issues with the same priority, are ordered by number,
        // ascending or descending along with the primary key.
        ordered = descending
            ? ordered.ThenByDescending(i => i.Number)
            : ordered.ThenBy(i => i.Number);

        return [.. ordered];
    }

    public static IEnumerable<Issue> Filter(
        IEnumerable<Issue> source,
        WorkItemCategory? category = null,
        WorkItemPriority? priority = null)
    {
        if (category.HasValue)
            source = source.Where(i => i.Category == category.Value);
        if (priority.HasValue)
            source = source.Where(i => i.Priority == priority.Value);
        return source;
    }
}
