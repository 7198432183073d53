/*
 * Finds a dependency tree for one sentence by beam search over arc-eager transitions. Decode keeps
 * a front of parser states. At each step, Expand turns a state's Feats strings into model scores
 * and pools every legal action. The best `beam` candidates are applied by ApplyAct to clones of
 * their parent states, and finished states are carried along unchanged. Actions must be built from
 * the same model, because action ids index the model's score array and ApplyAct dispatches on the
 * label text.
 */
namespace Brabevex.Engine.Grammar.DependencyParser;

// Beam-search arc-eager dependency decoder scored by a perceptron model.
//
// Tokens are 1-based; the artificial root is token 0, always at the stack bottom (never shifted,
// never a buffer item). Head[tok] = 0 is the root; Head[tok] = -2 means "not yet attached".
// The action inventory is SH, RE and one LA_<label>/RA_<label> per dependency label.
internal static class ArcEagerParser
{
    /// <summary>
    /// Resolves the model's action label ids once, so Expand can enumerate candidate actions
    /// without any string tests.
    /// </summary>
    internal readonly struct Actions
    {
        public readonly int Sh;
        public readonly int Re;
        public readonly int[] La;
        public readonly int[] Ra;

        public Actions(PerceptronModel m)
        {
            Sh = m.LabelId("SH");
            Re = m.LabelId("RE");
            var l = new List<int>();
            var r = new List<int>();
            for (var t = 0; t < m.LabelCount; t++)
            {
                var s = m.Label(t);
                // The prefix test is ordinal; SH, RE and any label matching neither prefix join
                // neither list.
                if (s.StartsWith("LA_", StringComparison.Ordinal)) l.Add(t);
                else if (s.StartsWith("RA_", StringComparison.Ordinal)) r.Add(t);
            }
            La = l.ToArray();
            Ra = r.ToArray();
        }
    }

    /// <summary>
    /// One parser configuration. Each instance owns its arrays, so a candidate's change never
    /// reaches its parent or its siblings.
    /// </summary>
    private sealed class St
    {
        public int[] Stk = null!;
        /// <summary>
        /// N is the stack height, with the top at Stk[N-1]; B is the buffer front, and the buffer
        /// spans B..len-1.
        /// </summary>
        public int N, B;
        public int[] Head = null!;
        /// <summary>
        /// Lmc[x] holds the smallest index attached to x and Rmc[x] the largest. 0 means none,
        /// which is unambiguous because the root never becomes a child.
        /// </summary>
        public int[] Lmc = null!;
        public int[] Rmc = null!;
        /// <summary>
        /// Lc2[x] keeps the earlier smallest child when an LA arc replaces it with a smaller one.
        /// Lcnt and Rcnt count arcs made by LA and by RA.
        /// </summary>
        public int[] Lc2 = null!;
        public int[] Lcnt = null!;
        public int[] Rcnt = null!;
        /// <summary>
        /// Lab[x] is the label on x's incoming arc, null until x is attached.
        /// </summary>
        public string[] Lab = null!;
        public double Score;

        public static St Init(int len)
        {
            // Stk has len+1 slots because the stack can hold the root plus every token. Stk[0]
            // stays 0, the root, and N=1 counts it.
            var s = new St { Stk = new int[len + 1], N = 1, B = 1, Head = new int[len], Lmc = new int[len], Rmc = new int[len], Lc2 = new int[len], Lcnt = new int[len], Rcnt = new int[len], Lab = new string[len], Score = 0 };
            Array.Fill(s.Head, -2);
            // -1 marks the root apart from the -2 "unattached" value, so Feats reads the root as
            // having no parent.
            s.Head[0] = -1;
            return s;
        }

        public St Clone() => new()
        {
            Stk = (int[])Stk.Clone(),
            N = N,
            B = B,
            Head = (int[])Head.Clone(),
            Lmc = (int[])Lmc.Clone(),
            Rmc = (int[])Rmc.Clone(),
            Lc2 = (int[])Lc2.Clone(),
            Lcnt = (int[])Lcnt.Clone(),
            Rcnt = (int[])Rcnt.Clone(),
            Lab = (string[])Lab.Clone(),
            Score = Score,
        };

        // Terminal: the buffer is drained and only the root remains on the stack.
        public bool Terminal(int len) => B >= len && N == 1;
    }

    // Decodes one sentence: `form`/`pos` are the token surfaces and POS tags (index 0 is the
    // artificial root). Returns, for each 1-based token, its head (the root reads as 0) and
    // dependency label.
    public static (int[] heads, string[] labels) Decode(string[] form, string[] pos, PerceptronModel model, BrownClusters cl, Actions act, int beam)
    {
        var len = form.Length;
        var sc = new double[model.LabelCount];
        // Sized for the most candidates one state can yield (SH, RE and every LA and RA action)
        // times the beam.
        var pool = new List<(int state, int action, double score)>(beam * (act.La.Length + act.Ra.Length + 2));
        var front = new List<St> { St.Init(len) };
        // Each token enters the stack once (SH or RA) and leaves once (LA or RE), so 2*(len-1)
        // transitions finish every state; the bound adds slack.
        var maxSteps = 2 * len + 2;
        for (var step = 0; step < maxSteps; step++)
        {
            // Stops early once every state in the front is finished.
            var all = true;
            foreach (var s in front)
                if (!s.Terminal(len))
                {
                    all = false;
                    break;
                }
            if (all) break;
            pool.Clear();
            for (var p = 0; p < front.Count; p++)
                if (front[p].Terminal(len))
                    pool.Add((p, -1, front[p].Score)); // the state itself carried forward unchanged
                else
                    Expand(form, pos, front[p], model, cl, sc, p, act, pool);
            // Keep the best-scoring `beam` candidates of the pooled expansion.
            pool.Sort((x, y) => y.score.CompareTo(x.score));
            var take = Math.Min(beam, pool.Count);
            var next = new List<St>(take);
            for (var i = 0; i < take; i++)
            {
                var (si, ai, sc2) = pool[i];
                // A carried terminal state is reused without a clone; only clones are ever passed
                // to ApplyAct.
                if (ai < 0)
                    next.Add(front[si]);
                else
                {
                    // Several pooled candidates can share a parent, so the clone keeps the parent
                    // intact. The stored score is the cumulative sum from the pool.
                    var ns = front[si].Clone();
                    ApplyAct(ns, ai, model.Label(ai));
                    ns.Score = sc2;
                    next.Add(ns);
                }
            }
            front = next;
        }

        // The front is in descending score order from the last sort, so this picks the best
        // finished state. If none has finished, it falls back to the best state.
        var st = front[0];
        foreach (var s in front)
            if (s.Terminal(len))
            {
                st = s;
                break;
            }

        var heads = new int[len - 1];
        var labels = new string[len - 1];
        for (var t = 1; t < len; t++)
        {
            // A token still unattached (one popped by the forced reduce) is reported under the
            // root.
            heads[t - 1] = st.Head[t] == -2 ? 0 : st.Head[t];
            // An unattached token has no label, so it gets "dep".
            labels[t - 1] = st.Lab[t] ?? "dep";
        }

        return (heads, labels);
    }

    // Scores this state's features once and pools every legal action with the state's score plus
    // that action's score.
    private static void Expand(string[] form, string[] pos, St t, PerceptronModel model, BrownClusters cl, double[] sc, int parentIdx, Actions act, List<(int state, int action, double score)> pool)
    {
        // The shared sc buffer is overwritten per state; its values are copied into pool entries
        // before the next call.
        var f = Feats(form, pos, t, cl);
        model.Score(f, sc);
        var poolBefore = pool.Count;
        // Pool scores are cumulative: the parent's running score plus this action's model score.
        if (CanSH(form.Length, t)) pool.Add((parentIdx, act.Sh, t.Score + sc[act.Sh]));

        if (CanRE(t)) pool.Add((parentIdx, act.Re, t.Score + sc[act.Re]));
        if (CanLA(form.Length, t)) foreach (var li in act.La) pool.Add((parentIdx, li, t.Score + sc[li]));
        if (CanRA(form.Length, t)) foreach (var ri in act.Ra) pool.Add((parentIdx, ri, t.Score + sc[ri]));

        // No legal action: force a reduce so the decoder keeps moving.
        if (pool.Count == poolBefore && t.N > 1)
            pool.Add((parentIdx, act.Re, t.Score + sc[act.Re]));
    }

    private static bool CanSH(int len, St t) => t.B < len;
    /// <summary>
    /// LA needs a real token on top that still has no head, so each token gets at most one head.
    /// </summary>
    private static bool CanLA(int len, St t) => t.B < len && t.N > 0 && t.Stk[t.N - 1] != 0 && t.Head[t.Stk[t.N - 1]] == -2;
    /// <summary>
    /// RA has no check on the top item, so the root can take several right children.
    /// </summary>
    private static bool CanRA(int len, St t) => t.N > 0 && t.B < len;
    /// <summary>
    /// RE pops only attached tokens. An unattached token leaves the stack through LA or through the
    /// forced reduce in Expand.
    /// </summary>
    private static bool CanRE(St t) => t.N > 0 && t.Stk[t.N - 1] != 0 && t.Head[t.Stk[t.N - 1]] != -2;

    // Applies the action named `a` to the state.
    private static void ApplyAct(St c, int actId, string a)
    {
        // Only SH and RE are matched by their first two letters, and labels starting with 'L' take
        // the LA branch. Any other label falls through to the RA code.
        if (a[0] == 'S' && a[1] == 'H')
        {
            c.Stk[c.N++] = c.B;
            c.B++;
            return;
        }

        if (a[0] == 'R' && a[1] == 'E')
        {
            c.N--;
            return;
        }

        if (a[0] == 'L') // "LA_<label>"
        {
            var s = c.Stk[c.N - 1];
            var b = c.B;
            c.Head[s] = b;
            // Drops the "LA_" prefix: "LA_nsubj" becomes "nsubj".
            c.Lab[s] = a.Substring(3);
            // LA attaches left children nearest-first. For example, if b already has child 5 and
            // then gets 2, Lc2[b] becomes 5 and Lmc[b] becomes 2.
            if (c.Lmc[b] == 0 || s < c.Lmc[b])
            {
                c.Lc2[b] = c.Lmc[b];
                c.Lmc[b] = s;
            }

            // b is still in the buffer and has no right children yet, so a left child can be its
            // largest child.
            if (s > c.Rmc[b]) c.Rmc[b] = s;
            c.Lcnt[b]++;
            c.N--;
            return;
        }

        var sn = c.Stk[c.N - 1];
        var bn = c.B;
        c.Head[bn] = sn;
        c.Lab[bn] = a.Substring(3);
        // bn lies right of sn and of all its children, so it sets Lmc only when sn has no child
        // yet. Lc2 is not updated here.
        if (c.Lmc[sn] == 0 || bn < c.Lmc[sn]) c.Lmc[sn] = bn;
        if (bn > c.Rmc[sn]) c.Rmc[sn] = bn;
        c.Rcnt[sn]++;
        // The new dependent is pushed so it can take right children of its own, then the buffer
        // advances.
        c.Stk[c.N++] = bn;
        c.B++;
    }

    // Feature strings over the top three stack items, the first four buffer items, their children
    // and heads, and the words' Brown cluster paths.
    private static List<string> Feats(string[] form, string[] pos, St t, BrownClusters cl)
    {
        var n = t.N;
        var stk = t.Stk;
        var len = form.Length;
        // Missing stack or buffer positions read as -1, and their tags and words as "_".
        var j = n > 0 ? stk[n - 1] : -1;
        var k = n > 1 ? stk[n - 2] : -1;
        var h = n > 2 ? stk[n - 3] : -1;
        var bf = t.B;
        var b0 = bf < len ? bf : -1;
        var b1 = bf + 1 < len ? bf + 1 : -1;
        var b2 = bf + 2 < len ? bf + 2 : -1;
        var b3 = bf + 3 < len ? bf + 3 : -1;
        var tj = j >= 0 ? pos[j] : "_";
        var wj = j >= 0 ? form[j] : "_";
        var tk = k >= 0 ? pos[k] : "_";
        var th = h >= 0 ? pos[h] : "_";
        var t0 = b0 >= 0 ? pos[b0] : "_";
        var w0 = b0 >= 0 ? form[b0] : "_";
        var t1 = b1 >= 0 ? pos[b1] : "_";
        var t2 = b2 >= 0 ? pos[b2] : "_";
        var t3 = b3 >= 0 ? pos[b3] : "_";
        var w1 = b1 >= 0 ? form[b1] : "_";
        // The root is never popped, because RE and the forced reduce need a token on top. The 0
        // fallback keeps child-array lookups in range anyway.
        var s0 = n > 0 ? stk[n - 1] : 0;
        var lmc = t.Lmc;
        var rmc = t.Rmc;
        var lc2 = t.Lc2;
        var lcnt = t.Lcnt;
        var rcnt = t.Rcnt;
        var lab = t.Lab;

        // Distance from the top to the buffer front, capped at 10. With top 3 and front 7 it is 4;
        // with top 2 and front 20 it is 10. It is 0 when the buffer is empty.
        var db = b0 >= 0 && n > 0 ? Math.Min(10, bf - s0) : 0; // CAP: token-distance b0 to Stk[N-1]
        var s1 = lmc[s0] > 0 ? pos[lmc[s0]] : "_";
        var slb = lmc[s0] > 0 ? lab[lmc[s0]] : "_";
        var s1r = rmc[s0] > 0 ? pos[rmc[s0]] : "_";
        var s1rl = rmc[s0] > 0 ? lab[rmc[s0]] : "_";
        var bb = lc2[s0] > 0 ? pos[lc2[s0]] : "_";
        // The leftmost child of the top's leftmost child.
        var s2 = lmc[s0] > 0 && lmc[lmc[s0]] > 0 ? pos[lmc[lmc[s0]]] : "_";
        var a0 = b0 >= 0 && lmc[bf] > 0 ? pos[lmc[bf]] : "_"; // buffer front's own leftmost child
        var a0l = b0 >= 0 && lmc[bf] > 0 ? lab[lmc[bf]] : "_";
        // Child counts are capped at 5, so 2 left children and 7 right children give "L2R5".
        var bag = $"L{Math.Min(5, lcnt[s0])}";
        var buf = $"R{Math.Min(5, rcnt[s0])}";
        var bagbuf = $"{bag}{buf}";
        // -1 (root) and -2 (unattached) both fail the test below, so both read as "_".
        var head = t.Head[s0];
        var hp = head >= 0 ? pos[head] : "_"; // Stk[N-1]'s current parent, or "_" if not yet attached
        var hl = head >= 0 ? lab[s0] : "_";
        // Cluster features are full paths plus 4- and 6-bit prefixes for the top word, the buffer
        // front and the next buffer word. An unknown word gives "_".
        var ws1 = cl.Full(wj);
        var ws3 = cl.Full(w0);
        var ws5 = cl.Full(w1);
        var w4j = cl.Prefix(wj, 4);
        var w4 = cl.Prefix(w0, 4);
        var w4b1 = cl.Prefix(w1, 4);
        var w6j = cl.Prefix(wj, 6);
        var w6 = cl.Prefix(w0, 6);

        // A unique leading character per template keeps equal values from different templates
        // apart as separate feature strings.
        var f = new List<string>
        {
            "1" + tj,
            "2" + wj,
            "3" + t0,
            "4" + w0,
            "5" + tk,
            "6" + th,
            "7" + t1,
            "8" + t2,
            "9" + t3,
            "a" + w1,
            "b" + wj + "/" + tj,
            "c" + w0 + "/" + t0,
            "d" + tj + t0,
            "e" + wj + "," + w0,
            "f" + tj + "," + w0,
            "g" + wj + "," + t0,
            "h" + t0 + t1,
            "i" + tj + t0 + t1,
            "j" + tk + tj + t0,
            "k" + wj + t0 + t1,
            "l" + tj + t0 + t1 + t2,
            "m" + th + tk + tj,
            "n" + db.ToString(),
            "o" + db + tj + t0,
            "p" + db + wj + w0,
            "q" + s1,
            "r" + s1r,
            "s" + a0,
            "t" + slb,
            "u" + s1rl,
            "v" + a0l,
            "w" + bb,
            "x" + s2,
            "y" + tj + slb + s1rl,
            "z" + tj + t0 + s1,
            "A" + tj + t0 + a0,
            "B" + t0 + a0l,
            "C" + bagbuf,
            "D" + tj + bagbuf,
            "E" + tj + s1r + t0,
            "F" + tj + s1 + t0,
            "G" + tj + t0 + s2,
            "H" + ws1,
            "I" + ws3,
            "J" + ws5,
            "K" + w4j,
            "L" + w4,
            "M" + w4b1,
            "N" + w4j + w4,
            "O" + w6j + w6,
            "P" + ws1 + t0,
            "Q" + tj + ws3,
            "R" + w4j + w4b1,
            "S" + w4j + t0,
            "T" + tj + w4,
            "U" + w4j + w4 + w4b1,
            "V" + hp,
            "W" + hl,
            "X" + tj + hp, // Stk[N-1] POS + its current parent POS
            "Y" + hp + tj + t0,
            "Z" + tj + hl + slb,
        };
        return f;
    }
}
