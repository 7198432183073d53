using Brabevex.Engine.Grammar.DependencyParser;

namespace Brabevex.Engine.Grammar.Induction;

/// <summary>
/// Inducer over dependency STRUCTURE, not strings. A dependency forest is read as a
/// context-free derivation: node = category, head–dependent edge = syntactic combination.
///
/// <para>The induction step is <b>digram compression</b> over the forest — Re-Pair / BPE in
/// graph space. Count every (head type, dependency relation, child type, side) signature
/// in the corpus; the most frequent one becomes a rule, and every occurrence of it is
/// contracted into a single composite node. Repeat. A recurring constituent — the same
/// clause shape over and over — gets named; a phenomenon unique to one sentence stays raw.</para>
///
/// <para>Cascades even at rank-1: <c>DET N → NP</c> creates NP nodes that feed NP's own rule.</para>
/// </summary>
public static class DependencyConstituentInducer
{
    /// <summary>
    /// Induction settings. The defaults are min-occurrences 2, a cap of 4096 rules, and
    /// <c>punct</c> as the only relation that is never rewritten.
    /// </summary>
    /// <param name="MinOccurrences">A rule must occur at least this often to be created.</param>
    /// <param name="MaxRules">Hard cap on the number of rules induced.</param>
    /// <param name="IgnoreRelations">
    /// Relations never rewritten. When null, punctuation is ignored: it is prosody, not
    /// composition.
    /// </param>
    public sealed record Options(
        int MinOccurrences = 2,
        int MaxRules = 4096,
        IReadOnlyList<string>? IgnoreRelations = null)
    {
        private static readonly string[] DefaultIgnored = ["punct"];

        /// <summary>The relations that are always preserved, expanded to a non-null set.</summary>
        public IReadOnlyList<string> Ignored => IgnoreRelations ?? DefaultIgnored;
    }

    /// <summary>
    /// Induces a context-free constituency grammar from <paramref name="corpus"/> by digram
    /// compression over dependency forests.
    /// </summary>
    public static InducedConstituentGrammar Induce(
        IReadOnlyList<DependencyParse> corpus,
        Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(corpus);
        Options o = options ?? new Options();
        // Only MinOccurrences is checked. MaxRules at 0 or below makes the loop produce no rules.
        if (o.MinOccurrences < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                "MinOccurrences must be ≥ 2 — an edge seen once is not a recurring constituent.");
        }

        // --- Build normalized, tagged forests: every node already carries a category. ---
        var uposIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var uposLabels = new List<string>();
        int UposId(string tag)
        {
            if (!uposIds.TryGetValue(tag, out int id))
            {
                // Ids are dense and in first-seen order, so an id is also its position in
                // uposLabels.
                id = uposLabels.Count;
                uposIds[tag] = id;
                uposLabels.Add(tag);
            }
            return id;
        }

        var forests = new List<Node[]>(corpus.Count);
        int initialLength = 0;

        foreach (DependencyParse parse in corpus)
        {
            int n = parse.Tokens.Count;
            var nodes = new Node[n];
            for (int i = 0; i < n; i++)
            {
                nodes[i] = new Node
                {
                    Type = UposId(parse.Upos[i]),
                    Head = parse.Heads[i] == 0 ? -1 : parse.Heads[i] - 1,
                    Rel  = parse.Relations[i],
                };
            }
            for (int i = 0; i < n; i++)
            {
                if (nodes[i].Head >= 0)
                {
                    // Kids is built only after every node exists, because a head may come later in
                    // the sentence than its dependent.
                    nodes[nodes[i].Head].Kids.Add(i);
                }
            }

            forests.Add(nodes);
            // The uncompressed length is one symbol per token plus one per edge. For example, 3
            // tokens with 1 root give 3 + 2 = 5.
            initialLength += n + CountEdges(nodes);
        }

        // --- Digram compression, repeated until nothing clears the threshold. ---
        var ignored = new HashSet<string>(o.Ignored, StringComparer.Ordinal);
        var rules = new List<ConstituentRule>();
        // Rule symbols continue right after the UPOS ids, so one int space holds terminals and
        // composites without collisions.
        int nextSymbol = uposLabels.Count;

        while (rules.Count < o.MaxRules)
        {
            Edge best = MostFrequentEdge(forests, ignored);
            // Each contraction saves a node and an edge; a rule costs four symbols.
            if (best.Count < o.MinOccurrences || 4 - 2 * best.Count > 0)
            {
                break;
            }

            // The symbol is used up before contraction, so rule i always has symbol
            // uposLabels.Count + i.
            int symbol = nextSymbol++;
            // The offsets are collected only during induction. Apply passes none, and the stored
            // rule keeps a single median.
            var offsets = new List<int>();
            int applied = ContractSignature(
                forests, best.HeadType, best.Rel, best.ChildType, best.Sign, symbol, offsets);

            rules.Add(new ConstituentRule(
                Symbol:    symbol,
                HeadType:  best.HeadType,
                Relation:  best.Rel,
                ChildType: best.ChildType,
                Offset:    RepresentativeOffset(offsets, best.Sign),
                Occurrences: applied));
        }

        // The cost of the grammar itself is added, so a rule that saves little can still raise the
        // final length.
        int finalLength = rules.Count * 4 + ResidualLength(forests); // rule = (head,rel,child,offset)
        return new InducedConstituentGrammar(uposLabels, rules, initialLength, finalLength);
    }

    /// <summary>
    /// Re-parses <paramref name="corpus"/> with an induced constituency grammar — the
    /// same compression applied to a held-out forest, which is the test of whether the
    /// rules describe structure or just memorized the training sentences. Unlike
    /// <see cref="Induce"/>, this <b>applies every rule</b> regardless of the induction-time
    /// frequency threshold.
    /// </summary>
    public static AppliedResult Apply(
        InducedConstituentGrammar grammar,
        IReadOnlyList<DependencyParse> corpus,
        IReadOnlyList<string>? ignoreRelations = null)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(corpus);

        List<Node[]> forests = BuildAndApply(grammar, corpus, ignoreRelations,
            out int initialLength, out int contractible, out int contracted);

        return new AppliedResult(
            InitialLength:      initialLength,
            ResidualLength:     ResidualLength(forests),
            EdgesContracted:    contracted,
            EdgesContractible:  contractible);
    }

    /// <summary>
    /// Returns, per sentence, the type of the induced grammar's root node under the SAME
    /// rule-application that <see cref="Apply"/> uses (<see cref="BuildAndApply"/>), so the
    /// two cannot drift apart. The root is the first live node without a head.
    /// </summary>
    /// <returns>
    /// One entry per corpus sentence: the root category type id, or <c>-1</c> when the
    /// sentence has no live root (for example an empty sentence).
    /// </returns>
    public static IReadOnlyList<int> ApplyRootTypes(
        InducedConstituentGrammar grammar,
        IReadOnlyList<DependencyParse> corpus,
        IReadOnlyList<string>? ignoreRelations = null)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(corpus);

        List<Node[]> forests = BuildAndApply(grammar, corpus, ignoreRelations,
            out _, out _, out _);

        // Scanned once per forest, linear.
        int[] rootTypes = new int[forests.Count];
        for (int f = 0; f < forests.Count; f++)
        {
            // A forest with no live headless node, such as an empty sentence, keeps -1.
            rootTypes[f] = -1;
            Node[] nodes = forests[f];
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                // The first live root in index order wins when a parse has several.
                if (node.Alive && node.Head < 0)
                {
                    rootTypes[f] = node.Type;
                    break;
                }
            }
        }

        return rootTypes;
    }

    /// <summary>
    /// Rebuilds the forests from <paramref name="corpus"/> and applies every rule of
    /// <paramref name="grammar"/> in order. The shared start of <see cref="Apply"/> and
    /// <see cref="ApplyRootTypes"/>.
    /// </summary>
    private static List<Node[]> BuildAndApply(
        InducedConstituentGrammar grammar,
        IReadOnlyList<DependencyParse> corpus,
        IReadOnlyList<string>? ignoreRelations,
        out int initialLength,
        out int contractible,
        out int contracted)
    {
        // This mirrors the default in Options.Ignored. If one default changes, the other must
        // change with it for Apply to measure what Induce optimized.
        var ignored = new HashSet<string>(ignoreRelations ?? (IReadOnlyList<string>)["punct"], StringComparer.Ordinal);

        var uposTypes = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < grammar.UposLabels.Count; i++)
        {
            uposTypes[grammar.UposLabels[i]] = i;
        }

        // Rule symbols follow the terminal types, so an unseen UPOS gets a fresh type past both.
        int nextType = grammar.TerminalCount + grammar.Rules.Count;
        var forests = new List<Node[]>(corpus.Count);
        initialLength = 0;
        contractible = 0;

        foreach (DependencyParse parse in corpus)
        {
            int n = parse.Tokens.Count;
            var nodes = new Node[n];
            for (int i = 0; i < n; i++)
            {
                string upos = parse.Upos[i];
                if (!uposTypes.TryGetValue(upos, out int type))
                {
                    // Fresh types are numbered past every rule symbol, so no rule names them.
                    // Edges that touch them are counted as contractible but are never contracted.
                    type = nextType++;
                    uposTypes[upos] = type; // consistent within this parse and below
                }

                nodes[i] = new Node
                {
                    Type = type,
                    Head = parse.Heads[i] == 0 ? -1 : parse.Heads[i] - 1,
                    Rel  = parse.Relations[i],
                };
            }

            for (int i = 0; i < n; i++)
            {
                if (nodes[i].Head >= 0)
                {
                    nodes[nodes[i].Head].Kids.Add(i);
                }

                // The ignore test uses the base relation, so every subtype of an ignored relation
                // is left out too. Rules themselves match the full relation string, subtype
                // included.
                if (nodes[i].Head >= 0 && !ignored.Contains(BaseRel(nodes[i].Rel)))
                {
                    contractible++;
                }
            }

            forests.Add(nodes);
            initialLength += n + CountEdges(nodes);
        }

        contracted = 0;
        foreach (ConstituentRule rule in grammar.Rules)
        {
            contracted += ContractSignature(forests, rule.HeadType, rule.Relation, rule.ChildType,
                                            Math.Sign(rule.Offset), rule.Symbol);
        }

        return forests;
    }

    /// <summary>The compressed forest's length: one symbol per live node, plus an edge each.</summary>
    private static int ResidualLength(List<Node[]> forests)
    {
        int length = 0;
        foreach (Node[] nodes in forests)
        {
            foreach (Node node in nodes)
            {
                if (!node.Alive)
                {
                    continue;
                }

                length++;
                // An edge counts only while both ends are alive. Contraction moves the children of
                // a dissolved node to a live head, so their edges still count.
                if (node.Head >= 0 && nodes[node.Head].Alive)
                {
                    length++;
                }
            }
        }
        return length;
    }

    private static int CountEdges(Node[] nodes)
    {
        int count = 0;
        foreach (Node node in nodes)
        {
            if (node.Head >= 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The most frequent head–(relation)→(child) signature across the corpus. Deterministic:
    /// ties are broken by (head type, relation, child type, side) ordinally, so the same
    /// corpus always induces the same grammar — experiments must be reproducible.
    /// </summary>
    private static Edge MostFrequentEdge(List<Node[]> forests, HashSet<string> ignored)
    {
        var counts = new Dictionary<(int HeadType, string Rel, int ChildType, int Sign), int>();

        foreach (Node[] nodes in forests)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                Node child = nodes[i];
                // Edges under an ignored relation are never counted, so they never become rules.
                // Their endpoints can still change type through other edges.
                if (!child.Alive || child.Head < 0 || ignored.Contains(BaseRel(child.Rel)))
                {
                    continue;
                }

                Node head = nodes[child.Head];
                if (!head.Alive)
                {
                    continue;
                }

                // The side is just the direction: a child before its head gives -1, after it +1.
                // Distance is ignored, so "two to the left" and "one to the left" share a
                // signature.
                int sign = i < child.Head ? -1 : +1;
                (int, string, int, int) key = (head.Type, child.Rel, child.Type, sign);
                counts.TryGetValue(key, out int c);
                counts[key] = c + 1;
            }
        }

        int bestCount = 0;
        (int, string, int, int) best = (0, "", 0, 0);
        foreach (KeyValuePair<(int, string, int, int), int> kv in counts)
        {
            (int, string, int, int) key = kv.Key;
            int count = kv.Value;
            // Equal counts go to the ordinally smallest key. Dictionary enumeration order then
            // cannot change which rule is picked.
            if (count > bestCount || (count == bestCount && KeyLess(key, best)))
            {
                bestCount = count;
                best = key;
            }
        }

        return new Edge(best.Item1, best.Item2, best.Item3, best.Item4, bestCount);
    }

    private static bool KeyLess((int H, string R, int C, int S) x, (int H, string R, int C, int S) y)
    {
        if (x.H != y.H) return x.H < y.H;
        // Relations compare ordinally, the same as the HashSet and the Equals check in
        // contraction, so the result does not depend on culture.
        int cmp = string.CompareOrdinal(x.R, y.R);
        if (cmp != 0) return cmp < 0;
        if (x.C != y.C) return x.C < y.C;
        return x.S < y.S;
    }

    /// <summary>
    /// The representative child offset of a rule — the MEDIAN of the offsets it was
    /// observed at (upper median for even counts), falling back to the rule's own
    /// <paramref name="sign"/> when no contraction was tallied. The median snaps to an
    /// offset that was actually observed. Zero is never a legal offset, since a child is
    /// never its own head. The offsets are sorted before the pick.
    /// </summary>
    private static int RepresentativeOffset(List<int> offsets, int sign)
    {
        if (offsets.Count == 0)
        {
            return sign;
        }

        // The sort reorders the caller's list, which is built anew for each rule.
        offsets.Sort(); // median is undefined on unordered input
        // With count 4 the index is 2. For offsets [-3, -2, -1, -1] that picks -1.
        return offsets[offsets.Count / 2]; // upper middle for even counts
    }

    private static string BaseRel(string rel)
    {
        int colon = rel.IndexOf(':');
        // For example, "nmod:poss" becomes "nmod", and a relation without a colon is returned
        // unchanged.
        return colon < 0 ? rel : rel.Substring(0, colon);
    }

    /// <summary>
    /// Finds every parent→child edge with this exact signature and rewrites it:
    /// the head's type becomes the composite symbol, and the child dissolves — its own
    /// children are reparented onto the head, which is what makes the compression real.
    /// <para>
    /// The head's type changes too (now the <i>constituent's</i> category), so a
    /// second edge under that head within the same sweep must never contract. Both
    /// member indices of a contraction are marked and skipped thereafter.
    /// </para>
    /// <para>
    /// Contraction is by <b>signature</b> (a corpus-level rule) rather than Re-Pair's
    /// pair-at-a-time replacement: every occurrence of a signature shares ONE symbol and
    /// ONE rule.
    /// </para>
    /// </summary>
    /// <param name="offsets">
    /// When non-null, the offset <c>i - parent</c> of each applied contraction is recorded —
    /// one entry per contraction, in sweep order.
    /// </param>
    /// <returns>The number of contractions applied (each dissolves one child).</returns>
    private static int ContractSignature(
        List<Node[]> forests, int headType, string rel, int childType,
        int sign, int composite, List<int>? offsets = null)
    {
        int contracted = 0;

        foreach (Node[] nodes in forests)
        {
            // Marks last one sweep of one forest. A later rule may use the same nodes again.
            var mark = new bool[nodes.Length];

            for (int i = 0; i < nodes.Length; i++)
            {
                Node child = nodes[i];
                // A node marked as the head of an earlier contraction in this sweep already
                // carries the composite type. Skipping it as a child stops one sweep from chaining
                // contractions through it.
                if (!child.Alive || child.Head < 0 || mark[i])
                {
                    continue;
                }

                int h = child.Head;
                // A head already merged in this sweep has a changed type and must not absorb a
                // second child under the old signature.
                if (mark[h])
                {
                    continue; // the signature's head was already contracted in this sweep
                }

                Node head = nodes[h];
                if (!head.Alive || head.Type != headType || child.Type != childType)
                {
                    continue;
                }

                int s = i < h ? -1 : +1;
                if (s != sign || !string.Equals(child.Rel, rel, StringComparison.Ordinal))
                {
                    continue;
                }

                offsets?.Add(i - h);

                // Only the head's type changes here. Its index, Head and Rel stay the same, so its
                // own edge upward keeps its relation.
                head.Type = composite;
                // The dissolved child leaves the head's Kids before its children are added. The
                // head then keeps every dependent except the merged one.
                head.Kids.Remove(i);

                // Reparent grandchildren onto the head: this is what actually shortens the forest.
                foreach (int grandchild in child.Kids)
                {
                    // Grandchildren keep their own Rel, so their edges now hang from the composite
                    // node under the relation they had to the dissolved child.
                    nodes[grandchild].Head = h;
                    head.Kids.Add(grandchild);
                }

                child.Alive = false; // dissolved into the composite
                mark[i] = true;
                // Marking the head also stops it from being contracted as a child into its own
                // parent in this sweep.
                mark[h] = true;
                contracted++;
            }
        }

        return contracted;
    }

    /// <summary>The measured record of an <see cref="Apply"/> pass.</summary>
    public sealed record AppliedResult(
        int InitialLength,
        int ResidualLength,
        int EdgesContracted,
        int EdgesContractible)
    {
        /// <summary>The compression ratio the inducer optimized: below 1 is compression.</summary>
        public double CompressionRatio => InitialLength == 0 ? 1d : (double)ResidualLength / InitialLength;

        /// <summary>Fraction of contractible edges the induced grammar actually used.</summary>
        public double Coverage => EdgesContractible == 0 ? 0d : (double)EdgesContracted / EdgesContractible;
    }

    /// <summary>A forest node: its category, head index, relation, liveness and children.</summary>
    private sealed class Node
    {
        public int Type;
        public int Head;
        public string Rel = "";
        public bool Alive = true;
        public List<int> Kids = new();
    }

    private readonly record struct Edge(int HeadType, string Rel, int ChildType, int Sign, int Count);
}
