namespace Brabevex.Engine.Grammar.Induction;

/// <summary>
/// Container serialization and MULTI-CORPUS MERGE for the induced grammar.
/// Separated from the Sequitur algorithm (<see cref="ConstituentGrammarInducer"/>) because
/// serialization is a container concern, orthogonal to the induction algorithm.
///
/// <para><b>Merge semantics</b> — a composite is a <i>class</i> of "head + relation + child, on a
/// side". <b>Two rules are the same composite IFF their head and child canonically expand to the
/// same keys</b> (UPOS for a terminal; the canonical expansion for a composite), and their
/// relation and side match. The canonical form is COMPOSITIONAL — a composite's canonical
/// expansion is built from its head's expansion, its relation, its child's expansion and its
/// side. Identical composites ACCUMULATE (sum) Occurrences; genuinely new composites are added.
/// The count is a <i>distributional statistic</i>, so it may accumulate across corpora. UPOS tags
/// are interned by STRING, never by ID, so two corpora with different tag inventories merge
/// cleanly.</para>
///
/// <para><b>Determinism</b> — composites are visited in canonical (length, key) order and Id is
/// assigned in that order after the terminals.</para>
/// </summary>
public static class GrammarPersistence
{
    /// <summary>
    /// Joins the parts of a canonical key; a control character keeps relation and UPOS names from
    /// running into each other.
    /// </summary>
    private const char Sep = '\u0001';

    public static void Serialize(BinaryWriter writer, InducedConstituentGrammar grammar)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(grammar);
        // Record layout is labels, rules and then the two lengths, and Deserialize reads them back
        // in the same order. Reordering a write means changing the read to match.
        writer.Write(grammar.UposLabels.Count);
        foreach (string u in grammar.UposLabels) { writer.Write(u); }
        writer.Write(grammar.Rules.Count);
        foreach (ConstituentRule r in grammar.Rules)
        {
            writer.Write(r.Symbol);
            writer.Write(r.HeadType);
            writer.Write(r.Relation);
            writer.Write(r.ChildType);
            writer.Write(r.Offset);
            writer.Write(r.Occurrences);
        }
        writer.Write(grammar.InitialLength);
        writer.Write(grammar.FinalLength);
    }

    public static InducedConstituentGrammar Deserialize(BinaryReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Each count is checked for being negative before its loop runs. A count of zero gives an
        // empty list.
        int uc = reader.ReadInt32();
        if (uc < 0) { throw new InvalidDataException("Negative UPOS label count."); }
        var upos = new List<string>();
        for (int i = 0; i < uc; i++) { upos.Add(reader.ReadString()); }
        int rc = reader.ReadInt32();
        if (rc < 0) { throw new InvalidDataException("Negative rule count."); }
        var rules = new List<ConstituentRule>();
        for (int i = 0; i < rc; i++)
        {
            // The arguments are evaluated left to right, so the reads follow the Symbol, HeadType,
            // Relation, ChildType, Offset, Occurrences order that Serialize writes.
            rules.Add(new ConstituentRule(
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadString(),
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
        }
        int init = reader.ReadInt32();
        int fin = reader.ReadInt32();
        // This runs before construction because Label, Frame, Linearize and IsContentType follow
        // head and child links without a depth limit, and a cycle would never end.
        EnsureAcyclic(rules);
        return new InducedConstituentGrammar(upos, rules, init, fin);
    }

    /// <summary>Rejects rule sets in which a composite reaches itself through its head or child.</summary>
    private static void EnsureAcyclic(List<ConstituentRule> rules)
    {
        var bySymbol = new Dictionary<int, ConstituentRule>(rules.Count);
        foreach (ConstituentRule r in rules) { bySymbol[r.Symbol] = r; }
        // A type still marked false is on the current path, so reaching it again means a cycle. A
        // type marked true has been fully explored and is skipped.
        var state = new Dictionary<int, bool>(); // false = in progress, true = done
        var stack = new Stack<(int Type, int Next)>();
        foreach (int root in bySymbol.Keys)
        {
            if (state.ContainsKey(root)) { continue; }
            state[root] = false;
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                (int type, int next) = stack.Pop();
                // Next counts how many dependencies have been visited: 0 is the head, 1 is the
                // child, and 2 means both are done.
                if (next == 2) { state[type] = true; continue; }
                stack.Push((type, next + 1));
                ConstituentRule r = bySymbol[type];
                int dep = next == 0 ? r.HeadType : r.ChildType;
                // A type that no rule defines is a leaf (a terminal or a dangling id), so it
                // cannot close a cycle.
                if (!bySymbol.ContainsKey(dep)) { continue; }
                if (state.TryGetValue(dep, out bool done))
                {
                    if (!done) { throw new InvalidDataException("Cyclic rule in grammar."); }
                    continue;
                }
                state[dep] = false;
                stack.Push((dep, 0));
            }
        }
    }

    /// <summary>
    /// Merge two corpus-induced grammars. Rules that <b>canonically expand to the same key</b>
    /// (relation and side matching) are the SAME composite and ACCUMULATE Occurrences; genuinely
    /// new composites are added. UPOS by string; Id assigned canonically; lengths are summed.
    /// </summary>
    public static InducedConstituentGrammar Merge(InducedConstituentGrammar a, InducedConstituentGrammar b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // 1) Unify the UPOS inventory by string.
        var upos = new List<string>();
        var uposId = new Dictionary<string, int>(StringComparer.Ordinal);
        // Ids are handed out on first sight, so a's labels keep their positions and b's new labels
        // are appended after them. A duplicate string maps to the id it already has.
        int Term(string n) { if (!uposId.TryGetValue(n, out int i)) { i = upos.Count; uposId[n] = i; upos.Add(n); } return i; }
        foreach (string u in a.UposLabels) { Term(u); }
        foreach (string u in b.UposLabels) { Term(u); }

        // 2) Collect rules from both, accumulating Occurrences for identical canonical rules.
        var merged = new Dictionary<string, MergedRule>(StringComparer.Ordinal);
        Collect(a, merged);
        Collect(b, merged);

        // 3) Canonical id assignment: composites in (length, key) order after the terminals.
        var compositeId = new Dictionary<string, int>(StringComparer.Ordinal);
        int next = upos.Count;
        // Ordering by length first puts every key before the keys that contain it, because a
        // composite's key includes its head and child keys. As a result, composites get ids after
        // their parts.
        var ordered = merged.Keys.OrderBy(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).ToList();
        // Head and child keys that are plain UPOS strings resolve to terminal ids, and the rest
        // resolve to composite ids. Every key used here was already added by Collect, so the
        // lookup cannot miss.
        int IdOf(string key) => uposId.TryGetValue(key, out int t) ? t : compositeId[key];
        foreach (string key in ordered) { compositeId[key] = next++; }

        var rules = new List<ConstituentRule>(ordered.Count);
        foreach (string key in ordered)
        {
            MergedRule m = merged[key];
            rules.Add(new ConstituentRule(compositeId[key], IdOf(m.HeadKey), m.Relation, IdOf(m.ChildKey), m.Offset, m.Occurrences));
        }

        // The lengths are summed, so CompressionRatio becomes the combined ratio. For example,
        // 100→60 and 50→40 give 100/150.
        return new InducedConstituentGrammar(upos, rules,
            initialLength: a.InitialLength + b.InitialLength,
            finalLength: a.FinalLength + b.FinalLength);
    }

    private readonly record struct MergedRule(string HeadKey, string Relation, string ChildKey, int Offset, int Occurrences);

    private static void Collect(InducedConstituentGrammar g, Dictionary<string, MergedRule> into)
    {
        foreach (ConstituentRule r in g.Rules)
        {
            string head = CanonKey(g, r.HeadType);
            string child = CanonKey(g, r.ChildType);
            // Only the sign of Offset enters the key. When rules with different magnitudes merge,
            // the Offset from the first rule seen is kept.
            string side = r.Offset < 0 ? "L" : "R";
            string key = head + Sep + r.Relation + Sep + child + Sep + side;
            if (into.TryGetValue(key, out MergedRule old))
            {
                // Counts are added as plain int values with no overflow check.
                into[key] = old with { Occurrences = old.Occurrences + r.Occurrences };
            }
            else
            {
                into[key] = new MergedRule(head, r.Relation, child, r.Offset, r.Occurrences);
            }
        }
    }

    /// <summary>The canonical content expansion of a type: a UPOS leaf for a terminal; for a
    /// composite, its head's expansion, relation, child's expansion and side joined by the
    /// separator glyph (U+0001).</summary>
    private static string CanonKey(InducedConstituentGrammar g, int type)
    {
        if (g.IsTerminal(type))
        {
            // A type outside the label range collapses to "?", so different unresolvable parts can
            // end up sharing one key.
            return type >= 0 && type < g.UposLabels.Count ? g.UposLabels[type] : "?";
        }
        ConstituentRule? r = g.RuleFor(type);
        if (r is null) { return "?"; }
        string side = r.Offset < 0 ? "L" : "R";
        // The key expands recursively down to the UPOS leaves. This is what lets rules from
        // different grammars, with different ids, compare equal.
        return CanonKey(g, r.HeadType) + Sep + r.Relation + Sep + CanonKey(g, r.ChildType) + Sep + side;
    }
}
