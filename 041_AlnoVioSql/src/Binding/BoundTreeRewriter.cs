namespace AlnoVio.Sql.Binding;

/// <summary>
/// Rebuilds a bound expression bottom-up. A subclass intercepts the nodes it replaces in
/// <see cref="Visit"/> and hands every other node to <c>base.Visit</c>, which visits the node's
/// children — exactly those <see cref="BoundTree.Children"/> declares — and rebuilds the node only
/// when a child changed. An unchanged tree comes back as the same instance.
/// </summary>
public abstract class BoundTreeRewriter
{
    /// <summary>Rewrites <paramref name="expression"/>'s children and returns the node.</summary>
    public virtual BoundExpression Visit(BoundExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        // Children are visited in the order each case lists them, before the node is rebuilt. A
        // subclass that records what it sees gets them in that order.
        switch (expression)
        {
            // These nodes have no child expressions, so they are returned as they are and never
            // reach the default case.
            case BoundLiteral or BoundParameter or BoundColumn or BoundSlotReference or BoundIdentity or BoundNextValueFor:
                return expression;
            case BoundJsonAccess access:
                {
                    var source = Visit(access.Source);
                    var path = Visit(access.Path);
                    // The with expression copies the record and leaves the original untouched, so
                    // other trees sharing that node still see it unchanged.
                    return Same(source, access.Source) && Same(path, access.Path)
                        ? access
                        : access with { Source = source, Path = path };
                }
            case BoundJsonPredicate predicate:
                {
                    var left = Visit(predicate.Left);
                    var right = VisitOptional(predicate.Right);
                    return Same(left, predicate.Left) && Same(right, predicate.Right)
                        ? predicate
                        : predicate with { Left = left, Right = right };
                }
            case BoundBinary binary:
                {
                    var left = Visit(binary.Left);
                    var right = Visit(binary.Right);
                    return Same(left, binary.Left) && Same(right, binary.Right)
                        ? binary
                        : binary with { Left = left, Right = right };
                }
            case BoundUnary unary:
                {
                    var operand = Visit(unary.Operand);
                    return Same(operand, unary.Operand) ? unary : unary with { Operand = operand };
                }
            case BoundConversion conversion:
                {
                    var operand = Visit(conversion.Operand);
                    return Same(operand, conversion.Operand) ? conversion : conversion with { Operand = operand };
                }
            case BoundIsNull isNull:
                {
                    var operand = Visit(isNull.Operand);
                    return Same(operand, isNull.Operand) ? isNull : isNull with { Operand = operand };
                }
            case BoundIn inList:
                {
                    var operand = Visit(inList.Operand);
                    var values = VisitList(inList.Values);
                    // A null values means no item changed, so the original list is reused.
                    return Same(operand, inList.Operand) && values is null
                        ? inList
                        : inList with { Operand = operand, Values = values ?? inList.Values };
                }
            case BoundLike like:
                {
                    var operand = Visit(like.Operand);
                    var pattern = Visit(like.Pattern);
                    var escape = VisitOptional(like.Escape);
                    return Same(operand, like.Operand) && Same(pattern, like.Pattern) && Same(escape, like.Escape)
                        ? like
                        : like with { Operand = operand, Pattern = pattern, Escape = escape };
                }
            case BoundCase searchedCase:
                {
                    BoundCaseArm[]? arms = null;
                    for (var i = 0; i < searchedCase.Arms.Count; i++)
                    {
                        var arm = searchedCase.Arms[i];
                        var when = Visit(arm.When);
                        var then = Visit(arm.Then);
                        // Until the first change, arms is null and nothing is allocated. After
                        // that, every later arm is written whether it changed or not.
                        if (arms is null && Same(when, arm.When) && Same(then, arm.Then))
                            continue;
                        // The copy starts from the original arms, so the earlier unchanged arms
                        // keep their instances.
                        arms ??= [.. searchedCase.Arms];
                        arms[i] = new BoundCaseArm(when, then);
                    }
                    var otherwise = VisitOptional(searchedCase.Else);
                    return arms is null && Same(otherwise, searchedCase.Else)
                        ? searchedCase
                        : searchedCase with { Arms = arms ?? searchedCase.Arms, Else = otherwise };
                }
            case BoundFunctionCall call:
                {
                    var arguments = VisitList(call.Arguments);
                    return arguments is null ? call : call with { Arguments = arguments };
                }
            case BoundUserFunctionCall userCall:
                {
                    var arguments = VisitList(userCall.Arguments);
                    return arguments is null ? userCall : userCall with { Arguments = arguments };
                }
            case BoundExternalFunctionCall externalCall:
                {
                    var arguments = VisitList(externalCall.Arguments);
                    return arguments is null ? externalCall : externalCall with { Arguments = arguments };
                }
            case BoundAggregate aggregate:
                {
                    var argument = Visit(aggregate.Argument);
                    return Same(argument, aggregate.Argument) ? aggregate : aggregate with { Argument = argument };
                }
            case BoundWindowFunction window:
                {
                    var argument = VisitOptional(window.Argument);
                    var partitionBy = VisitList(window.PartitionBy);
                    BoundWindowSort[]? orderBy = null;
                    for (var i = 0; i < window.OrderBy.Count; i++)
                    {
                        var key = window.OrderBy[i];
                        var value = Visit(key.Value);
                        if (orderBy is null && Same(value, key.Value))
                            continue;
                        orderBy ??= [.. window.OrderBy];
                        // The with expression keeps the key's other members and replaces only
                        // Value.
                        orderBy[i] = key with { Value = value };
                    }
                    // Argument may be null. The ! only quiets the compiler, and a null argument
                    // stays null in the copy.
                    return Same(argument, window.Argument) && partitionBy is null && orderBy is null
                        ? window
                        : window with
                        {
                            Argument = argument!,
                            PartitionBy = partitionBy ?? window.PartitionBy,
                            OrderBy = orderBy ?? window.OrderBy,
                        };
                }
            case BoundSubquery subquery:
                {
                    // Only the operand belongs to the outer tree; the body is its own query.
                    var operand = VisitOptional(subquery.Operand);
                    return Same(operand, subquery.Operand) ? subquery : subquery with { Operand = operand };
                }
            // A new bound expression kind has to be added above. Otherwise any tree containing it
            // throws here rather than silently losing its children.
            default:
                throw new NotSupportedException(
                    $"{expression.GetType().Name} has no declared children — add it to BoundTreeRewriter");
        }
    }

    private BoundExpression? VisitOptional(BoundExpression? expression) =>
        expression is null ? null : Visit(expression);

    /// <summary>The rewritten list, or null when no item changed.</summary>
    private BoundExpression[]? VisitList(IReadOnlyList<BoundExpression> expressions)
    {
        // Stays null until an item changes, so an unchanged list costs no allocation. For example,
        // if only the third of four items changes, the copy keeps items 1, 2 and 4 by reference.
        BoundExpression[]? result = null;
        for (var i = 0; i < expressions.Count; i++)
        {
            var next = Visit(expressions[i]);
            if (result is null && Same(next, expressions[i]))
                continue;
            result ??= [.. expressions];
            result[i] = next;
        }
        return result;
    }

    /// <summary>
    /// This tests identity, not the records' value equality. A new but equal node counts as a
    /// change, and no deep comparison runs.
    /// </summary>
    private static bool Same(BoundExpression? rewritten, BoundExpression? original) =>
        ReferenceEquals(rewritten, original);
}
