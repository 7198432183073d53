/*
 * Turns parsed SQL expression trees into typed bound expressions, reporting name and type errors
 * as it goes but still returning a node so that binding can continue past a mistake.
 * BindExpression dispatches on the kind of syntax node, and most arms recurse back into it for
 * their operands. Binary operators, CASE, IN and BETWEEN find a common type with TypeSystem.Unify
 * and then wrap operands that need it through Convert. Column references walk the scope chain from
 * the innermost scope outward and record each matching source in _readSources. They also read
 * _viewGuard, while parameters read _inlineParameters and sequences read the catalog's default
 * schema.
 */
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

public sealed partial class Binder
{
    /// <summary>
    /// Boolean, Variant and Null operands pass through as they are. A numeric operand that
    /// TypeSystem.Coerce says converts to Boolean implicitly or with a runtime check is wrapped in
    /// a conversion to Boolean. Any other type is reported but still returned, so the caller keeps
    /// a node. The clause text only shapes the message; BindCase passes "WHEN", which gives "a WHEN
    /// clause needs a true/false value".
    /// </summary>
    private BoundExpression BindPredicate(Expression expression, string clause)
    {
        var bound = BindExpression(expression);
        if (bound.Type.Kind == Types.SqlTypeKind.Boolean
            || bound.Type.Kind == Types.SqlTypeKind.Variant
            || bound.Type.Kind == Types.SqlTypeKind.Null)
        {
            return bound;
        }
        if (bound.Type.IsNumeric
            && (Types.TypeSystem.Coerce(bound.Type, Types.SqlType.Boolean) is Types.CoercionResult.Implicit or Types.CoercionResult.RuntimeChecked))
        {
            return Convert(bound, Types.SqlType.Boolean);
        }
        Report(SqlErrorCode.TypeMismatch, expression.Span, $"a {clause} clause needs a true/false value, and this one is {bound.Type}");
        return bound;
    }

    /// <summary>
    /// Only the InExpression arms depend on their order: a value list is tried before a subquery,
    /// and an IN with neither falls through to the unsupported-syntax arm. A parameter is first
    /// replaced by any inline substitute. Otherwise its type comes from AutoParameterType, then
    /// DeclaredParameterType, and finally Variant, which leaves a comparison free to infer it
    /// later. Parentheses and COLLATE bind straight to their operand, so a collation is not carried
    /// onward. IS NULL is a non-nullable Boolean. NEXT VALUE FOR s, with a default schema of main,
    /// yields the key "seq:main.s".
    /// </summary>
    private BoundExpression BindExpression(Expression expression) => expression switch
    {
        LiteralExpression literal => new BoundLiteral(literal.Span, Types.SqlType.Of(literal.Value), literal.Value),
        ParameterExpression parameter => _inlineParameters is not null
                && _inlineParameters.TryGetValue(parameter.Name, out var substituted)
            ? substituted
            : new BoundParameter(parameter.Span,
                AutoParameterType(parameter.Name) ?? DeclaredParameterType(parameter.Name) ?? Types.SqlType.Variant,
                parameter.Name),
        ParenthesizedExpression parenthesized => BindExpression(parenthesized.Inner),
        ColumnReference reference => BindColumnReference(reference),
        JsonAccessExpression access => BindJsonAccess(access),
        JsonPredicateExpression predicate => new BoundJsonPredicate(predicate.Span, new Types.SqlType(Types.SqlTypeKind.Boolean, true),
            predicate.Predicate, BindExpression(predicate.Left), BindExpression(predicate.Right)),
        UnaryExpression unary => BindUnary(unary),
        BinaryExpression binary => BindBinary(binary),
        CastExpression cast => BindCast(cast),
        CaseExpression @case => BindCase(@case),
        IsNullExpression isNull => new BoundIsNull(isNull.Span, new Types.SqlType(Types.SqlTypeKind.Boolean, false),
            BindExpression(isNull.Operand), isNull.IsNegated),
        BetweenExpression between => BindBetween(between),
        InExpression @in when @in.Values is not null => BindIn(@in, @in.Values),
        InExpression @in when @in.Subquery is not null => BindSubquery(@in.Span, @in.Subquery, SubqueryKind.In, BindExpression(@in.Operand), @in.IsNegated),
        ExistsExpression exists => BindSubquery(exists.Span, exists.Subquery, SubqueryKind.Exists, null, exists.IsNegated),
        NextValueForExpression nextValue =>
            new BoundNextValueFor(nextValue.Span, Types.SqlType.Integer,
                "seq:" + (nextValue.Sequence.Schema?.Value ?? _catalog.DefaultSchema) + "." + nextValue.Sequence.Name.Value),
        ScalarSubqueryExpression scalar => BindSubquery(scalar.Span, scalar.Query, SubqueryKind.Scalar, null, false,
            scalar.OrderBy, scalar.Offset, scalar.Fetch),
        LikeExpression like => BindLike(like),
        WindowFunctionExpression window => BindWindowFunction(window),
        FunctionCallExpression call => BindFunctionCall(call),
        CollateExpression collate => BindExpression(collate.Operand),
        StarExpression star => ReportInvalid(SqlErrorCode.UnexpectedToken, star.Span, "* can only appear in a select list or as the argument to COUNT"),
        _ => ReportInvalid(SqlErrorCode.UnsupportedSyntax, expression.Span,
            expression.GetType().Name + " is recognised but not bound yet"),
    };

    /// <summary>
    /// Reports the error and hands back an Invalid node at the same span, so the expression switch
    /// can stay a single expression.
    /// </summary>
    private BoundExpression ReportInvalid(SqlErrorCode code, SourceSpan span, string message)
    {
        Report(code, span, message);
        return Invalid(span);
    }

    /// <summary>
    /// The last part of the dotted name is the column, and the part before it, if any, is matched
    /// against source aliases. Any earlier parts play no part in the lookup.
    /// </summary>
    private BoundExpression BindColumnReference(ColumnReference reference)
    {
        var parts = reference.Name.Parts;
        var name = parts[^1].Value;
        var qualifier = parts.Count >= 2 ? parts[^2].Value : null;

        BoundColumn? found = null;
        var ambiguous = false;
        // The loop stops after the first scope that yields a match, so an inner query's column
        // shadows an outer one of the same name. Within that scope, every source is still
        // searched, which is how duplicates are caught.
        for (var scope = _scope; scope is not null && found is null; scope = scope.Parent)
        {
            foreach (var source in scope.Sources)
            {
                // For the source the view guard covers, the requested name is mapped to its base
                // column. A null mapping means that source offers no such column and is skipped.
                var isViewGuarded = _viewGuard is { } guard && guard.SourceIndex == source.Index;
                if (qualifier is not null && !SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(qualifier, source.Alias))
                {
                    continue;
                }
                var wanted = isViewGuarded ? _viewGuard!.Value.BaseColumnFor(name) : name;
                if (wanted is null) continue;
                foreach (var column in source.Columns)
                {
                    if (!SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(column.Name, wanted))
                    {
                        continue;
                    }
                    // On a second match the first column is kept and returned, and AmbiguousColumn
                    // is reported as well. For example, bare id with sources a(id) and b(id)
                    // returns a's column plus the error.
                    if (found is not null)
                    {
                        ambiguous = true;
                    }
                    // Every matching source is recorded as read, including ones after the first
                    // match that are not returned.
                    _readSources.Add(source.Index);
                    // TypeOf makes the column nullable when its source sits on the null-extended
                    // side of an outer join in that scope.
                    found ??= new BoundColumn(reference.Span, TypeOf(column, scope, source.Index), source.Index, column);
                }
            }
        }
        if (ambiguous)
        {
            Report(SqlErrorCode.AmbiguousColumn, reference.Span,
                $"'{name}' matches columns in more than one source — qualify it with an alias");
        }
        if (found is not null)
        {
            return found;
        }
        // A bare name that is not a column may be a built-in function that takes no arguments, such as
        // CURRENT_DATE; it binds here as that function. A column of the same name still wins.
        if (qualifier is null
            && BuiltInFunctions.TryLookup(name, out var niladic)
            && niladic.MinArguments == 0 && niladic.MaxArguments == 0 && !niladic.IsAggregate)
        {
            // A niladic function that declares no return type binds as Variant.
            return new BoundFunctionCall(reference.Span, niladic.ReturnType ?? SqlType.Variant, niladic.Function,
                Array.Empty<BoundExpression>(), false);
        }
        // The message lists the aliases in scope and any close column name, or says the query has
        // no source at all.
        Report(SqlErrorCode.UnknownColumn, reference.Span,
            CurrentSources.Count == 0
                ? $"there is no column called '{reference.Name}' — this query has no source"
                : $"there is no column called '{reference.Name}' in {DescribeSources()}"
                    + Suggestion.Phrase(name, ColumnsInScope()));
        return Invalid(reference.Span);
    }

    /// <summary>
    /// Two sources with aliases a and b give the text 'a', 'b'.
    /// </summary>
    private string DescribeSources() =>
        string.Join(", ", CurrentSources.Select(source => "'" + source.Alias + "'"));

    /// <summary>
    /// A column on the null-extended side of an outer join is reported as nullable even where the schema says
    /// otherwise, because for those rows it is.
    /// </summary>
    private static SqlType TypeOf(CatalogColumn column, Scope scope, int sourceIndex) =>
        scope.NullExtended.Contains(sourceIndex) ? column.Type.WithNullability(true) : column.Type;

    /// <summary>
    /// Source and path are both bound before any check, and a source that is not Variant or Json is
    /// reported while the node is still built. Only a UTF-8 string literal path is interned into
    /// the catalog's path table to get a PathId; any other path leaves it null. Scalar mode yields
    /// Variant, and every other mode yields Json.
    /// </summary>
    private BoundExpression BindJsonAccess(JsonAccessExpression access)
    {
        var source = BindExpression(access.Source);
        var path = BindExpression(access.Path);
        if (source.Type.Kind is not (SqlTypeKind.Variant or SqlTypeKind.Json))
        {
            Report(SqlErrorCode.TypeMismatch, access.Source.Span, $"-> and ->> read a document, and this is {source.Type}");
        }
        PathId? pathId = null;
        if (path is BoundLiteral { Value.TypeCode: ElvitiaTypeCode.Utf8 } literal)
        {
            pathId = _catalog.Paths.Intern(literal.Value.AsString);
        }
        var type = access.Mode == JsonAccessMode.Scalar ? SqlType.Variant : SqlType.Json;
        return new BoundJsonAccess(access.Span, type, source, path, access.Mode, pathId);
    }

    private BoundExpression BindUnary(UnaryExpression unary)
    {
        var operand = BindExpression(unary.Operand);
        // NOT always yields Boolean and keeps the operand's nullability, while a sign keeps the
        // operand's own type.
        var type = unary.Operator == UnaryOperator.Not ? new SqlType(SqlTypeKind.Boolean, operand.Type.IsNullable) : operand.Type;
        // A sign accepts numbers, variants and a bare NULL; anything else is reported, but the
        // node is built anyway.
        if (unary.Operator is UnaryOperator.Identity or UnaryOperator.Negate && !operand.Type.IsNumeric && !operand.Type.IsVariant && operand.Type.Kind != SqlTypeKind.Null)
        {
            Report(SqlErrorCode.TypeMismatch, unary.Span, $"a sign needs a number, and this is {operand.Type}");
        }
        return new BoundUnary(unary.Span, type, unary.Operator, operand);
    }

    private BoundExpression BindBinary(BinaryExpression binary)
    {
        var left = BindExpression(binary.Left);
        var right = BindExpression(binary.Right);
        // AND and OR return early with a nullable Boolean, and their operands are neither checked
        // nor converted.
        if (binary.Operator is BinaryOperator.And or BinaryOperator.Or)
        {
            return new BoundBinary(binary.Span, new Types.SqlType(Types.SqlTypeKind.Boolean, true), binary.Operator, left, right);
        }

        var comparison = binary.Operator is BinaryOperator.Equal or BinaryOperator.NotEqual or BinaryOperator.Less
            or BinaryOperator.LessOrEqual or BinaryOperator.Greater or BinaryOperator.GreaterOrEqual;
        // In a comparison, a parameter that has no type of its own takes the type of the other operand.
        if (comparison)
        {
            // Left is inferred from right first, then right from the possibly updated left. Two
            // untyped parameters stay Variant, because a Variant peer gives nothing to copy.
            left = InferParameterTypeFromPeer(left, right);
            right = InferParameterTypeFromPeer(right, left);
        }
        var common = Types.TypeSystem.Unify(left.Type, right.Type);
        // When no common type exists, a String operand compared with a DateTimeOffset operand is
        // converted implicitly to DateTimeOffset. The comparison then proceeds on that type
        // instead of failing.
        if (common is null && comparison && left.Type.Kind == SqlTypeKind.DateTimeOffset && right.Type.Kind == SqlTypeKind.String)
        {
            right = new BoundConversion(right.Span, left.Type, right, true, false);
            common = left.Type;
        }
        else if (common is null && comparison && right.Type.Kind == SqlTypeKind.DateTimeOffset && left.Type.Kind == SqlTypeKind.String)
        {
            left = new BoundConversion(left.Span, right.Type, left, true, false);
            common = right.Type;
        }
        if (common is null)
        {
            Report(SqlErrorCode.TypeMismatch, binary.Span, $"{left.Type} and {right.Type} have no common type — write a cast to say which is meant");
            // After a mismatch the operands are left unconverted and the node is typed Variant, so
            // expressions built on top of it still bind.
            return new BoundBinary(binary.Span, Types.SqlType.Variant, binary.Operator, left, right);
        }
        var unified = common.Value;
        // Types such as documents unify but cannot be ordered or compared; this is reported, and
        // binding still continues.
        if (comparison && !unified.IsComparable)
        {
            Report(SqlErrorCode.TypeMismatch, binary.Span, $"{unified} cannot be compared — extract a path from it first");
        }
        // Both operands are brought to the common type; one already of that type is left as it is.
        left = Convert(left, unified);
        right = Convert(right, unified);
        // A comparison yields Boolean with the unified nullability, while arithmetic yields the
        // unified type itself. For example, an Integer column compared with an untyped parameter
        // gives the parameter the Integer type and the comparison an Integer-derived Boolean.
        var type = comparison ? new Types.SqlType(Types.SqlTypeKind.Boolean, unified.IsNullable) : unified;
        return new BoundBinary(binary.Span, type, binary.Operator, left, right);
    }

    /// <summary>
    /// A parameter still typed as a variant takes the type of its peer, when the peer's type is known.
    /// Any other operand is returned unchanged.
    /// </summary>
    private static BoundExpression InferParameterTypeFromPeer(BoundExpression expression, BoundExpression peer)
    {
        // Inference rebuilds the parameter with a record with-expression, so the node passed in is
        // left unchanged.
        if (expression is not BoundParameter parameter)
        {
            return expression;
        }
        if (peer.Type.IsVariant || peer.Type.Kind == SqlTypeKind.Null)
        {
            return expression;
        }
        return parameter.Type.IsVariant ? parameter with { Type = peer.Type } : expression;
    }

    /// <summary>
    /// Identity returns the same node. Implicit and runtime-checked coercions are wrapped in an
    /// implicit, non-try conversion. Any other result, including an impossible one, returns the
    /// expression unchanged and reports nothing here.
    /// </summary>
    private BoundExpression Convert(BoundExpression expression, Types.SqlType target) =>
        Types.TypeSystem.Coerce(expression.Type, target) switch
        {
            Types.CoercionResult.Identity => expression,
            Types.CoercionResult.Implicit or Types.CoercionResult.RuntimeChecked =>
                new BoundConversion(expression.Span, target, expression, IsImplicit: true, IsTry: false),
            _ => expression,
        };

    /// <summary>
    /// An unknown type name is reported with a close known name and yields Invalid.
    /// </summary>
    private BoundExpression BindCast(CastExpression cast)
    {
        var operand = BindExpression(cast.Operand);
        var name = cast.TargetType.Name.Name.Value;
        if (!Types.TypeSystem.TryResolveName(name, out var kind))
        {
            Report(SqlErrorCode.UnknownType, cast.TargetType.Span,
                $"there is no type called '{name}'" + Suggestion.Phrase(name, Types.TypeSystem.KnownTypeNames));
            return Invalid(cast.Span);
        }
        var arguments = cast.TargetType.Arguments;
        // Missing type arguments take defaults: DECIMAL gets precision 18 and scale 0, so
        // DECIMAL(10) becomes precision 10 and scale 0. STRING and BINARY get MaxLength -1, VECTOR
        // gets 0 dimensions, and every cast target is nullable.
        SqlType target = kind switch
        {
            SqlTypeKind.Decimal => new SqlType(kind, true, Precision: arguments.Count > 0 ? arguments[0] : 18, Scale: arguments.Count > 1 ? arguments[1] : 0),
            SqlTypeKind.String or SqlTypeKind.Binary => new SqlType(kind, true, MaxLength: arguments.Count > 0 ? arguments[0] : -1),
            SqlTypeKind.Vector => new SqlType(kind, true, Dimensions: arguments.Count > 0 ? arguments[0] : 0),
            _ => new SqlType(kind, true),
        };
        // An impossible conversion is reported, but an explicit conversion node is still returned
        // carrying the cast's IsTry flag.
        if (Types.TypeSystem.Coerce(operand.Type, target) == Types.CoercionResult.Impossible)
        {
            Report(SqlErrorCode.TypeMismatch, cast.Span, $"{operand.Type} cannot be converted to {target} at all");
        }
        return new BoundConversion(cast.Span, target, operand, IsImplicit: false, IsTry: cast.IsTry);
    }

    private BoundExpression BindCase(CaseExpression @case)
    {
        // With an operand the CASE is the simple form, so each WHEN value is compared for equality
        // with it. Without one, each WHEN is bound as a predicate.
        var operand = @case.Operand is null ? null : BindExpression(@case.Operand);
        var arms = new List<BoundCaseArm>(@case.Arms.Count);
        Types.SqlType? result = null;
        foreach (var arm in @case.Arms)
        {
            BoundExpression condition;
            if (operand is null)
            {
                condition = BindPredicate(arm.When, "WHEN");
            }
            else
            {
                var when = BindExpression(arm.When);
                // Each arm unifies the operand with its own WHEN value separately, so different
                // arms may convert the operand to different types.
                var unified = Types.TypeSystem.Unify(operand.Type, when.Type);
                if (unified is null)
                {
                    Report(SqlErrorCode.TypeMismatch, arm.When.Span, $"{operand.Type} cannot be compared with {when.Type}");
                    unified = Types.SqlType.Variant;
                }
                condition = new BoundBinary(arm.When.Span, new Types.SqlType(Types.SqlTypeKind.Boolean, true),
                    BinaryOperator.Equal, Convert(operand, unified.Value), Convert(when, unified.Value));
            }
            var then = BindExpression(arm.Then);
            // The first THEN sets the result type, and each later THEN is unified into it. After a
            // failure the result is Variant, and later arms unify against Variant.
            result = result is null ? then.Type : Types.TypeSystem.Unify(result.Value, then.Type);
            if (result is null)
            {
                Report(SqlErrorCode.TypeMismatch, arm.Then.Span, "the arms of a CASE have no common type — write a cast to say which is meant");
                result = Types.SqlType.Variant;
            }
            arms.Add(new BoundCaseArm(condition, then));
        }
        BoundExpression? elseArm = null;
        if (@case.Else is not null)
        {
            elseArm = BindExpression(@case.Else);
            // Falling back to the ELSE type covers a CASE whose arm list is empty.
            result = Types.TypeSystem.Unify(result ?? elseArm.Type, elseArm.Type);
            if (result is null)
            {
                Report(SqlErrorCode.TypeMismatch, @case.Else.Span, "the arms of a CASE have no common type — write a cast to say which is meant");
                result = Types.SqlType.Variant;
            }
        }
        // A CASE with no ELSE produces null for the rows it does not match.
        var type = (result ?? Types.SqlType.Variant).WithNullability(true);
        return new BoundCase(@case.Span, type, arms, elseArm);
    }

    private BoundExpression BindBetween(BetweenExpression between)
    {
        // BETWEEN is bound as the pair of comparisons it stands for, so each bound gets the same parameter
        // typing and conversions as a written comparison would.
        var range = BindBinary(new BinaryExpression(between.Span, BinaryOperator.And,
            new BinaryExpression(between.Span, BinaryOperator.GreaterOrEqual, between.Operand, between.Lower),
            new BinaryExpression(between.Span, BinaryOperator.LessOrEqual, between.Operand, between.Upper)));
        // x BETWEEN 1 AND 5 becomes x >= 1 AND x <= 5, with the operand syntax bound twice. NOT
        // BETWEEN wraps that whole conjunction in a nullable-Boolean NOT.
        return between.IsNegated
            ? new BoundUnary(between.Span, new Types.SqlType(Types.SqlTypeKind.Boolean, true), UnaryOperator.Not, range)
            : range;
    }

    /// <summary>
    /// The common type starts as the operand's type and absorbs each value in turn. Only after the
    /// loop are the operand and all the values converted to the final type, so earlier items also
    /// take a type widened by later ones.
    /// </summary>
    private BoundExpression BindIn(InExpression @in, IReadOnlyList<Expression> values)
    {
        var operand = BindExpression(@in.Operand);
        var bound = new List<BoundExpression>(values.Count);
        Types.SqlType common = operand.Type;
        foreach (var value in values)
        {
            var item = BindExpression(value);
            var unified = Types.TypeSystem.Unify(common, item.Type);
            if (unified is null)
            {
                // The message cites the operand's type, although the value was unified against the
                // running common type. After a failure the common type becomes Variant for the
                // values that follow.
                Report(SqlErrorCode.TypeMismatch, value.Span, $"{item.Type} cannot be compared with {operand.Type}");
                unified = Types.SqlType.Variant;
            }
            common = unified.Value;
            bound.Add(item);
        }
        return new BoundIn(@in.Span, new Types.SqlType(Types.SqlTypeKind.Boolean, true), Convert(operand, common),
            bound.Select(value => Convert(value, common)).ToList(), @in.IsNegated);
    }
}
