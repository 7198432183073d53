using AlnoVio.Sql.Ast;

namespace AlnoVio.Sql.Binding;

// Structure queries over a bound expression, without visitor ceremony at each
// call site. Children are declared here, once, exhaustively: a bound form the
// switch does not name fails loudly everywhere a traversal exists.
public static class BoundTree
{
    /// <summary>
    /// Children come back in a fixed order per form, matching the printed order. Equivalent pairs
    /// children by position, so reordering a case here changes which trees compare equal.
    /// </summary>
    public static IReadOnlyList<BoundExpression> Children(BoundExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        switch (expression)
        {
            // Leaves, including parameters and slot references, have no children.
            case BoundLiteral or BoundParameter or BoundColumn or BoundSlotReference or BoundIdentity or BoundNextValueFor:
                return Array.Empty<BoundExpression>();
            case BoundJsonAccess access:
                return new[] { access.Source, access.Path };
            case BoundJsonPredicate predicate:
                return new[] { predicate.Left, predicate.Right };
            case BoundBinary binary:
                return new[] { binary.Left, binary.Right };
            case BoundUnary unary:
                return new[] { unary.Operand };
            case BoundConversion conversion:
                return new[] { conversion.Operand };
            case BoundIsNull isNull:
                return new[] { isNull.Operand };
            case BoundIn inList:
                // The operand comes first, then each list value, so IN lists of different length
                // differ in child count.
                return new[] { inList.Operand }.Concat(inList.Values).ToArray();
            case BoundLike like:
                // The escape is a child only when present, so a LIKE with an escape never compares
                // equivalent to one without.
                return like.Escape == null
                    ? new[] { like.Operand, like.Pattern }
                    : new[] { like.Operand, like.Pattern, like.Escape };
            case BoundCase searchedCase:
                // Capacity is two per arm plus one for a possible ELSE, e.g. three arms reserve 7.
                var caseChildren = new List<BoundExpression>(searchedCase.Arms.Count * 2 + 1);
                foreach (var arm in searchedCase.Arms)
                {
                    caseChildren.Add(arm.When);
                    caseChildren.Add(arm.Then);
                }
                if (searchedCase.Else != null)
                {
                    caseChildren.Add(searchedCase.Else);
                }
                return caseChildren;
            case BoundFunctionCall call:
                return call.Arguments.ToArray();
            case BoundUserFunctionCall userCall:
                return userCall.Arguments.ToArray();
            case BoundExternalFunctionCall externalCall:
                return externalCall.Arguments.ToArray();
            case BoundAggregate aggregate:
                return new[] { aggregate.Argument };
            case BoundWindowFunction window:
                // The argument is optional. A window with no argument, two partition keys and one
                // order key has three children.
                var windowChildren = new List<BoundExpression>(
                    (window.Argument == null ? 0 : 1) + window.PartitionBy.Count + window.OrderBy.Count);
                if (window.Argument != null)
                {
                    windowChildren.Add(window.Argument);
                }
                windowChildren.AddRange(window.PartitionBy);
                // Only each order key's value is a child. Nothing else on the key is walked or
                // compared.
                windowChildren.AddRange(window.OrderBy.Select(key => key.Value));
                return windowChildren;
            case BoundSubquery subquery:
                // A correlated subquery's inner WHERE is deliberately not
                // exposed: it lives outside the outer query's source arena by
                // construction, so handing it out here would let a traversal
                // walk right past the boundary that keeps it correlated.
                return subquery.Operand == null
                    ? Array.Empty<BoundExpression>()
                    : new[] { subquery.Operand };
            default:
                // Throwing, rather than returning no children, keeps a new form from being
                // silently skipped by every walk.
                throw new NotSupportedException(
                    $"{expression.GetType().Name} has no declared children — add it to BoundTree");
        }
    }

    // Pre-order, self first.
    public static IEnumerable<BoundExpression> DescendantsAndSelf(BoundExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        // The walk is lazy and recursive, with nested iterators as deep as the tree. For (a + b)
        // it yields the binary node, then a, then b.
        yield return expression;
        foreach (var child in Children(expression))
        {
            foreach (var descendant in DescendantsAndSelf(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// The walk stops at a subquery's operand, so an aggregate inside a subquery body is not found.
    /// ContainsWindow below has the same reach.
    /// </summary>
    public static bool ContainsAggregate(BoundExpression expression) =>
        DescendantsAndSelf(expression).OfType<BoundAggregate>().Any();

    // AP2: three callers used to carry private copies of this walk, and they
    // were not the same walk — the compat backend's one covered only the arity
    // boxings, the lint's covered ten forms. Most "facts that disagreed" in
    // these files were disagreements between those copies; there is one now.
    public static bool ContainsWindow(BoundExpression expression) =>
        DescendantsAndSelf(expression).OfType<BoundWindowFunction>().Any();

    // AP3.3 — structural equivalence with no payload equality. A predicate
    // *references* its slot and does not produce one, so what matters is the
    // shapes: the same node type, and the same referents where the node is a
    // leaf. PartitionId-style identity would make a scan template equal only
    // to itself, which is not the question being asked.
    public static bool Equivalent(BoundExpression left, BoundExpression right)
    {
        // The same instance, or two nulls, is equivalent. Windows and subqueries can only be
        // equivalent on this path, since their node rule is reference equality.
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        // The type check must precede SameNode, which casts right to left's type and would
        // otherwise throw InvalidCastException. Null against non-null is false.
        if (left == null || right == null || left.GetType() != right.GetType() || !SameNode(left, right))
        {
            return false;
        }

        var leftChildren = Children(left);
        var rightChildren = Children(right);
        // Same-typed nodes can still differ in child count, e.g. LIKE with and without an escape,
        // or IN lists of different lengths. Checking first keeps the loop's index in range for
        // both lists.
        if (leftChildren.Count != rightChildren.Count)
        {
            return false;
        }
        // Children compare pairwise by position, recursing to the leaves. The first mismatch ends
        // the walk.
        for (var index = 0; index < leftChildren.Count; index++)
        {
            if (!Equivalent(leftChildren[index], rightChildren[index]))
            {
                return false;
            }
        }
        return true;
    }

    // Every leaf compares its referent; every interior form compares the
    // function or operator it names. Adding a bound form without adding a row
    // here fails loudly at run time.
    private static bool SameNode(BoundExpression left, BoundExpression right) => left switch
    {
        BoundLiteral value => value.Value.Equals(((BoundLiteral)right).Value),
        BoundParameter parameter => string.Equals(parameter.Name, ((BoundParameter)right).Name, StringComparison.OrdinalIgnoreCase),
        BoundColumn column => column.SourceIndex == ((BoundColumn)right).SourceIndex
            && column.Column == ((BoundColumn)right).Column,
        BoundSlotReference slot => slot.Slot == ((BoundSlotReference)right).Slot,
        BoundIdentity identity => string.Equals(identity.Key, ((BoundIdentity)right).Key, StringComparison.Ordinal)
            && identity.Seed == ((BoundIdentity)right).Seed
            && identity.Increment == ((BoundIdentity)right).Increment,
        BoundNextValueFor next => string.Equals(next.Key, ((BoundNextValueFor)right).Key, StringComparison.Ordinal),
        BoundJsonAccess access => access.Mode == ((BoundJsonAccess)right).Mode
            && (access.PinnedPath is { } path ? path == ((BoundJsonAccess)right).PinnedPath : ((BoundJsonAccess)right).PinnedPath == null),
        BoundJsonPredicate predicate => predicate.Predicate == ((BoundJsonPredicate)right).Predicate,
        BoundBinary binary => binary.Operator == ((BoundBinary)right).Operator,
        BoundUnary unary => unary.Operator == ((BoundUnary)right).Operator,
        BoundConversion conversion => conversion.Type == ((BoundConversion)right).Type
            && conversion.IsImplicit == ((BoundConversion)right).IsImplicit
            && conversion.IsTry == ((BoundConversion)right).IsTry,
        BoundIsNull isNull => isNull.IsNegated == ((BoundIsNull)right).IsNegated,
        BoundIn inList => inList.IsNegated == ((BoundIn)right).IsNegated,
        BoundLike like => like.IsNegated == ((BoundLike)right).IsNegated,
        BoundCase searchedCase => searchedCase.Arms.Count == ((BoundCase)right).Arms.Count
            && (searchedCase.Else == null) == (((BoundCase)right).Else == null),
        BoundFunctionCall call => call.Function == ((BoundFunctionCall)right).Function
            && call.IsDistinct == ((BoundFunctionCall)right).IsDistinct,
        BoundUserFunctionCall userCall => ReferenceEquals(userCall.Function, ((BoundUserFunctionCall)right).Function)
            && userCall.Arguments.Count == ((BoundUserFunctionCall)right).Arguments.Count,
        BoundExternalFunctionCall externalCall => ReferenceEquals(externalCall.Function, ((BoundExternalFunctionCall)right).Function)
            && externalCall.Arguments.Count == ((BoundExternalFunctionCall)right).Arguments.Count,
        BoundAggregate aggregate => aggregate.Function == ((BoundAggregate)right).Function
            && aggregate.IsDistinct == ((BoundAggregate)right).IsDistinct,
        // A window's value arrives through its OVER clause, which later passes
        // mint per-use; payload equality would make a window only ever equal
        // itself, and every caller asks the structural question instead.
        BoundWindowFunction => ReferenceEquals(left, right),
        // A subquery's body arrives bound, and giving one an equivalence would
        // have to walk a second arena — a body is equivalent to itself or it
        // is not a question the optimizer asks of a subquery.
        BoundSubquery => ReferenceEquals(left, right),
        _ => throw new NotSupportedException(left.GetType().Name + " has no equivalence rule — add it to BoundTree"),
    };
}
