using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution.Optimization;

/// <summary>
/// Structural normalization of bound expressions: constant folding and boolean
/// simplification under SQL's three-valued logic.
/// </summary>
internal sealed class ExpressionNormalizer : BoundTreeRewriter
{
    private readonly ExpressionEvaluator evaluator;

    public ExpressionNormalizer(AlnoVio.Values.PathDictionary paths)
    {
        this.evaluator = new ExpressionEvaluator(paths);
    }

    /// <summary>Re-optimizes a scalar subquery's own expressions, plugged in by <see cref="Optimizer"/>.</summary>
    public Func<BoundSelect, BoundSelect>? RewriteSubquery { get; init; }

    public override BoundExpression Visit(BoundExpression expression)
    {
        // The base visit rewrites the children first, so the rules below see children that are
        // already folded. In x AND (1 = 1), the right side is already the literal TRUE, and the
        // AND reduces to x.
        var rewritten = base.Visit(expression) switch
        {
            BoundUnary unary => Negation(unary),
            BoundBinary binary => Connective(binary),
            BoundSubquery subquery => Subquery(subquery),
            var operand => operand,
        };

        // Folding runs after the rules, so a node the rules turned into a constant is still
        // folded. For example, NOT (1 < 2) becomes 1 >= 2 and is then evaluated.
        return Fold(rewritten);
    }

    /// <summary>
    /// A scalar subquery holds a self-contained bound query, so its inner expressions are rewritten
    /// by <see cref="RewriteSubquery"/> when one is supplied; otherwise they are left unchanged.
    /// </summary>
    private BoundExpression Subquery(BoundSubquery subquery)
    {
        if (RewriteSubquery is null)
            return subquery;

        var query = RewriteSubquery(subquery.Query);
        // An unchanged subquery keeps its existing node, so no new node is allocated when the
        // rewrite changes nothing.
        return ReferenceEquals(query, subquery.Query) ? subquery : subquery with { Query = query };
    }

    /// <summary>
    /// <c>Evaluate(condition) = true</c> holds only when <c>Evaluate(negated) = false</c>, and under
    /// three-valued logic both are <c>NULL</c> exactly when either operand is <c>NULL</c>. So
    /// completing the relational family — <c>NOT (x = y)</c> → <c>x != y</c>, and so on — slides the
    /// negation into the comparison. De Morgan's laws and double-negation elimination are the same
    /// argument.
    /// </summary>
    private static BoundExpression Negation(BoundUnary unary)
    {
        if (unary.Operator != UnaryOperator.Not)
            return unary;

        switch (unary.Operand)
        {
            // NOT NOT x equals x in every case, NULL included, because NOT NULL is NULL.
            case BoundUnary { Operator: UnaryOperator.Not } doubleNegation:
                return doubleNegation.Operand;

            // The guard yields null for AND and OR, so those operators fall through to the De
            // Morgan cases below.
            case BoundBinary comparison when Complement(comparison.Operator) is { } negated:
                return comparison with { Operator = negated };

            case BoundBinary { Operator: BinaryOperator.And } conjunction:
                return new BoundBinary(
                    unary.Span,
                    unary.Type,
                    BinaryOperator.Or,
                    Not(conjunction.Left),
                    Not(conjunction.Right));

            case BoundBinary { Operator: BinaryOperator.Or } disjunction:
                return new BoundBinary(
                    unary.Span,
                    unary.Type,
                    BinaryOperator.And,
                    Not(disjunction.Left),
                    Not(disjunction.Right));

            // Negating NULL-testing completes the relational family of an even simpler operator.
            case BoundIsNull isNull:
                // IS NULL never yields NULL, so flipping IsNegated is exact: NOT (x IS NULL)
                // becomes x IS NOT NULL.
                return isNull with { IsNegated = !isNull.IsNegated };

            default:
                return unary;
        }

        // The new NOT nodes take the type of the negation they replace, not the type of their
        // operand.
        BoundExpression Not(BoundExpression operand) => new BoundUnary(
            operand.Span,
            unary.Type,
            UnaryOperator.Not,
            operand);
    }

    /// <summary>
    /// The complementary comparison operator, for comparisons that yield SQL boolean. Negating
    /// <c>&lt;</c> gives <c>&gt;=</c> and so on. Only the six relational operators
    /// participate; a <c>NULL</c> operand yields <c>NULL</c> from both sides, so the rewrite is exact.
    /// </summary>
    private static BinaryOperator? Complement(BinaryOperator @operator) => @operator switch
    {
        // = ↔ != is SQL's defined complement: each yields SQL boolean, so
        // NOT (x = y) and x != y are the same value in every case.
        BinaryOperator.Equal => BinaryOperator.NotEqual,
        BinaryOperator.NotEqual => BinaryOperator.Equal,
        BinaryOperator.Less => BinaryOperator.GreaterOrEqual,
        BinaryOperator.LessOrEqual => BinaryOperator.Greater,
        BinaryOperator.Greater => BinaryOperator.LessOrEqual,
        BinaryOperator.GreaterOrEqual => BinaryOperator.Less,
        _ => null,
    };

    /// <summary>
    /// The identity and absorbing Boolean laws:
    /// <c>x AND TRUE = x</c>, <c>x OR FALSE = x</c> (these keep <c>NULL</c> too, since
    /// <c>TRUE</c>/<c>FALSE</c> are never <c>NULL</c>), <c>x AND FALSE = FALSE</c>, and
    /// <c>x OR TRUE = TRUE</c>. The first two evaluate to exactly <c>x</c> for every value
    /// of <c>x</c>; the last two discard <c>x</c>.
    /// </summary>
    private static BoundExpression Connective(BoundBinary binary)
    {
        if (binary.Operator is not (BinaryOperator.And or BinaryOperator.Or))
            return binary;

        // Truth is null for anything but a non-NULL boolean literal, so a NULL literal is never
        // treated as TRUE or FALSE. NULL OR x is kept as written, while NULL AND TRUE reduces to
        // the NULL operand.
        var leftTruth = Truth(binary.Left);
        var rightTruth = Truth(binary.Right);

        if (binary.Operator == BinaryOperator.And)
        {
            // FALSE is the absorbing element for AND regardless of the other operand.
            if (leftTruth is false || rightTruth is false)
                return False(binary);

            if (leftTruth is true)
                return binary.Right;
            if (rightTruth is true)
                return binary.Left;
        }
        else
        {
            // TRUE is the absorbing element for OR regardless of the other operand.
            if (leftTruth is true || rightTruth is true)
                return True(binary);

            if (leftTruth is false)
                return binary.Right;
            if (rightTruth is false)
                return binary.Left;
        }

        return binary;
    }
    private static bool? Truth(BoundExpression expression) => expression is BoundLiteral
    {
        Value: { IsNullLike: false, TypeCode: ElvitiaTypeCode.Boolean } value,
    } ? value.AsBoolean : null;

    /// <summary>
    /// The replacement keeps the span and type of the whole connective, so the type at that
    /// position is unchanged.
    /// </summary>
    private static BoundLiteral True(BoundExpression source) => new(
        source.Span,
        source.Type,
        ElvitiaValue.FromBoolean(true));

    private static BoundLiteral False(BoundExpression source) => new(
        source.Span,
        source.Type,
        ElvitiaValue.FromBoolean(false));

    /// <summary>
    /// Replaces a fully constant expression with its runtime value, evaluated over no
    /// row. Anything that needs a row — a column, a parameter, a subquery — is left
    /// alone, and so are constants that evaluate to <c>NULL</c>: a <c>NULL</c> literal
    /// loses its declared type across a binary operator, which would distort the
    /// binder's type promise.
    /// </summary>
    private BoundExpression Fold(BoundExpression expression)
    {
        // A literal is already folded, and a non-constant would need a row, so neither one reaches
        // the evaluator.
        if (expression is BoundLiteral || !IsConstant(expression))
            return expression;

        try
        {
            // IsConstant has ruled out columns, slots, parameters and subqueries, so an empty row
            // is enough here.
            var value = this.evaluator.Evaluate(expression, Row.Empty);
            return value.IsNullLike ? expression : new BoundLiteral(expression.Span, expression.Type, value);
        }
        catch (Exception exception) when (exception is ElvitiaQueryException
            or InvalidOperationException or OverflowException or DivideByZeroException
            or FormatException or NotSupportedException)
        {
            // A constant that fails to evaluate — "abc" + 1, 1 / 0, CAST('x' AS INTEGER),
            // 9223372036854775807 + 1 — keeps its RUNTIME behavior instead of failing at
            // prepare time, so declining to fold is always safe.
            return expression;
        }
    }

    /// <summary>
    /// Whether <paramref name="expression"/> can be evaluated without a row. Only literals,
    /// operators over constants, and the foldable built-in functions qualify; anything else,
    /// a UDF included, is not folded.
    /// </summary>
    private static bool IsConstant(BoundExpression expression) => expression switch
    {
        BoundLiteral => true,
        BoundParameter or BoundColumn or BoundSlotReference or BoundAggregate
            or BoundSubquery or BoundJsonAccess or BoundJsonPredicate => false,
        BoundBinary binary => IsConstant(binary.Left) && IsConstant(binary.Right),
        BoundUnary unary => IsConstant(unary.Operand),
        BoundConversion conversion => IsConstant(conversion.Operand),
        BoundIsNull isNull => IsConstant(isNull.Operand),
        BoundIn @in => IsConstant(@in.Operand) && @in.Values.All(IsConstant),
        BoundLike like => IsConstant(like.Operand) && IsConstant(like.Pattern)
            && (like.Escape is null || IsConstant(like.Escape)),
        BoundCase @case => @case.Arms.All(arm => IsConstant(arm.When) && IsConstant(arm.Then))
            && (@case.Else is null || IsConstant(@case.Else)),
        BoundFunctionCall call => IsFoldable(call.Function) && call.Arguments.All(IsConstant),
        _ => false,
    };

    /// <summary>
    /// Only the functions listed here are folded; any other built-in function is left for runtime
    /// even when all its arguments are constant.
    /// </summary>
    private static bool IsFoldable(BuiltInFunction function) => function switch
    {
        BuiltInFunction.Lower or BuiltInFunction.Upper or BuiltInFunction.Trim
            or BuiltInFunction.LTrim or BuiltInFunction.RTrim or BuiltInFunction.Len
            => true,
        BuiltInFunction.Abs or BuiltInFunction.Round or BuiltInFunction.Floor
            or BuiltInFunction.Ceiling /* Power, Sqrt, Mod: not built-ins in this version */
            or BuiltInFunction.Sign
            => true,
        BuiltInFunction.Substring or BuiltInFunction.Replace or BuiltInFunction.Concat
            or BuiltInFunction.CharIndex
            => true,
        BuiltInFunction.Coalesce or BuiltInFunction.NullIf => true,
        _ => false,
    };
}
