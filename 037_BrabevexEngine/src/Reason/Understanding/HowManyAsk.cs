/*
 * Finds parts of a "how many" question in a dependency tree: the word that "many" attaches to, a
 * "many'" token with a one-character glued clitic, and a token whose "case" child is one of the
 * given prepositions. Each scan walks tokens from index 1 and returns the first match, or null
 * when none fits.
 */
using Brabevex.Engine.Grammar.DependencyParser;

namespace Brabevex.Engine.Reason.Understanding;

internal static class HowManyAsk
{
    public static int? Counted(DependencyTree t)
    {
        for (var i = 1; i <= t.Count; i++)
        {
            if (t.Surface(i) != "how") continue;
            var h = t.HeadOf(i);
            if (h < 1) continue;
            if (t.Surface(h) != "many") continue;
            if (t.HeadOf(h) < 1) continue;
            // "how" must hang off "many", and "many" must have a real head; that head's index is
            // returned.
            return t.HeadOf(h);
        }

        return null;
    }

    public static (int Token, string Scope)? GluedClitic(DependencyTree t)
    {
        for (var i = 1; i <= t.Count; i++)
        {
            if (t.Surface(i) != "how") continue;
            var h = t.HeadOf(i);
            if (h < 1) continue;
            var s = t.Surface(h);
            if (s == null) continue;
            if (!s.StartsWith("many'", StringComparison.Ordinal)) continue;
            if (s.Length != 6) continue; // exactly "many'" + 1-char scope
            // For "many'x" the scope is "x", the single character after the apostrophe.
            return (h, s[5..]);
        }

        return null;
    }

    public static int? CasedScope(DependencyTree t, int exclude, IReadOnlySet<string> preps)
    {
        for (var n = 1; n <= t.Count; n++)
        {
            // The excluded token can never be chosen as the cased scope.
            if (n == exclude) continue;
            var c = t.FirstChild(n, "case");
            if (c is not { } cv) continue;
            if (preps.Contains(t.Surface(cv)))
                return n;
        }

        return null;
    }

    public static int? CaseToken(DependencyTree t, int scope, IReadOnlySet<string> preps)
    {
        // Only direct "case" children of the scope are checked.
        foreach (var c in t.ChildrenWith(scope, "case"))
            if (preps.Contains(t.Surface(c))) return c;
        return null;
    }
}
