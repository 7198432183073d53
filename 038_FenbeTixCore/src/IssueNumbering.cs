/*
 * Finds issues to renumber: for each number shared by several issues, the earliest created one
 * keeps it, with ties broken by ordinal id, and the rest are returned oldest first.
 */
using FenbeTix.Core.Models;

namespace FenbeTix.Core;

public static class IssueNumbering
{
    public static List<Issue> SelectRenumberTargets(IEnumerable<Issue> issues)
    {
        return issues
            .GroupBy(i => i.Number)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g
                .OrderBy(i => i.CreatedUtc)
                .ThenBy(i => i.id, StringComparer.Ordinal)
                .Skip(1))
            .OrderBy(i => i.CreatedUtc)
            .ThenBy(i => i.id, StringComparer.Ordinal)
            .ToList();
    }
}
