/*
 * Decides whether an issue matches a free-text query by checking, in turn, an exact number match
 * and case-insensitive substrings of id, title, description, author, assignee name, labels,
 * category and priority names; the first hit returns true.
 */
using FenbeTix.Core.Enums;
using FenbeTix.Core.Models;

namespace FenbeTix.Core;

/// <summary>
/// Case-insensitive substring search across issue fields.
/// </summary>
public static class IssueSearch
{
    public static bool Matches(Issue issue, string query)
    {
        var q = query.Trim();
        // A blank or whitespace-only query matches every issue.
        if (q.Length == 0) return true;

        if (TryParseNumberQuery(q, out var num) && issue.Number == num)
            return true;

        if (!string.IsNullOrEmpty(issue.id) &&
            issue.id.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        if (issue.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        if (issue.Description is not null &&
            issue.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        if (issue.AuthorName.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        if (issue.Assignee?.Name is { } an &&
            an.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        if (issue.Labels.Any(l => l.Contains(q, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Category and priority are matched through their ToString names, so a partial name also
        // matches.
        if (issue.Category.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;
        if (issue.Priority.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    public static bool TryParseNumberQuery(string query, out int number)
    {
        number = 0;
        var t = query.Trim();
        if (t.StartsWith('#')) t = t[1..].Trim();
        // A leading # and any spaces after it are dropped, so "# 7" and "7" both parse; zero,
        // negatives and non-numbers give false.
        return int.TryParse(t, out number) && number > 0;
    }
}
