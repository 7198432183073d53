namespace Brabevex.Engine.Grammar.Induction;

/// <summary>
/// Binary rewrite rule: Symbol: HeadType ⊗role ChildType.
/// Offset is the left/right hint: negative means the dependent precedes its head; otherwise it
/// follows.
/// </summary>
public sealed record ConstituentRule(
    int Symbol,
    int HeadType,
    string Relation,
    int ChildType,
    int Offset,
    int Occurrences)
{
    /// <summary>
    /// An Offset of zero counts as 'R', that is, following its head.
    /// </summary>
    public char Side => Offset < 0 ? 'L' : 'R';
}

/// <summary>
/// A realization slot: one terminal position in a composite's surface order, carrying its UPOS
/// (the content to be filled by lexical selection) and its grammatical <see cref="Role"/>
/// (a dotted path of dependency relations, e.g. <c>root.case</c>, which is how a function word
/// is identified WITHOUT lemmatizing it). No surface strings. <see cref="IsContent"/> splits
/// content (any UPOS outside the function set) from function (DET/ADP/AUX/PART/CCONJ/SCONJ/PUNCT →
/// rendered from a role tag, never reasoned over).
/// </summary>
public sealed record RealizationSlot(int TerminalType, string Upos, string Role, bool IsContent);

/// <summary>
/// An induced binary constituency grammar: UPOS terminals + Sequitur composites.
/// Preserves the original head-child direction for every composite.
/// </summary>
public sealed class InducedConstituentGrammar
{
    private readonly Dictionary<int, ConstituentRule> _bySymbol;

    public IReadOnlyList<string> UposLabels { get; }

    public IReadOnlyList<ConstituentRule> Rules { get; }

    public int InitialLength { get; }

    public int FinalLength { get; }

    internal InducedConstituentGrammar(
        IReadOnlyList<string> uposLabels,
        IReadOnlyList<ConstituentRule> rules,
        int initialLength,
        int finalLength)
    {
        UposLabels = uposLabels;
        Rules = rules;
        InitialLength = initialLength;
        FinalLength = finalLength;
        // If two rules share a Symbol, the later one wins the lookup, but both remain in Rules.
        _bySymbol = new Dictionary<int, ConstituentRule>(rules.Count);
        foreach (ConstituentRule r in rules)
        {
            _bySymbol[r.Symbol] = r;
        }
    }

    public static InducedConstituentGrammar FromRules(
        IReadOnlyList<string> uposLabels,
        IReadOnlyList<ConstituentRule> rules,
        int initialLength,
        int finalLength)
    {
        return new InducedConstituentGrammar(uposLabels, rules, initialLength, finalLength);
    }

    /// <summary>Types 0..N-1 are terminals; composites follow.</summary>
    public int TerminalCount => UposLabels.Count;

    /// <summary>
    /// The ranges are taken on trust: a rule whose Symbol falls inside the label range still counts
    /// as a terminal here, yet the lookups below would expand it.
    /// </summary>
    public bool IsTerminal(int type) => type >= 0 && type < UposLabels.Count;

    internal ConstituentRule? RuleFor(int type) => _bySymbol.TryGetValue(type, out ConstituentRule? r) ? r : null;

    /// <summary>
    /// An empty input gives a ratio of 1.0 instead of dividing by zero.
    /// </summary>
    public double CompressionRatio => InitialLength == 0 ? 1.0 : (double)FinalLength / InitialLength;

    // ─── Structural projections ───

    /// <summary>
    /// The flattened string label for a type. Composites list the relations they absorbed along
    /// the spine ("NOUN[obl:NOUN@L, det:DET@L]") — this flattens the derivation and is what loses
    /// recursion. Present for back-compat and display; the recursion-preserving projection is
    /// <see cref="Frame"/>.
    /// </summary>
    public string Label(int type)
    {
        if (IsTerminal(type))
        {
            // This range check always passes here, since IsTerminal has already checked it.
            return type >= 0 && type < UposLabels.Count ? UposLabels[type] : "?";
        }
        var absorbed = new List<string>();
        int baseType = Flatten(type, absorbed);
        // Flatten collects relations from the outermost one inward. Reversing puts the relation
        // nearest the base first.
        absorbed.Reverse();
        string baseLabel = IsTerminal(baseType) ? UposLabels[baseType] : "?";
        return absorbed.Count == 0
            ? baseLabel
            : $"{baseLabel}[{string.Join(", ", absorbed)}]";
    }

    /// <summary>
    /// The Frame label: the head's UPOS restricted by the SET of relations it carries along its
    /// spine — not a path. Unlike the flattened <see cref="Label"/>, the relation set is NOT
    /// path-dependent. E.g. an NP as a HEAD is the frame <c>NOUN{amod,det}</c> — a noun restricted
    /// by an adjective and a determiner.
    /// </summary>
    public string Frame(int type)
    {
        (string head, IReadOnlyCollection<string> restrictors) = BaseAndRelations(type);
        return restrictors.Count == 0 ? head : $"{head}{{{string.Join(",", restrictors)}}}";
    }

    /// <summary>
    /// The Frame as structured data: the head UPOS base plus its SET of restricting relations
    /// (no parenthetic rendering), so callers need not string-parse <see cref="Frame"/>.
    /// Relation/UPOS names only, no lexemes.
    /// </summary>
    public (string Base, IReadOnlyCollection<string> Restrictors) BaseAndRelations(int type)
    {
        if (IsTerminal(type))
        {
            return (type >= 0 && type < UposLabels.Count ? UposLabels[type] : "?", Array.Empty<string>());
        }
        var rels = new SortedSet<string>(StringComparer.Ordinal);
        int cur = type;
        // Only the head spine is followed: relations inside the children are left out, and
        // duplicate relations are merged by the set.
        while (_bySymbol.TryGetValue(cur, out ConstituentRule? r))
        {
            rels.Add(r.Relation);
            cur = r.HeadType;
        }
        // The base is "?" when the spine ends on an id that is neither a rule nor a terminal.
        return (IsTerminal(cur) ? UposLabels[cur] : "?", rels);
    }

    private int Flatten(int type, List<string> absorbed)
    {
        if (!_bySymbol.TryGetValue(type, out ConstituentRule? r))
        {
            return type;
        }
        // Label and Flatten recurse into each other through the child, so a deeply nested grammar
        // recurses just as deeply.
        absorbed.Add($"{r.Relation}:{Label(r.ChildType)}@{r.Side}");
        return Flatten(r.HeadType, absorbed);
    }

    /// <summary>
    /// The head-outward linearization for realization: terminal types in surface order recovered
    /// from the grammar's own offsets. The children along a composite's spine, together with the
    /// spine bottom at offset 0, are ordered by offset (then by type id) and expanded recursively.
    /// This class never carries surface strings.
    /// </summary>
    public IReadOnlyList<int> Linearize(int type)
    {
        var order = new List<int>();
        Emit(type, order);
        return order;
    }

    private void Emit(int type, List<int> order)
    {
        if (!_bySymbol.TryGetValue(type, out ConstituentRule? r))
        {
            order.Add(type); // a terminal is its own surface slot
            return;
        }
        var slots = new List<(int Child, int Offset)>();
        int cur = type;
        while (_bySymbol.TryGetValue(cur, out ConstituentRule? rule))
        {
            slots.Add((rule.ChildType, rule.Offset));
            cur = rule.HeadType;
        }
        // Offset 0 places the spine bottom after its negative-offset (preceding) children and
        // before its positive ones. Children with offset 0 are ordered against it by type id.
        slots.Add((cur, 0)); // the spine bottom (terminal or deeper composite)
        // Ties are broken by type id, so the same grammar always gives the same order.
        slots.Sort((x, y) => x.Offset != y.Offset ? x.Offset.CompareTo(y.Offset)
                  : x.Child.CompareTo(y.Child)); // offset, then type id (deterministic)
        foreach ((int child, _) in slots)
        {
            Emit(child, order);
        }
    }

    /// <summary>Function-word UPOS: every tag outside this set is CONTENT; these are FUNCTION
    /// words rendered from their <see cref="RealizationSlot.Role"/>.</summary>
    private static readonly HashSet<string> FunctionUpos = new(StringComparer.Ordinal)
        { "DET", "ADP", "AUX", "PART", "CCONJ", "SCONJ", "PUNCT" };

    /// <summary>
    /// The realization plan for a frame head with GRAMMATICAL ROLES: walk the tree from
    /// <paramref name="type"/> down to the TERMINALS, ordering the children of each composite by
    /// offset (the same order <see cref="Linearize"/> uses), and recording each terminal's role.
    /// The frame root has the role <c>root</c>; a content-bearing child gets its bare relation,
    /// any other child extends its parent's role with <c>.relation</c>.
    ///
    /// <para>WHY roles matter: a function word's identity IS its relation, not its lexeme —
    /// <c>case</c> under <c>obl:tmod</c> is a different function word from <c>case</c> under
    /// <c>obl</c>.</para>
    ///
    /// <para>Pure projection: NO surface strings.</para>
    /// </summary>
    public IReadOnlyList<RealizationSlot> LinearizeSlots(int type)
    {
        var slots = new List<RealizationSlot>();
        EmitSlots(type, "root", slots);
        return slots;
    }

    private void EmitSlots(int type, string role, List<RealizationSlot> slots)
    {
        if (!_bySymbol.TryGetValue(type, out ConstituentRule? r))
        {
            string upos = IsTerminal(type) ? UposLabels[type] : "?";
            slots.Add(new RealizationSlot(type, upos, role, IsContentUpos(upos)));
            return;
        }
        // Gather the spine with each child's role, then order children by offset
        // (then type id) and recurse.
        var sides = new List<(int Child, string Rel, int Offset)>();
        int cur = type;
        while (_bySymbol.TryGetValue(cur, out ConstituentRule? rule))
        {
            // Content-bearing children get the BARE relation as their role; function-word
            // children keep role.rel, which is the discriminative information.
            string childRole = IsContentType(rule.ChildType)
                ? rule.Relation   // content-bearing child: bare relation
                : role + "." + rule.Relation;  // function-word child: dotted path
            sides.Add((rule.ChildType, childRole, rule.Offset));
            cur = rule.HeadType;
        }
        // Sorting and the tie-breaker match Emit, which keeps slot order identical to Linearize.
        sides.Add((cur, role, 0)); // the spine bottom keeps this composite's role
        sides.Sort((x, y) => x.Offset != y.Offset ? x.Offset.CompareTo(y.Offset)
                  : x.Child.CompareTo(y.Child));
        foreach ((int child, string childRole, _) in sides)
        {
            EmitSlots(child, childRole, slots);
        }
    }

    /// <summary>
    /// Whether a type is content-bearing at its SPINE BOTTOM. A composite is reduced through its
    /// HEAD spine to a terminal; the type is content iff that terminal's UPOS is not a
    /// function-word UPOS.
    /// </summary>
    private bool IsContentType(int type)
    {
        int cur = type;
        while (_bySymbol.TryGetValue(cur, out ConstituentRule? r))
        {
            cur = r.HeadType;
        }
        // An unresolved id maps to "?", and since "?" is not in the function set, it counts as
        // content.
        return IsContentUpos(IsTerminal(cur) ? UposLabels[cur] : "?");
    }

    private static bool IsContentUpos(string upos) => !FunctionUpos.Contains(upos);
}
