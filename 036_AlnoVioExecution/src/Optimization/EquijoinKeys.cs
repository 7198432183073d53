using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution.Optimization;

/// <summary>
/// Recognition of equality join keys.
///
/// The planner's <c>HashJoin</c> and the sort-merge join both work on a pair of KEY SLOTS — one per
/// side of the join.
///
/// A join condition may be broader than a conjunction of such equalities — <c>a.[k] = b.[j] AND
/// a.[x] &gt; b.[y]</c>, say. Only an equality the condition GUARANTEES may be used as a key, so
/// <see cref="Conjuncts"/> descends only <c>AND</c>, and an equality is taken only when no <c>OR</c>
/// encloses it. Every other conjunct stays in the residual, to be evaluated over the matched pairs.
/// </summary>
public static class EquijoinKeys
{
    /// <summary>
    /// One equality between a left slot and a right slot, expressed over the COMBINED row of a join
    /// (left columns first, then right).
    /// </summary>
    /// <param name="LeftSlot">The slot in the left input.</param>
    /// <param name="RightSlot">The slot in the right input (left + right order).</param>
    public readonly record struct Pair(int LeftSlot, int RightSlot);

    /// <summary>
    /// What the condition says about the join.
    ///
    /// <c>Pairs</c> are the equalities GUARANTEED by the condition, in the order they appear: the
    /// top-level conjuncts that compare one left slot with one right slot. <c>Residuals</c> are every
    /// other conjunct, whole, for the chain to apply as an ordinary Filter above the join.
    /// </summary>
    /// <param name="Pairs">The guaranteed equalities.</param>
    /// <param name="Residuals">The conjuncts that are not such an equality — including any whose operand
    /// is not a column reference.</param>
    public readonly record struct Extraction(
        IReadOnlyList<Pair> Pairs,
        IReadOnlyList<BoundExpression> Residuals)
    {
        /// <summary>
        /// Whether the condition is EXACTLY a conjunction of left-to-right equalities — at least one
        /// pair, and <see cref="Residuals"/> EMPTY.
        /// </summary>
        public bool IsPure => Residuals.Count == 0 && Pairs.Count > 0;
    }

    /// <summary>
    /// Extract the guaranteed equalities a join condition implies, and the residual conjuncts they left.
    /// </summary>
    /// <param name="condition">The join predicate (and any filter already pushed into it).</param>
    /// <param name="leftWidth">The combined-row width of the LEFT operand — the first slot of the right one.</param>
    /// <param name="rightWidth">The combined-row width of the right operand.</param>
    public static Extraction? TryExtract(BoundExpression condition, int leftWidth, int rightWidth)
    {
        // A null condition or an empty side yields no extraction, the same answer as a condition
        // with no usable equality.
        if (condition is null || leftWidth <= 0 || rightWidth <= 0)
            return null;

        List<Pair> pairs = [];
        List<BoundExpression> residual = [];
        // Slots below leftWidth belong to the left input and the rest to the right one. With
        // leftWidth 3 and rightWidth 2, slots 0–2 are left, 3–4 are right, and total is 5.
        int total = leftWidth + rightWidth;

        foreach (var conjunct in Conjuncts(condition))
        {
            if (TryEqualitySlots(conjunct, leftWidth, total, out var left, out var right))
            {
                pairs.Add(new Pair(left, right));
            }
            else
            {
                residual.Add(conjunct);
            }
        }

        // Without at least one pair there is nothing to key on, so residuals alone are never
        // returned; null leaves the whole condition to be applied as it is.
        return pairs.Count > 0 ? new Extraction(pairs, residual) : null;
    }

    /// <summary>
    /// Decompose a predicate into the conjuncts it ASSERTS. A branch of a disjunction is NOT a conjunct:
    /// a conjunct's equality is a consequence the condition MUST hold for, but a disjunction's is not, and
    /// hashing on it would wrongly reject rows another branch accepts.
    /// </summary>
    public static IEnumerable<BoundExpression> Conjuncts(BoundExpression predicate)
    {
        // Visiting left before right keeps the conjuncts in source order, which is the order Pairs
        // reports; (A AND B) AND C yields A, B, C.
        if (predicate is BoundBinary { Operator: BinaryOperator.And } conjunction)
        {
            foreach (var inner in Conjuncts(conjunction.Left))
                yield return inner;
            foreach (var inner in Conjuncts(conjunction.Right))
                yield return inner;
        }
        else
        {
            yield return predicate;
        }
    }

    /// <summary>
    /// <paramref name="expression"/> as an equality between exactly one LEFT slot and one RIGHT slot.
    /// An equality between slots of the same side, or any other operator, is left to the residual
    /// predicate.
    /// </summary>
    private static bool TryEqualitySlots(BoundExpression? expression, int leftWidth, int totalWidth, out int leftSlot, out int rightSlot)
    {
        // Out parameters must be assigned on every return path; these values carry no meaning when
        // false is returned.
        leftSlot = default;
        rightSlot = default;

        if (expression is not BoundBinary { Operator: BinaryOperator.Equal } equality)
            return false;
        if (!TrySlot(equality.Left, out var first) || !TrySlot(equality.Right, out var second))
            return false;

        // A slot outside the combined row, or a column compared with itself, cannot key a join.
        if (first is < 0 || first >= totalWidth || second is < 0 || second >= totalWidth || first == second)
            return false;

        var firstIsLeft = first < leftWidth;
        var secondIsLeft = second < leftWidth;
        // Two slots on the same side only filter one input and do not link the two inputs.
        if (firstIsLeft == secondIsLeft)
            return false;

        // Orientation is normalized, so b.j = a.k and a.k = b.j give the same pair; with leftWidth
        // 3, slots 4 and 1 become Pair(1, 4).
        if (firstIsLeft)
        {
            leftSlot = first;
            rightSlot = second;
        }
        else
        {
            leftSlot = second;
            rightSlot = first;
        }

        return true;
    }

    /// <summary>
    /// <paramref name="expression"/> as the SLOT IT SELECTS, looking through a conversion the binder
    /// applies to one side of a comparison.
    /// </summary>
    private static bool TrySlot(BoundExpression expression, out int slot)
    {
        if (expression is BoundSlotReference direct)
        {
            slot = direct.Slot;
            return true;
        }
        // Only a single conversion directly over a slot is looked through; nested conversions or a
        // conversion over anything else are not slots.
        if (expression is BoundConversion { Operand: BoundSlotReference referenced })
        {
            slot = referenced.Slot;
            return true;
        }

        slot = default;
        return false;
    }
}
