using FenbeTix.Core;
using FenbeTix.Core.Enums;
using FenbeTix.Core.Models;

namespace FenbeTix.Tests.FenbeTixCore;

public class IssueTests
{
    /// <summary>
    /// The day argument sets CreatedUtc, so a smaller day means an earlier issue; the renumber test
    /// depends on this.
    /// </summary>
    private static Issue Make(int number, string id, int day, WorkItemPriority priority = WorkItemPriority.Low) =>
        new() { Number = number, id = id, Title = $"t{number}", Priority = priority, CreatedUtc = new DateTime(2024, 1, day) };

    [Fact]
    public void ReferencesAreParsedInOrderOnce()
    {
        // Numbers come back in the order first seen, with repeats dropped: "#12 … #7 … #12" gives
        // [12, 7].
        Assert.Equal([12, 7], IssueReferences.Parse("fixes #12, see #7 and #12"));
        // A reference must stand alone. A letter before it ("a#3"), a leading zero ("#03") or a
        // letter after it ("#3b") each yield nothing.
        Assert.Empty(IssueReferences.Parse("a#3 #03 #3b"));
    }

    [Fact]
    public void SortByPriorityBreaksTiesByNumber()
    {
        var issues = new[] { Make(1, "a", 1, WorkItemPriority.High), Make(2, "b", 2), Make(3, "c", 3, WorkItemPriority.High) };

        var sorted = IssueListQuery.Sort(issues, IssueSortField.Priority, descending: true);

        // Both High issues come first. Their tie is also broken in descending order, so 3 comes
        // before 1.
        Assert.Equal([3, 1, 2], sorted.Select(i => i.Number));
        // Filter keeps the input order (1, 3) and does not sort.
        Assert.Equal([1, 3], IssueListQuery.Filter(issues, priority: WorkItemPriority.High).Select(i => i.Number));
    }

    [Fact]
    public void SearchMatchesNumberAndAssignee()
    {
        var issue = Make(12, "x", 1);
        issue.Assignee = new WorkItemAssignee { Name = "Robin" };

        Assert.True(IssueSearch.Matches(issue, "#12"));
        Assert.True(IssueSearch.Matches(issue, "robin"));
        Assert.False(IssueSearch.Matches(issue, "#13"));
    }

    [Fact]
    public void RenumberKeepsEarliestOfEachDuplicate()
    {
        var issues = new[] { Make(5, "b", 2), Make(5, "a", 1), Make(5, "c", 3), Make(6, "d", 1) };

        // Of the three issues numbered 5, the one created earliest ("a", day 1) keeps its number.
        // The rest are returned in input order. Number 6 has no duplicate and is left out.
        Assert.Equal(["b", "c"], IssueNumbering.SelectRenumberTargets(issues).Select(i => i.id));
    }

    [Fact]
    public void CallerListRemoveRefusesUnknownAndAddSkipsDuplicates()
    {
        // Matching ignores case, so "bob" counts as skipped. The whitespace-only entry is dropped
        // without counting, so 3 inputs give 1 added and 1 skipped.
        var (next, added, skipped) = DispatchCallerListEdit.Add(["Bob"], ["bob", "Ann", " "]);
        Assert.Equal(["Bob", "Ann"], next);
        Assert.Equal((1, 1), (added, skipped));

        // Remove is all or nothing. One unknown name ("Zed") refuses the whole edit with a null
        // list, even though "ann" would have matched.
        var (list, error) = DispatchCallerListEdit.Remove(next, ["ann", "Zed"]);
        Assert.Null(list);
        Assert.Contains("Zed", error);
        Assert.False(DispatchCallerListEdit.IsArityValid("add", 0));
    }

    [Fact]
    public void CallerListWithNoGrantsYetTakesTheFirstCaller()
    {
        // A null list counts as empty: Add starts a new list from it, and Remove reports every
        // name as missing.
        var (next, added, _) = DispatchCallerListEdit.Add(null, ["Ann"]);
        Assert.Equal(["Ann"], next);
        Assert.Equal(1, added);
        Assert.Equal("Caller 'Ann' is not on the grant list.", DispatchCallerListEdit.Remove(null, ["Ann"]).Error);
    }

    [Fact]
    public void FlagLookingTextIsRefused()
    {
        // Surrounding whitespace is ignored, so " --verbose " is still refused. The second
        // argument names the field in the error.
        Assert.Throws<ArgumentException>(() => BareCliFlag.ThrowIfMatch(" --verbose ", "Title"));
        // A flag with an inline value ("--a=b") is not refused.
        BareCliFlag.ThrowIfMatch("--a=b");
        Assert.True(BareCliFlag.IsHelpFlag("/?"));
    }
}
