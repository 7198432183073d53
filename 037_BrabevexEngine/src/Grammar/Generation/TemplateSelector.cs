using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Grammar.Generation;

// Picks, for a fact (role tag -> filler surface), the induced construction whose content-bearing
// slots the fact fully supplies, and renders it through ConstituentRealizer. A construction with a
// copula slot the fact leaves empty is skipped. Candidates are ranked by content slots covered, then
// fewest fact keys outside the content slots, then dotted fact keys the construction carries, then
// rule occurrences, then the lower type id.
public static class TemplateSelector
{
    public sealed record Selection(int Type, string Label, string Text, int Covered, int Dropped, int FunctionMatch, int Occurrences, IReadOnlyList<string> DroppedContentRoles);

    public static Selection? Select(InducedConstituentGrammar grammar, IReadOnlyDictionary<string, string> fact, Language.ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(fact);
        ArgumentNullException.ThrowIfNull(lang);
        Selection? best = null;
        foreach (var r in grammar.Rules)
        {
            var rt = r.Symbol;
            var content = new HashSet<string>(StringComparer.Ordinal);
            var all = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in grammar.LinearizeSlots(rt))
            {
                all.Add(s.Role);
                if (s.IsContent) content.Add(s.Role);
            }
            // A construction with no content slots would match any fact, so it is never a
            // candidate.
            if (content.Count == 0)
                continue;
            // A construction with a copula slot the fact supplies no value for is no match.
            var copMissing = false;
            foreach (var role in all)
                if (role.EndsWith(".cop", StringComparison.Ordinal) && !fact.ContainsKey(role)) copMissing = true;
            if (copMissing) continue;
            var everyContent = true;
            foreach (var role in content)
                if (!fact.ContainsKey(role))
                {
                    everyContent = false;
                    break;
                }
            if (!everyContent) continue;
            var covered = 0;
            var dropped = 0;
            foreach (var key in fact.Keys)
            {
                // Dropped counts every fact key outside the content slots, dotted keys included,
                // so copula and other function keys also count against a rule.
                if (!content.Contains(key)) dropped++;
                // FunctionMatch counts dotted fact keys this construction carries as slots;
                // undotted keys never add to it.
                if (key.Contains('.') && all.Contains(key)) covered++;
            }
            // Text stays empty while candidates are compared; only the winner is realized, after
            // the loop.
            var c = new Selection(rt, grammar.Label(rt), "", content.Count, dropped, covered, r.Occurrences, []);
            if (IsBetter(c, best))
                best = c with { DroppedContentRoles = DroppedContent(fact, content) };
        }
        if (best is null) return null;
        var text = ConstituentRealizer.Realize(grammar, best.Type, fact, lang);
        return best with { Text = text };
    }

    // Undotted fact keys that are not content roles of the chosen construction.
    private static IReadOnlyList<string> DroppedContent(IReadOnlyDictionary<string, string> fact, HashSet<string> contentRoles)
    {
        List<string>? dropped = null;
        foreach (var key in fact.Keys)
            if (!key.Contains('.') && !contentRoles.Contains(key))
                (dropped ??= []).Add(key);
        return dropped ?? (IReadOnlyList<string>)[];
    }

    public static Selection? Select(InducedConstituentGrammar grammar, string subject, string predicate, string? obj, Language.ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(predicate);
        // The three-argument form maps onto roles nsubj, root and obj; an empty or null object
        // leaves obj out, so constructions needing it are skipped.
        var fact = new Dictionary<string, string>(StringComparer.Ordinal) { ["nsubj"] = subject, ["root"] = predicate };
        if (!string.IsNullOrEmpty(obj))
            fact["obj"] = obj!;
        return Select(grammar, fact, lang);
    }

    private static bool IsBetter(Selection c, Selection? best)
    {
        if (best is null) return true;
        if (c.Covered != best.Covered) return c.Covered > best.Covered;
        if (c.Dropped != best.Dropped) return c.Dropped < best.Dropped;
        if (c.FunctionMatch != best.FunctionMatch) return c.FunctionMatch > best.FunctionMatch;
        if (c.Occurrences != best.Occurrences) return c.Occurrences > best.Occurrences;
        // Last tiebreak on the lower type id makes the result independent of rule enumeration
        // order.
        return c.Type < best.Type;
    }
}
