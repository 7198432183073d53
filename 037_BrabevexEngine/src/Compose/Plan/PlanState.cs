using Brabevex.Engine.Compose.Paragraph;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// A candidate's growing state during plan search (one hop of the
/// plan-search stage): its layout key, its sentences, its composed
/// lines, the sources and derived facts it used, and its plan counters.
/// </summary>
public sealed class PlanState
{
    /// <summary>Dedup key of the state's layout-determining decisions.</summary>
    public string Key { get; set; } = "";

    /// <summary>Sentences in slot order.</summary>
    public List<string> Sentences { get; } = new();

    /// <summary>Insight claims, in the order they were recorded.</summary>
    public List<InsightClaim> Claims { get; } = new();

    /// <summary>Composed lines parallel to the joined sentences.</summary>
    public List<ComposedLine> Lines { get; } = new();

    /// <summary>Source URLs the state's sentences drew on (in use order).</summary>
    public List<string> Sources { get; } = new();

    /// <summary>
    /// KG facts the state drew on, in use order.
    /// </summary>
    public List<string> Derived { get; } = new();

    /// <summary>URLs <see cref="Sources"/> already holds, for O(1) <see cref="AddSource"/> dedup.</summary>
    public HashSet<string> SeenSources { get; } = new(StringComparer.Ordinal);

    /// <summary>Sentences in the state.</summary>
    public int Total { get; set; }

    /// <summary>Grounded sentences emitted by the corpus or insight passes.</summary>
    public int Emitted { get; set; }

    /// <summary>Sentences the corpus pass could not ground and skipped.</summary>
    public int Skipped { get; set; }

    /// <summary>Bank templates the state's sentences drew on (visible accounting).</summary>
    public int BankTemplates { get; set; }

    /// <summary>
    /// Records an insight sentence together with the operands that justify it.
    /// </summary>
    public void AddInsight(string move, string sentence, params InsightOperand[] operands)
    {
        // Null checks come first so a rejected call leaves Sentences, Claims and Emitted
        // untouched; the three updates below must stay together so Claims stays in step with the
        // insight sentences.
        ArgumentNullException.ThrowIfNull(move);
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(operands);
        // Total is not incremented here, so a caller that needs Total to count insight sentences
        // must adjust it itself.
        Sentences.Add(sentence);
        Emitted++;
        Claims.Add(new InsightClaim(move, sentence, operands));
    }

    /// <summary>Records a source URL once, preserving first-use order.</summary>
    public bool AddSource(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // SeenSources is the only dedup guard for Sources; adding to Sources without going through
        // here would let the two drift apart.
        if (!SeenSources.Add(url))
        {
            // A repeat URL returns false and keeps its first-use position in Sources.
            return false;
        }

        Sources.Add(url);
        return true;
    }
}
