using System.Globalization;
using AlnoVio.Json;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Types;
using AlnoVio.Udf;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Evaluates expressions against rows - ADR 0002's ② and §8.3's point 1.</summary>
/// <remarks>
/// SQL three-valued logic where ADR 0002 §8.3 dictates it: comparing with a null-like value gives
/// null-like, and AND/OR judge it by what the other side decides. A condition that comes out
/// null-like is treated as false by whoever consumes it — that is a rule about <i>consuming</i> a
/// condition, so it lives in the operators' filters, not in this method. Keeping them apart is what
/// lets NOT and CASE have the right answer.
/// </remarks>
public sealed class ExpressionEvaluator
{
    private readonly PathDictionary _paths;

    /// <summary>Maps a (source, column) pair to its position in a row. Filled by the planner once it knows the layout.</summary>
    public Dictionary<(int Source, string Column), int> ColumnLayout { get; } = new();

    /// <summary>
    /// Maps a (source, path) pair to its position in a row whose source carries narrowed JSON slots.
    /// </summary>
    public Dictionary<(int Source, PathId Path), int> PathLayout { get; } = new();

    /// <summary>Parameter values bound for one roundtrip, keyed by name including the leading @.</summary>
    public Dictionary<string, ElvitiaValue> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The plan each subquery expression evaluates — the planner fills this in.</summary>
    /// <remarks>
    /// The binder and the expression nodes stay outside the operator layer, so a subquery's plan
    /// rides in beside the expression rather than inside it. Reference identity is right here:
    /// each <see cref="BoundSubquery"/> is a distinct node the planner also walked, so it is the
    /// same object and its <c>GetHashCode</c> is the only key that matters.
    /// </remarks>
    public Dictionary<BoundSubquery, QueryOperator> Subqueries { get; } =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The current row of the query a correlated subquery sits inside.
    /// </summary>
    /// <remarks>
    /// A correlated subquery is planned once, against this one evaluator, but executed once per
    /// outer row. Setting the field around that execution is what makes the qualified outer
    /// columns the sub-binder let through visible to the inner plan: they evaluate against it
    /// and read the same value each time — which is what "correlated" means.
    /// </remarks>
    public Row OuterRow { get; set; } = Row.Empty;

    /// <summary>
    /// The path dictionary is used by every JSON path lookup and JSON parse that this evaluator
    /// performs.
    /// </summary>
    public ExpressionEvaluator(PathDictionary paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    /// <summary>The counters IDENTITY columns draw from — shared with statement execution (ADR 0017).</summary>
    public IdentityAllocator? Identities { get; set; }

    /// <summary>Evaluates an expression against one row.</summary>
    public ElvitiaValue Evaluate(BoundExpression expression, Row row)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(row);

        // Each case dispatches on the bound node's runtime type. Child nodes are evaluated on
        // demand by each handler, which is what makes CASE, COALESCE, AND and OR lazy.
        return expression switch
        {
            BoundLiteral literal => literal.Value,
            BoundColumn column => row[ColumnIndex(column)],
            BoundSlotReference slot => row[slot.Slot],
            BoundIdentity identity => EvaluateIdentity(identity),
            BoundNextValueFor next => EvaluateNextValue(next),
            BoundConversion conversion => EvaluateConversion(conversion, row),
            BoundUnary unary => EvaluateUnary(unary, row),
            BoundBinary binary => EvaluateBinary(binary, row),
            BoundIsNull isNull => EvaluateIsNull(isNull, row),
            BoundIn inList => EvaluateIn(inList, row),
            BoundLike like => EvaluateLike(like, row),
            BoundCase caseExpr => EvaluateCase(caseExpr, row),
            BoundJsonAccess access => EvaluateJsonAccess(access, row),
            BoundJsonPredicate predicate => EvaluateJsonPredicate(predicate, row),
            BoundFunctionCall call => EvaluateScalarFunction(call, row),
            BoundUserFunctionCall user => EvaluateUserFunction(user, row),
            BoundExternalFunctionCall external => EvaluateExternalFunction(external, row),

            // A parameter's value is bound for the roundtrip (ADR 0005).
            BoundParameter parameter => Parameter(parameter),

            // A subquery's value is the plan the planner built for it, run against THIS row
            // when it is correlated and once overall when it is not.
            BoundSubquery subquery => EvaluateSubquery(subquery, row),

            // An aggregate's value is computed by the Aggregate operator into the row it emits; by
            // the time it is evaluated here it is already a column. Reaching this case means the
            // plan was built without the grouping operator ADR 0006 requires.
            BoundAggregate aggregate => throw new InvalidOperationException(
                aggregate.Function + " is an aggregate and has no value for a single row — " +
                "the plan is missing a grouping operator"),

            // A plan can still carry a construct the interpreter does not run yet, so this says
            // what happened rather than asserting that it cannot.
            _ => throw new NotSupportedException(
                $"the interpreter cannot evaluate {expression.GetType().Name} yet"),
        };
    }

    /// <summary>
    /// Hands out the next value of an <c>IDENTITY</c> column — the same answer the EXECUTE
    /// INSERT handler would give, because both ask the one
    /// <see cref="IdentityAllocator"/> on the way through the SQL ABI.
    /// </summary>
    private ElvitiaValue EvaluateIdentity(BoundIdentity identity)
    {
        // Each evaluation draws a fresh value, so every row gets its own value.
        var allocator = Identities ?? throw new InvalidOperationException(
            "IDENTITY allocation requires an IdentityAllocator on the evaluator");
        return ElvitiaValue.FromInt64(allocator.Next(identity.Key, identity.Seed, identity.Increment));
    }

    /// <summary>
    /// Hands out the next value of a <c>SEQUENCE</c> — the same answer the EXECUTE
    /// handler would give, because both call the one
    /// <see cref="IdentityAllocator.TryNextSequence"/> on the way through the SQL ABI.
    /// </summary>
    private ElvitiaValue EvaluateNextValue(BoundNextValueFor next)
    {
        var allocator = Identities ?? throw new InvalidOperationException(
            "NEXT VALUE FOR requires an IdentityAllocator on the evaluator");
        // An unknown sequence key is an error, not a null value.
        var value = allocator.TryNextSequence(next.Key)
            ?? throw new InvalidOperationException(
                "there is no sequence called '" + next.Key + "' — CREATE SEQUENCE first");
        return ElvitiaValue.FromInt64(value);
    }

    /// <summary>
    /// A column missing from the layout means the planner did not register it. This throws rather
    /// than reading some other slot.
    /// </summary>
    private int ColumnIndex(BoundColumn column)
    {
        if (!ColumnLayout.TryGetValue((column.SourceIndex, column.Column.Name), out var index))
        {
            throw new InvalidOperationException(
                $"column '{column.Column.Name}' from source {column.SourceIndex} is not in the row layout");
        }

        return index;
    }

    /// <summary>
    /// The position of a column or slot reference's value in the rows <see cref="Evaluate"/> is
    /// shown — or <c>false</c> for anything else. The planner fills <see cref="ColumnLayout"/>
    /// before running the keys through here.
    /// </summary>
    public bool TryResolveSlot(BoundExpression expression, out int slot)
    {
        ArgumentNullException.ThrowIfNull(expression);
        switch (expression)
        {
            case BoundSlotReference reference:
                slot = reference.Slot;
                return true;
            case BoundColumn column:
                return ColumnLayout.TryGetValue((column.SourceIndex, column.Column.Name), out slot);
            default:
                // -1 is never a valid slot, so it marks the failure case.
                slot = -1;
                return false;
        }
    }

    private ElvitiaValue Parameter(BoundParameter parameter)
    {
        // Bound parameters are looked up first, so a bound parameter with the same name as a
        // session setting wins over it.
        if (Parameters.TryGetValue(parameter.Name, out var value))
        {
            return value;
        }

        // A session setting is not supplied by the statement like a bound parameter is, but it is
        // every bit as per-roundtrip — and constant.
        if (Session(parameter.Name) is { } setting)
        {
            return setting;
        }

        // An unbound parameter is null.
        return ElvitiaValue.Null;
    }

    /// <summary>
    /// The values of the session settings the text protocol surfaces (ADR 0009).
    /// </summary>
    private static ElvitiaValue? Session(string name) => name.ToUpperInvariant() switch
    {
        "@@VERSION" => ElvitiaValue.FromString(ElvitiaVersion.Current),
        _ => null,
    };

    /// <summary>
    /// The unary operators: NOT keeps three-valued logic, the others give null-like for a
    /// null-like operand.
    /// </summary>
    private ElvitiaValue EvaluateUnary(BoundUnary unary, Row row)
    {
        var operand = Evaluate(unary.Operand, row);

        if (unary.Operator == UnaryOperator.Not)
        {
            // NOT is the odd one: it keeps the null [three-valued logic, ADR 0002 §8.3].
            return operand.IsNullLike ? ElvitiaValue.Null : ElvitiaValue.FromBoolean(!operand.AsBoolean);
        }

        // Negation and the other unary operators give null-like for a null-like operand.
        if (operand.IsNullLike)
        {
            return ElvitiaValue.Null;
        }

        return unary.Operator switch
        {
            UnaryOperator.Negate => Negate(operand),
            UnaryOperator.Identity => operand,
            _ => ElvitiaValue.FromInt64(~operand.AsInt64),
        };
    }

    /// <summary>
    /// Negation keeps the numeric type, and non-numbers give null-like.
    /// </summary>
    private static ElvitiaValue Negate(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Int64 => ElvitiaValue.FromInt64(-value.AsInt64),
        ElvitiaTypeCode.Decimal => ElvitiaValue.FromDecimal(-value.AsDecimal),
        ElvitiaTypeCode.Double => ElvitiaValue.FromDouble(-value.AsDouble),
        _ => ElvitiaValue.Null,
    };

    /// <summary>
    /// <c>CASE WHEN</c> (ADR 0002 §8.3, ADR 0004 item 8 [5a]).
    /// </summary>
    /// <remarks>
    /// CASE evaluates ONLY the arm it picks - its other branches are not evaluated at all, so
    /// <c>CASE WHEN 1 = 2 THEN 1/0 ELSE 3 END</c> is 3, not a divide-by-zero (ADR 0004 item 8 [5a])
    /// - and a NULL-like WHEN condition falls through to the next arm, or to ELSE, rather than
    /// matching (a condition that is null-like is not true, ADR 0002 §8.3).
    /// </remarks>
    private ElvitiaValue EvaluateCase(BoundCase @case, Row row)
    {
        foreach (var arm in @case.Arms)
        {
            // A WHEN that is null-like, or not boolean, does not match, and evaluation moves on to
            // the next arm.
            if (IsTrue(Evaluate(arm.When, row)))
            {
                return Evaluate(arm.Then, row);
            }
        }

        // With no ELSE, a CASE that matches no arm gives Null.
        return @case.Else is null ? ElvitiaValue.Null : Evaluate(@case.Else, row);
    }

    /// <summary>
    /// A subquery's value, depending on its kind (ADR 0004 item 6 [5]).
    /// </summary>
    /// <remarks>
    /// The plan was built before execution — the executor is a pure interpreter (ADR 0006). A
    /// correlated plan reads the outer row through <see cref="OuterRow"/>, which is pointed at
    /// the current row for the duration of the run.
    /// Hosting the plan on the evaluator rather than holding it in the expression is what lets the
    /// expression nodes stay outside the operator layer — see the dependency rule in ADR 0006.
    ///
    /// EXISTS is about whether the plan produced ANY row — its selected list is never evaluated. IN
    /// is three-valued logic again (ADR 0002 §8.3): a null-like operand is null-like, and a
    /// non-matching list is still null-like rather than false when the list held a null-like row.
    /// </remarks>
    private ElvitiaValue EvaluateSubquery(BoundSubquery subquery, Row row)
    {
        if (!Subqueries.TryGetValue(subquery, out var plan))
        {
            throw new InvalidOperationException(
                "this subquery has no plan — the planner did not visit the expression holding it");
        }

        // The IN operand is evaluated before OuterRow is repointed, so it reads the same outer row
        // as the rest of the enclosing expression. EXISTS and scalar kinds never use an operand,
        // and Undefined marks that.
        var operand = subquery.Kind == SubqueryKind.In && subquery.Operand is not null
            ? Evaluate(subquery.Operand, row)
            : ElvitiaValue.Undefined;

        // A correlated plan reads its outer columns out of whatever row the evaluator is pointed
        // at, and the outer query is iterating too — so this evaluator must point at THAT row for
        // exactly the duration of this plan's run and back afterwards: a nested subquery, or the
        // next outer row's, reads it in between.
        var previousOuter = OuterRow;
        // From here until the finally block restores it, anything that reads OuterRow sees the row
        // being evaluated. A nested subquery saves and restores in turn, so the values stack
        // correctly however deep the nesting goes.
        OuterRow = row;
        try
        {
            return subquery.Kind switch
            {
                SubqueryKind.Scalar => Scalar(plan),
                SubqueryKind.Exists => Exists(plan, subquery.IsNegated),
                _ => InSubquery(plan, operand, subquery.IsNegated),
            };
        }
        finally
        {
            // This runs even when the plan throws, so a failed subquery cannot leave the evaluator
            // pointed at a stale outer row.
            OuterRow = previousOuter;
        }
    }

    private static ElvitiaValue Exists(QueryOperator plan, bool isNegated)
    {
        var found = false;
        plan.Execute(_ =>
        {
            found = true;

            // One row answers EXISTS (ADR 0004 item 6 [5]): running the inner query past it would
            // be needless I/O, and for a correlated plan needless I/O once per OUTER row.
            return false;
        });
        // Negation is an XOR: found=true with NOT EXISTS gives false, and found=false with NOT
        // EXISTS gives true. EXISTS itself never yields null.
        return ElvitiaValue.FromBoolean(found != isNegated);
    }

    private static ElvitiaValue Scalar(QueryOperator plan)
    {
        var value = ElvitiaValue.Null;
        var count = 0;
        plan.Execute(row =>
        {
            value = row[0];
            // The callback stops the plan at the second row. count can therefore only end at 0, 1
            // or 2, and 2 means "more than one".
            return ++count < 2;   // a second row is already a violation - no need to scan the rest
        });

        // No row is NULL (ADR 0004 item 6 [5] - a subquery used as a value yields null-like
        // rather than an error); more than one is the statement's mistake.
        return count <= 1
            ? value
            : throw new ElvitiaQueryException("a subquery used as a value returned more than one row");
    }

    private static ElvitiaValue InSubquery(QueryOperator plan, ElvitiaValue operand, bool isNegated)
    {
        // A null-like operand answers null-like without running the plan at all.
        if (operand.IsNullLike)
        {
            return ElvitiaValue.Null;
        }

        var matched = false;
        var sawNull = false;
        // Rows are read until the first match. For example, 3 IN (NULL, 3) is true, 3 IN (1, NULL)
        // is null-like, and 3 NOT IN (1, NULL) is null-like too.
        plan.Execute(row =>
        {
            var value = row[0];
            if (value.IsNullLike)
            {
                sawNull = true;
                return true;   // keep reading - a later row may match and make the answer decidable
            }

            // Compare exactly as the IN list does rather than as SQL's implicit conversion would,
            // which this internal layer has none of.
            if (Compare(operand, value) != 0)
            {
                return true;
            }

            matched = true;
            return false;   // decidable the moment one row matches
        });

        if (matched)
        {
            return ElvitiaValue.FromBoolean(!isNegated);
        }

        // A NULL in the list is "null-like rather than false" (ADR 0004 item 6 [5]).
        return sawNull ? ElvitiaValue.Null : ElvitiaValue.FromBoolean(isNegated);
    }

    private ElvitiaValue EvaluateJsonAccess(BoundJsonAccess access, Row row)
    {
        // A pinned access resolved to a slot: read it straight out of the row
        // (ADR 0015 §2.2). The scan already did the decode, so the value is
        // simply where the row says it is.
        if (access.Mode == JsonAccessMode.Scalar && access.PinnedPath is { } pinned &&
            access.Source is BoundColumn pinnedColumn &&
            PathLayout.TryGetValue((pinnedColumn.SourceIndex, pinned), out var slot) && slot < row.Length)
        {
            return row[slot];
        }

        var source = Evaluate(access.Source, row);
        var pathValue = Evaluate(access.Path, row);
        // A non-text path yields Undefined, not Null, so the result reads as a missing value, the
        // same as a path that resolves to nothing.
        if (source.IsNullLike || pathValue.TypeCode != ElvitiaTypeCode.Utf8)
        {
            return ElvitiaValue.Undefined;
        }

        var value = JsonPath.Extract(_paths, source, pathValue.AsString);

        // In this mode an array or object result reads undefined rather than being returned.
        if (access.Mode == JsonAccessMode.Scalar &&
            value.TypeCode is ElvitiaTypeCode.Array or ElvitiaTypeCode.Object)
        {
            return ElvitiaValue.Undefined;
        }

        return value;
    }

    private ElvitiaValue EvaluateJsonPredicate(BoundJsonPredicate predicate, Row row)
    {
        var left = Evaluate(predicate.Left, row);
        var right = Evaluate(predicate.Right, row);
        if (left.IsNullLike || right.IsNullLike)
        {
            return ElvitiaValue.Null;
        }

        return predicate.Predicate switch
        {
            // Existence: the path resolves to a value - a hole reads undefined.
            JsonPredicate.PathExists => right.TypeCode != ElvitiaTypeCode.Utf8
                ? ElvitiaValue.Null
                : ElvitiaValue.FromBoolean(!JsonPath.Extract(_paths, left, right.AsString).IsUndefined),
            // Containment: every property and element of the needle is in the haystack.
            JsonPredicate.Contains => ElvitiaValue.FromBoolean(JsonPath.Contains(left, right)),
            _ => ElvitiaValue.FromBoolean(JsonPath.Contains(right, left)),
        };
    }

    private ElvitiaValue EvaluateExternalFunction(BoundExternalFunctionCall call, Row row)
    {
        // A function marked external but carrying no scalar plugin instance is a configuration
        // error, raised before any argument is evaluated.
        if (call.Function.External is not IElvitiaScalarUdf binary)
        {
            throw new InvalidOperationException(
                "binary function '" + call.Function.QualifiedName + "' has no scalar plugin instance");
        }

        // Evaluate each argument through the expression evaluator and hand them over as a
        // span. The span is only valid for the duration of the call — the plugin must not
        // retain a reference after it returns.
        var args = new ElvitiaValue[call.Arguments.Count];
        // All arguments are evaluated left to right before the call, null-like ones included. The
        // plugin receives them as they are.
        for (var i = 0; i < call.Arguments.Count; i++)
        {
            args[i] = Evaluate(call.Arguments[i], row);
        }

        return binary.Invoke(args);
    }

    private ElvitiaValue EvaluateUserFunction(BoundUserFunctionCall call, Row row)
    {
        // Call-scoped bindings that shadow any caller variable of the same name and restore it on
        // exit — a recursive or subquery-nested call must not clobber the enclosing value.
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Touch saves a name's value only on its first write within this call, so the finally
        // block restores the caller's value and not some intermediate one. Existed=false means the
        // name was absent before the call and is removed again afterwards.
        var saved = new Dictionary<string, (ElvitiaValue Value, bool Existed)>(StringComparer.OrdinalIgnoreCase);

        void Touch(string name)
        {
            if (!touched.Add(name))
            {
                return;
            }

            var existed = Parameters.TryGetValue(name, out var previous);
            saved[name] = (existed ? previous : default, existed);
        }

        // Every argument is evaluated, in parameter order and against the caller's row and
        // variables, before any parameter is bound, so a later argument never reads an earlier
        // parameter's new value.
        var arguments = new ElvitiaValue[call.Function.Parameters.Count];
        for (var i = 0; i < arguments.Length; i++)
        {
            arguments[i] = Evaluate(call.Arguments[i], row);
        }

        for (var i = 0; i < call.Function.Parameters.Count; i++)
        {
            var name = call.Function.Parameters[i].Name;
            Touch(name);
            Parameters[name] = arguments[i];
        }

        try
        {
            // Touch is passed down so that DECLARE and SET inside the body, at any nesting depth,
            // are saved and restored too.
            var (returned, flow) = RunRoutineOps(call.Body, Touch);
            if (flow == RoutineFlow.Returned && returned is { } value)
            {
                return value;
            }

            // Only a RETURN with a value exits normally. A BREAK or CONTINUE that escapes every
            // WHILE surfaces here, and so does a body that ends without RETURN. Each of these is
            // an error, not a null result.
            throw flow is RoutineFlow.Break or RoutineFlow.Continue
                ? new InvalidOperationException("function '" + call.Function.QualifiedName + "' used BREAK/CONTINUE outside a WHILE")
                : new InvalidOperationException("function '" + call.Function.QualifiedName + "' ran off the end of its body without RETURN");
        }
        finally
        {
            // This runs on success and on exception alike, so a throwing function body still
            // leaves Parameters as the caller had them.
            foreach (var (name, (value, existed)) in saved)
            {
                if (existed)
                {
                    Parameters[name] = value;
                }
                else
                {
                    Parameters.Remove(name);
                }
            }
        }
    }

    /// <summary>
    /// The body has no row of its own, so every expression runs against Row.Empty and sees only
    /// variables held in Parameters. The returned flow tells the caller why the list stopped.
    /// Fallthrough means every op ran.
    /// </summary>
    private (ElvitiaValue? Value, RoutineFlow Flow) RunRoutineOps(
        IReadOnlyList<BoundRoutineOp> ops, Action<string> touch)
    {
        foreach (var routineOp in ops)
        {
            switch (routineOp)
            {
                case BoundDeclareOp declare:
                    touch(declare.Name);
                    Parameters[declare.Name] = declare.Default is null
                        ? ElvitiaValue.Null
                        : Evaluate(declare.Default, Row.Empty);
                    break;
                case BoundAssignOp assign:
                    touch(assign.Name);
                    Parameters[assign.Name] = Evaluate(assign.Value, Row.Empty);
                    break;
                case BoundReturnOp @return:
                    {
                        var returned = @return.Value is null
                            ? ElvitiaValue.Null
                            : Evaluate(@return.Value, Row.Empty);
                        return (returned, RoutineFlow.Returned);
                    }
                case BoundIfOp conditional:
                    // The condition is three-valued - null-like falls through to ELSE, exactly as
                    // a matching CASE arm requires (ADR 0002 §8.3).
                    var branch = IsTrue(Evaluate(conditional.Condition, Row.Empty))
                        ? conditional.Then
                        : conditional.Else;
                    if (branch is not null)
                    {
                        // A RETURN, BREAK or CONTINUE inside an IF arm ends this op list too and
                        // propagates outward to the enclosing WHILE or the function.
                        var (value, flow) = RunRoutineOps(branch, touch);
                        if (flow != RoutineFlow.Fallthrough)
                        {
                            return (value, flow);
                        }
                    }

                    break;
                case BoundWhileOp loop:
                    while (IsTrue(Evaluate(loop.Condition, Row.Empty)))
                    {
                        // CONTINUE ends the body early and the loop goes on to re-test its
                        // condition. BREAK leaves only this loop. RETURN leaves the whole routine.
                        var (value, flow) = RunRoutineOps(loop.Body, touch);
                        if (flow == RoutineFlow.Returned)
                        {
                            return (value, flow);
                        }

                        if (flow == RoutineFlow.Break)
                        {
                            break;
                        }
                    }

                    break;
                case BoundBreakOp:
                    return (null, RoutineFlow.Break);
                case BoundContinueOp:
                    return (null, RoutineFlow.Continue);
                default:
                    throw new InvalidOperationException(
                        "the interpreter cannot run " + routineOp.GetType().Name + " in a function body");
            }
        }

        return (null, RoutineFlow.Fallthrough);
    }

    /// <summary>
    /// How an op list stopped, as reported to the loop or function around it.
    /// </summary>
    private enum RoutineFlow
    {
        Fallthrough,
        Returned,
        Break,
        Continue,
    }

    /// <summary>
    /// The scalar library functions (ADR 0004 item 8 [5a]). Most of them return null when an
    /// argument is null.
    /// </summary>
    /// <remarks>
    /// Type family mismatches return null rather than implicitly converting — the same principle
    /// as comparison (ADR 0002 §8.3).
    /// </remarks>
    private ElvitiaValue EvaluateScalarFunction(BoundFunctionCall call, Row row)
    {
        switch (call.Function)
        {
            case BuiltInFunction.ExistsPath:
                {
                    var source = Evaluate(call.Arguments[0], row);
                    var path = Evaluate(call.Arguments[1], row);
                    if (source.IsNullLike || path.TypeCode != ElvitiaTypeCode.Utf8)
                    {
                        // Unlike the JSON existence predicate, which gives null-like for a null
                        // source, this function gives FALSE for a null source or a non-text path.
                        return ElvitiaValue.False;
                    }

                    var found = JsonPath.Extract(_paths, source, path.AsString);
                    return ElvitiaValue.FromBoolean(!found.IsUndefined);
                }
            case BuiltInFunction.TypeOf:
                {
                    var value = Evaluate(call.Arguments[0], row);
                    // Null and Undefined report different names. All three numeric storage types
                    // report "number". Binary, and any type code not listed, reports "binary".
                    var typeName = value.TypeCode switch
                    {
                        ElvitiaTypeCode.Undefined => "undefined",
                        ElvitiaTypeCode.Null => "null",
                        ElvitiaTypeCode.Boolean => "boolean",
                        ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double or ElvitiaTypeCode.Decimal => "number",
                        ElvitiaTypeCode.Utf8 => "string",
                        ElvitiaTypeCode.Array => "array",
                        ElvitiaTypeCode.Object => "object",
                        ElvitiaTypeCode.Guid => "guid",
                        ElvitiaTypeCode.DateTimeOffset => "datetimeoffset",
                        _ => "binary",
                    };
                    return ElvitiaValue.FromString(typeName);
                }

            // COALESCE: the first non-null (ADR 0016). Arguments evaluate lazily,
            // so arms past the winner are never run: COALESCE(5, 1/0) is 5, not
            // an error.
            case BuiltInFunction.Coalesce:
                // Only the arguments up to the first non-null-like one are evaluated. If every
                // argument is null-like, the result is Null, even when they were all Undefined.
                foreach (var argument in call.Arguments)
                {
                    var candidate = Evaluate(argument, row);
                    if (!candidate.IsNullLike)
                    {
                        return candidate;
                    }
                }

                return ElvitiaValue.Null;
            case BuiltInFunction.Len:
                {
                    // This counts UTF-16 code units of the string as stored, trailing spaces
                    // included. A non-text argument gives null.
                    var value = Evaluate(call.Arguments[0], row);
                    if (value.TypeCode != ElvitiaTypeCode.Utf8)
                    {
                        return ElvitiaValue.Null;
                    }

                    var text = value.AsString;
                    return ElvitiaValue.FromInt64(text.Length);
                }
            case BuiltInFunction.Lower:
            case BuiltInFunction.Upper:
                {
                    var value = Evaluate(call.Arguments[0], row);
                    if (value.TypeCode != ElvitiaTypeCode.Utf8)
                    {
                        return ElvitiaValue.Null;
                    }

                    var text = value.AsString;
                    return ElvitiaValue.FromString(call.Function == BuiltInFunction.Lower
                        ? text.ToLowerInvariant() : text.ToUpperInvariant());
                }
            case BuiltInFunction.Abs:
                {
                    var value = Evaluate(call.Arguments[0], row);
                    return value.TypeCode switch
                    {
                        ElvitiaTypeCode.Int64 => ElvitiaValue.FromInt64(Math.Abs(value.AsInt64)),
                        ElvitiaTypeCode.Decimal => ElvitiaValue.FromDecimal(Math.Abs(value.AsDecimal)),
                        ElvitiaTypeCode.Double => ElvitiaValue.FromDouble(Math.Abs(value.AsDouble)),
                        _ => ElvitiaValue.Null,
                    };
                }
            case BuiltInFunction.Substring:
                {
                    // Text and Whole give null for a wrong-typed argument as well as for a null
                    // one. A decimal start, such as 2.0, therefore makes the result null rather
                    // than being truncated.
                    var text = Text(call.Arguments[0], row);
                    var startValue = Whole(call.Arguments[1], row);
                    var lengthValue = Whole(call.Arguments[2], row);
                    if (text is null || startValue is null || lengthValue is null || lengthValue < 0)
                    {
                        return ElvitiaValue.Null;
                    }

                    // 1-based start: positions before 1 consume the length, so SUBSTRING('abc',0,2)
                    // is 'a' (T-SQL) — clamp the start to zero and shrink the span accordingly.
                    var start = Math.Max(0L, startValue.Value - 1);
                    var end = Math.Min(text.Length, startValue.Value - 1 + lengthValue.Value);
                    return start >= text.Length || end <= start
                        ? ElvitiaValue.FromString(string.Empty)
                        : ElvitiaValue.FromString(text[(int)start..(int)end]);
                }
            case BuiltInFunction.Left:
            case BuiltInFunction.Right:
                {
                    var text = Text(call.Arguments[0], row);
                    var count = Whole(call.Arguments[1], row);
                    if (text is null || count is null || count < 0)
                    {
                        return ElvitiaValue.Null;
                    }

                    // The count is capped at the text length, so LEFT('abc', 10) is 'abc'. A count
                    // of 0 gives '' from both LEFT and RIGHT.
                    var take = (int)Math.Min(count.Value, text.Length);
                    return ElvitiaValue.FromString(call.Function == BuiltInFunction.Left
                        ? text[..take] : text[^take..]);
                }
            case BuiltInFunction.LTrim:
            case BuiltInFunction.RTrim:
            case BuiltInFunction.Trim:
                {
                    var text = Text(call.Arguments[0], row);
                    return text is null
                        ? ElvitiaValue.Null
                        : ElvitiaValue.FromString(call.Function switch
                        {
                            BuiltInFunction.Trim => text.Trim(),
                            BuiltInFunction.LTrim => text.TrimStart(),
                            _ => text.TrimEnd(),
                        });
                }
            case BuiltInFunction.Replace:
                {
                    var text = Text(call.Arguments[0], row);
                    var from = Text(call.Arguments[1], row);
                    var to = Text(call.Arguments[2], row);
                    return text is null || from is null || to is null
                        ? ElvitiaValue.Null
                        : ElvitiaValue.FromString(from.Length == 0 ? text
                            : text.Replace(from, to, StringComparison.Ordinal));
                }
            case BuiltInFunction.CharIndex:
                {
                    var sought = Text(call.Arguments[0], row);
                    var text = Text(call.Arguments[1], row);
                    if (sought is null || text is null)
                    {
                        return ElvitiaValue.Null;
                    }

                    // Positions are 1-based in and out. For example, CHARINDEX('b', 'abcb', 3)
                    // searches from index 2, finds index 3, and returns 4. A miss returns 0.
                    var from = 1L;
                    // A third argument that is null, or is not an integer, makes the whole result
                    // null.
                    if (call.Arguments.Count >= 3)
                    {
                        if (Whole(call.Arguments[2], row) is long startPosition)
                        {
                            from = startPosition;
                        }
                        else
                        {
                            return ElvitiaValue.Null;
                        }
                    }

                    if (from < 1)
                    {
                        from = 1;   // positions before 1 are not searched from
                    }

                    // A start beyond the end of the text is a miss (0), not an error and not null.
                    if (from > text.Length)
                    {
                        return ElvitiaValue.FromInt64(0);
                    }

                    var index = text.IndexOf(sought, (int)from - 1, StringComparison.Ordinal);
                    return ElvitiaValue.FromInt64(index < 0 ? 0 : index + 1);
                }
            case BuiltInFunction.Concat:
                {
                    // SQL Server's CONCAT treats null as an empty string rather than propagating
                    // it, so unlike every other function here a null argument is not a null result
                    // [5a].
                    var result = new System.Text.StringBuilder();
                    // Arguments are rendered left to right through AsText, so CONCAT('a', NULL, 1)
                    // is 'a1'. When every argument is null-like the result is '', not null.
                    foreach (var argument in call.Arguments)
                    {
                        var value = Evaluate(argument, row);
                        if (!value.IsNullLike)
                        {
                            result.Append(AsText(value));
                        }
                    }

                    return ElvitiaValue.FromString(result.ToString());
                }
            case BuiltInFunction.Floor:
            case BuiltInFunction.Ceiling:
            case BuiltInFunction.Sign:
                {
                    var value = Evaluate(call.Arguments[0], row);
                    return value.TypeCode switch
                    {
                        // An integer is its own floor, ceiling, and sign in its own type.
                        ElvitiaTypeCode.Int64 => call.Function == BuiltInFunction.Sign
                            ? ElvitiaValue.FromInt64(Math.Sign(value.AsInt64)) : value,

                        // Math.Floor/Ceiling keep the operand's type for decimal and double.
                        ElvitiaTypeCode.Decimal => call.Function switch
                        {
                            BuiltInFunction.Floor => ElvitiaValue.FromDecimal(Math.Floor(value.AsDecimal)),
                            BuiltInFunction.Ceiling => ElvitiaValue.FromDecimal(Math.Ceiling(value.AsDecimal)),
                            _ => ElvitiaValue.FromInt64(Math.Sign(value.AsDecimal)),
                        },
                        ElvitiaTypeCode.Double => call.Function switch
                        {
                            BuiltInFunction.Floor => ElvitiaValue.FromDouble(Math.Floor(value.AsDouble)),
                            BuiltInFunction.Ceiling => ElvitiaValue.FromDouble(Math.Ceiling(value.AsDouble)),
                            _ => ElvitiaValue.FromInt64(Math.Sign(value.AsDouble)),
                        },
                        _ => ElvitiaValue.Null,
                    };
                }
            case BuiltInFunction.Round:
                {
                    var value = Evaluate(call.Arguments[0], row);
                    // The place count must be an integer from 0 to 15. Math.Round(double, int)
                    // rejects more than 15 digits, and the same cap is applied to decimal so that
                    // both types accept the same input. Int64 values come back unchanged whatever
                    // the place count.
                    var places = call.Arguments.Count > 1 ? Whole(call.Arguments[1], row) : 0L;
                    // A null, non-integer or out-of-range place count gives null even when the
                    // value itself is fine.
                    if (places is null || places < 0 || places > 15)
                    {
                        return ElvitiaValue.Null;
                    }

                    return value.TypeCode switch
                    {
                        ElvitiaTypeCode.Int64 => value,
                        ElvitiaTypeCode.Decimal => ElvitiaValue.FromDecimal(
                            Math.Round(value.AsDecimal, (int)places.Value, MidpointRounding.AwayFromZero)),
                        ElvitiaTypeCode.Double => ElvitiaValue.FromDouble(
                            Math.Round(value.AsDouble, (int)places.Value, MidpointRounding.AwayFromZero)),
                        _ => ElvitiaValue.Null,
                    };
                }
            case BuiltInFunction.NullIf:
                {
                    var left = Evaluate(call.Arguments[0], row);
                    var right = Evaluate(call.Arguments[1], row);
                    // A null-like operand on either side returns the left value unchanged. Values
                    // of different families never compare equal, so the left value comes back.
                    return !left.IsNullLike && !right.IsNullLike && Compare(left, right) == 0
                        ? ElvitiaValue.Null : left;
                }
            case BuiltInFunction.Iif:
                // SQL Server's family shape (ADR 0016) - every other argument count
                // is refused at bind time.
                return IsTrue(Evaluate(call.Arguments[0], row))
                    ? Evaluate(call.Arguments[1], row)
                    : Evaluate(call.Arguments[2], row);
            case BuiltInFunction.NewId:
                // A random GUID.
                return ElvitiaValue.FromGuid(Guid.NewGuid());
            case BuiltInFunction.CurrentTimestamp:
                // This is read afresh on each evaluation, so rows within one statement can see
                // different instants.
                return ElvitiaValue.FromDateTimeOffset(DateTimeOffset.UtcNow);
            case BuiltInFunction.Year:
            case BuiltInFunction.Month:
            case BuiltInFunction.Day:
            case BuiltInFunction.Hour:
            case BuiltInFunction.Minute:
            case BuiltInFunction.Second:
            case BuiltInFunction.DayOfYear:
            case BuiltInFunction.DayOfWeek:
                {
                    var value = Evaluate(call.Arguments[0], row);
                    if (value.IsNullLike || value.TypeCode != ElvitiaTypeCode.DateTimeOffset)
                    {
                        return ElvitiaValue.Null;
                    }

                    // Parts are taken from the UTC instant, so a value at 01:00 on offset +02:00
                    // reports hour 23 of the previous day. Weekday follows DayOfWeek: Sunday is 0
                    // and Saturday is 6.
                    var utc = value.AsDateTimeOffset.UtcDateTime;
                    var part = call.Function switch
                    {
                        BuiltInFunction.Year => utc.Year,
                        BuiltInFunction.Month => utc.Month,
                        BuiltInFunction.Day => utc.Day,
                        BuiltInFunction.Hour => utc.Hour,
                        BuiltInFunction.Minute => utc.Minute,
                        BuiltInFunction.Second => utc.Second,
                        BuiltInFunction.DayOfYear => utc.DayOfYear,
                        BuiltInFunction.DayOfWeek => (int)utc.DayOfWeek,
                        _ => 0,
                    };
                    return ElvitiaValue.FromInt64(part);
                }
            case BuiltInFunction.ScopeIdentity:
                // The last IDENTITY value minted in this scope; null when
                // none has - delegates to IdentityAllocator.ScopeIdentity so
                // EXECUTE agrees by construction (ADR 0017).
                return Identities?.ScopeIdentity is { } scope
                    ? ElvitiaValue.FromInt64(scope)
                    : ElvitiaValue.Null;
            case BuiltInFunction.DateAdd:
                {
                    var part = Evaluate(call.Arguments[0], row);
                    var number = Evaluate(call.Arguments[1], row);
                    var value = Evaluate(call.Arguments[2], row);
                    if (part.IsNullLike || number.IsNullLike || value.IsNullLike)
                    {
                        return ElvitiaValue.Null;
                    }

                    if (part.TypeCode != ElvitiaTypeCode.Utf8 ||
                        value.TypeCode != ElvitiaTypeCode.DateTimeOffset)
                    {
                        return ElvitiaValue.Null;
                    }

                    // The count TRUNCATES toward zero: DATEADD(hour, 1.9, x) is x+1 h, not the
                    // rounded x+2 h. A count that does not fit an integer is null.
                    if (!TryWholeNumber(number, out var rawNumber) ||
                        rawNumber is < int.MinValue or > int.MaxValue)
                    {
                        return ElvitiaValue.Null;
                    }

                    var amount = (int)rawNumber;
                    try
                    {
                        return ElvitiaValue.FromDateTimeOffset(
                            ApplyDateAdd(part.AsString, amount, value.AsDateTimeOffset));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A date past DateTimeOffset's range is null-like in a query, not an
                        // evaluator crash.
                        return ElvitiaValue.Null;
                    }
                }
            default:
                throw new NotSupportedException(
                    call.Function + " is an aggregate and cannot be evaluated per row");
        }
    }

    private static bool TryWholeNumber(ElvitiaValue value, out long number)
    {
        (number, var fits) = value.TypeCode switch
        {
            ElvitiaTypeCode.Int64 => (value.AsInt64, true),
            ElvitiaTypeCode.Decimal => ((long)value.AsDecimal, true),
            ElvitiaTypeCode.Double => ((long)value.AsDouble, true),
            _ => (0L, false),
        };
        return fits;
    }

    /// <summary>
    /// Datepart names are matched case-insensitively. Dayofyear and its abbreviations add days,
    /// exactly like day. A week adds n * 7 days. An unknown part name throws rather than returning
    /// null.
    /// </summary>
    private static DateTimeOffset ApplyDateAdd(string partName, int n, DateTimeOffset dto) =>
        partName.ToLowerInvariant() switch
        {
            "year" or "yyyy" or "yy" => dto.AddYears(n),
            "quarter" or "qq" or "q" => dto.AddMonths(checked(n * 3)),
            "month" or "mm" or "m" => dto.AddMonths(n),
            "day" or "dd" or "d" or "dayofyear" or "dy" or "y" => dto.AddDays(n),
            "week" or "wk" or "ww" => dto.AddDays(n * 7d),
            "hour" or "hh" => dto.AddHours(n),
            "minute" or "mi" or "n" => dto.AddMinutes(n),
            "second" or "ss" or "s" => dto.AddSeconds(n),
            "millisecond" or "ms" => dto.AddMilliseconds(n),
            _ => throw new InvalidOperationException("unknown DATEADD datepart '" + partName + "'"),
        };

    /// <summary>A string argument, or null when the argument is null-like or not text.</summary>
    private string? Text(BoundExpression expression, Row row)
    {
        var value = Evaluate(expression, row);
        return value.TypeCode == ElvitiaTypeCode.Utf8 ? value.AsString : null;
    }

    /// <summary>An integer argument, or null when the argument is null-like or not an integer.</summary>
    private long? Whole(BoundExpression expression, Row row)
    {
        var value = Evaluate(expression, row);
        return value.TypeCode == ElvitiaTypeCode.Int64 ? value.AsInt64 : null;
    }

    /// <summary>The text CONCAT renders of a value — invariant, so it does not vary with culture.</summary>
    private static string AsText(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Utf8 => value.AsString,
        ElvitiaTypeCode.Int64 => value.AsInt64.ToString(CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Decimal => value.AsDecimal.ToString(CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Double => value.AsDouble.ToString(CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Boolean => value.AsBoolean ? "1" : "0",
        ElvitiaTypeCode.Guid => value.AsGuid.ToString(),
        ElvitiaTypeCode.DateTimeOffset => value.AsDateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Converts a value to the declared type of a <c>CAST(... AS type)</c> (ADR 0015 §2.3).
    /// Failure is a VALUE (null-like) for <c>TRY_CAST</c> and implicit conversions, and an
    /// error otherwise.
    /// </summary>
    private ElvitiaValue EvaluateConversion(BoundConversion conversion, Row row)
    {
        var value = Evaluate(conversion.Operand, row);
        // A null-like operand passes through as it is, so Undefined stays Undefined rather than
        // becoming Null.
        if (value.IsNullLike)
        {
            return value;
        }

        var converted = ConvertTo(value, conversion.Type);
        if (converted is null)
        {
            // Only an explicit CAST fails loudly. TRY_CAST and conversions the binder inserted
            // give null-like instead.
            return conversion.IsTry || conversion.IsImplicit
                ? ElvitiaValue.Null
                : throw new InvalidOperationException($"cannot convert {value.TypeCode} to {conversion.Type}");
        }

        return converted.Value;
    }

    /// <summary>
    /// Converts <paramref name="value"/> to <paramref name="target"/>, or <c>null</c> when the
    /// conversion is not possible. A null-like value is returned as it is.
    /// </summary>
    public ElvitiaValue? TryConvert(ElvitiaValue value, SqlType target) =>
        value.IsNullLike ? value : ConvertTo(value, target);

    private ElvitiaValue? ConvertTo(ElvitiaValue value, SqlType target)
    {
        switch (target.Kind)
        {
            // Unparseable text throws here instead of returning null. TRY_CAST and implicit
            // conversion to JSON therefore do not turn it into null.
            case SqlTypeKind.Json:
                {
                    // A JSON target parses text into a document (ADR 0022); any
                    // other value is kept as it is.
                    if (value.TypeCode != ElvitiaTypeCode.Utf8)
                    {
                        return value;
                    }

                    if (!JsonText.TryParse(value.AsString, _paths, out var parsed, out var error))
                    {
                        throw new ElvitiaQueryException("this is not a document: " + error);
                    }

                    return parsed;
                }
            // Any value becomes its text form.
            case SqlTypeKind.String:
                return ElvitiaValue.FromString(Stringify(value));

            // Numbers convert to booleans by non-zero, and NaN is false. Text accepts true/yes/1
            // and false/no/0, case-insensitively and after trimming. Any other text does not
            // convert.
            case SqlTypeKind.Boolean:
                return value.TypeCode switch
                {
                    ElvitiaTypeCode.Boolean => value,
                    ElvitiaTypeCode.Int64 => ElvitiaValue.FromBoolean(value.AsInt64 != 0),
                    ElvitiaTypeCode.Decimal => ElvitiaValue.FromBoolean(value.AsDecimal != 0m),
                    ElvitiaTypeCode.Double => ElvitiaValue.FromBoolean(value.AsDouble != 0 && !double.IsNaN(value.AsDouble)),
                    _ when value.TypeCode == ElvitiaTypeCode.Utf8 && TryParseBooleanText(value.AsString, out var flag)
                        => ElvitiaValue.FromBoolean(flag),
                    _ => null,
                };

            // Decimal and double inputs truncate toward zero: 2.9 becomes 2, and -2.9 becomes -2.
            // Text must be an invariant-culture integer, so "2.5" does not convert.
            case SqlTypeKind.Integer:
                return value.TypeCode switch
                {
                    ElvitiaTypeCode.Int64 => value,
                    ElvitiaTypeCode.Boolean => ElvitiaValue.FromInt64(value.AsBoolean ? 1 : 0),
                    ElvitiaTypeCode.Decimal => ElvitiaValue.FromInt64((long)value.AsDecimal),
                    ElvitiaTypeCode.Double => ElvitiaValue.FromInt64((long)value.AsDouble),
                    ElvitiaTypeCode.Utf8 when long.TryParse(
                        value.AsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                        => ElvitiaValue.FromInt64(i),
                    _ => null,
                };

            case SqlTypeKind.Decimal:
                return value.TypeCode switch
                {
                    ElvitiaTypeCode.Decimal => value,
                    ElvitiaTypeCode.Int64 => ElvitiaValue.FromDecimal(value.AsInt64),
                    ElvitiaTypeCode.Boolean => ElvitiaValue.FromDecimal(value.AsBoolean ? 1 : 0),
                    ElvitiaTypeCode.Double => ElvitiaValue.FromDecimal((decimal)value.AsDouble),
                    ElvitiaTypeCode.Utf8 when decimal.TryParse(
                        value.AsString, NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                        => ElvitiaValue.FromDecimal(m),
                    _ => null,
                };

            case SqlTypeKind.Float:
                return value.TypeCode switch
                {
                    ElvitiaTypeCode.Double => value,
                    ElvitiaTypeCode.Int64 => ElvitiaValue.FromDouble(value.AsInt64),
                    ElvitiaTypeCode.Boolean => ElvitiaValue.FromDouble(value.AsBoolean ? 1 : 0),
                    ElvitiaTypeCode.Decimal => ElvitiaValue.FromDouble((double)value.AsDecimal),
                    ElvitiaTypeCode.Utf8 when double.TryParse(
                        value.AsString, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                        => ElvitiaValue.FromDouble(d),
                    _ => null,
                };

            case SqlTypeKind.DateTimeOffset:
                return value.TypeCode switch
                {
                    ElvitiaTypeCode.DateTimeOffset => value,
                    ElvitiaTypeCode.Utf8 when TryParseTemporalText(value.AsString) is { } parsed =>
                        ElvitiaValue.FromDateTimeOffset(parsed),
                    _ => null,
                };

            case SqlTypeKind.Guid:
                return value.TypeCode switch
                {
                    ElvitiaTypeCode.Guid => value,
                    ElvitiaTypeCode.Utf8 when Guid.TryParse(value.AsString, out var guid)
                        => ElvitiaValue.FromGuid(guid),
                    _ => null,
                };

            // Bytes stay bytes; any other value is stored as its text form.
            case SqlTypeKind.Binary:
                return value.TypeCode == ElvitiaTypeCode.Binary ? value : ElvitiaValue.FromString(Stringify(value));
            // A variant holds any value as it is: an untyped parameter beside a column.
            case SqlTypeKind.Variant:
                return value;
            default:
                // Other target kinds do no conversion at all. A value passes only when its type
                // code already equals the target's storage type.
                return value.TypeCode == target.StorageType ? value : null;
        }
    }

    /// <summary>
    /// The text form of a scalar, as implicit string conversion renders it (ADR 0016).
    /// </summary>
    private static string Stringify(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Boolean => value.AsBoolean ? "1" : "0",
        ElvitiaTypeCode.Utf8 => value.AsString,
        _ => value.ToString(),
    };

    /// <summary>
    /// Blank or whitespace-only text does not convert.
    /// </summary>
    private static bool TryParseBooleanText(string text, out bool value)
    {
        value = false;
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            trimmed == "1")
        {
            value = true;
            return true;
        }

        if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            trimmed == "0")
        {
            value = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parsers are tried from most to least specific, and the first match wins. "13:45:10" is read
    /// as time-of-day on 0001-01-01 UTC. "1.02:00:00" is read as a span added to that same day,
    /// giving 0001-01-02 02:00 UTC. Text with no ':' that parses as a date is read as midnight UTC.
    /// Anything else goes to the full DateTimeOffset parsers.
    /// </summary>
    private static DateTimeOffset? TryParseTemporalText(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Text containing 'T' or '-' never takes the time-only path, so an ISO date or date-time
        // is not mistaken for a bare time.
        if (!trimmed.Contains('T') &&
            !trimmed.Contains('-') &&
            TimeOnly.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeOnly))
        {
            return new DateTimeOffset(DateOnly.MinValue.ToDateTime(timeOnly), TimeSpan.Zero);
        }

        // LooksLikeDate keeps "dddd-dd-dd…"-shaped text out of the TimeSpan path, so it falls
        // through to the date parsers.
        if (TimeSpan.TryParse(trimmed, CultureInfo.InvariantCulture, out var timeSpan) &&
            !trimmed.Contains('T') &&
            !LooksLikeDate(trimmed))
        {
            return new DateTimeOffset(DateOnly.MinValue.ToDateTime(TimeOnly.MinValue).Add(timeSpan), TimeSpan.Zero);
        }

        if (DateOnly.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateOnly) &&
            !trimmed.Contains(':'))
        {
            return new DateTimeOffset(dateOnly.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        }

        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed;
        }

        // This is a second attempt, reached only when the first parse fails. Here a value with no
        // offset is taken as UTC and the result is normalised to UTC.
        if (DateTimeOffset.TryParse(
            trimmed,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// This is a shape check on positions 4 and 7, not a full date validation.
    /// </summary>
    private static bool LooksLikeDate(string text)
        => text.Length >= 10 && text[4] == '-' && text[7] == '-' && char.IsDigit(text[0]);

    /// <summary>Whether a value is TRUE - the only value that counts as true in a condition.</summary>
    public static bool IsTrue(ElvitiaValue value) => value.TypeCode == ElvitiaTypeCode.Boolean && value.AsBoolean;

    /// <summary>Whether a value is FALSE - distinct from null-like, which is neither true nor false.</summary>
    public static bool IsFalse(ElvitiaValue value) => value.TypeCode == ElvitiaTypeCode.Boolean && !value.AsBoolean;

    private ElvitiaValue EvaluateBinary(BoundBinary binary, Row row)
    {
        // AND and OR short-circuit — item 8 [5a] — so the right side is evaluated only when the
        // left one did not already settle the result: `1 OR (1/0 = 1)` is 1 and `0 AND (1/0 = 1)`
        // is 0 rather than a divide-by-zero. Where the left side does not decide, ADR 0002 §8.3's
        // three-valued logic picks the other side apart: FALSE AND null-like is FALSE, TRUE OR
        // null-like is TRUE, everything else involving null-like stays null-like.
        if (binary.Operator == BinaryOperator.And)
        {
            // The truth table for AND: FALSE on either side gives FALSE, and the right side is
            // skipped when the left is FALSE. Otherwise, a null-like side gives null-like, and
            // anything else gives TRUE.
            var left = Evaluate(binary.Left, row);
            if (IsFalse(left))
            {
                return ElvitiaValue.False;
            }

            var right = Evaluate(binary.Right, row);
            if (IsFalse(right))
            {
                return ElvitiaValue.False;
            }

            return left.IsNullLike || right.IsNullLike ? ElvitiaValue.Null : ElvitiaValue.True;
        }

        if (binary.Operator == BinaryOperator.Or)
        {
            // OR mirrors AND: TRUE on either side gives TRUE, and the right side is skipped when
            // the left is TRUE. Otherwise, a null-like side gives null-like, and anything else
            // gives FALSE.
            var left = Evaluate(binary.Left, row);
            if (IsTrue(left))
            {
                return ElvitiaValue.True;
            }

            var right = Evaluate(binary.Right, row);
            if (IsTrue(right))
            {
                return ElvitiaValue.True;
            }

            return left.IsNullLike || right.IsNullLike ? ElvitiaValue.Null : ElvitiaValue.False;
        }

        // Both operands are evaluated; a null-like one makes the result null-like.
        var leftValue = Evaluate(binary.Left, row);
        var rightValue = Evaluate(binary.Right, row);
        // Comparison and arithmetic both give null-like as soon as either operand is null-like,
        // before any type is looked at.
        if (leftValue.IsNullLike || rightValue.IsNullLike)
        {
            return ElvitiaValue.Null;
        }

        return binary.Operator switch
        {
            BinaryOperator.Equal => ElvitiaValue.FromBoolean(Compare(leftValue, rightValue) == 0),
            BinaryOperator.NotEqual => ElvitiaValue.FromBoolean(Compare(leftValue, rightValue) != 0),
            // int.MinValue is Compare's answer for values of different families, which are not ordered.
            BinaryOperator.Less => ElvitiaValue.FromBoolean(Compare(leftValue, rightValue) is < 0 and > int.MinValue),
            BinaryOperator.LessOrEqual => ElvitiaValue.FromBoolean(Compare(leftValue, rightValue) is <= 0 and > int.MinValue),
            BinaryOperator.Greater => ElvitiaValue.FromBoolean(Compare(leftValue, rightValue) > 0),
            BinaryOperator.GreaterOrEqual => ElvitiaValue.FromBoolean(Compare(leftValue, rightValue) >= 0),
            _ => Arithmetic(binary.Operator, leftValue, rightValue),
        };
    }

    /// <summary>Compares two non-null-like values; values of different families do not compare.</summary>
    internal static int Compare(ElvitiaValue left, ElvitiaValue right)
    {
        // ADR 0002 §8.3 - no implicit conversion between families. Numbers of different types
        // are one family and compare through CompareTo.
        if (Family(left) != Family(right))
        {
            // Values from different families never compare equal, so Equal is false for them.
            // Callers that only test for == 0 depend on this; Less and LessOrEqual test for this value.
            return int.MinValue;
        }

        return left.CompareTo(right);
    }

    /// <summary>
    /// The binary arithmetic operators (ADR 0012): the numeric family promotion, truncating
    /// integer division, and + as concatenation for strings (ADR 0016). Other string
    /// arithmetic gives null-like. Public so the aggregate path computes SUM/AVG the SAME way
    /// as arithmetic. Operands are non-null-like; divide or mod by zero is null-like
    /// (ADR 0002 §8.3).
    /// </summary>
    public static ElvitiaValue Arithmetic(BinaryOperator op, ElvitiaValue a, ElvitiaValue b)
    {
        // String concatenation is checked before the numeric family test. This means 'a' + 'b' is
        // 'ab', while 'a' + 1 is null-like.
        if (op == BinaryOperator.Add && a.TypeCode == ElvitiaTypeCode.Utf8 && b.TypeCode == ElvitiaTypeCode.Utf8)
        {
            return ElvitiaValue.FromString(a.AsString + b.AsString);
        }

        if (Family(a) != ValueFamily.Number || Family(b) != ValueFamily.Number)
        {
            return ElvitiaValue.Null;
        }

        // The promotion order: double, then decimal, then the integer family.
        if (a.TypeCode == ElvitiaTypeCode.Double || b.TypeCode == ElvitiaTypeCode.Double)
        {
            return DoubleArithmetic(op, ToDouble(a), ToDouble(b));
        }

        if (a.TypeCode == ElvitiaTypeCode.Decimal || b.TypeCode == ElvitiaTypeCode.Decimal)
        {
            return DecimalArithmetic(op, ToDecimal(a), ToDecimal(b));
        }

        return IntegerArithmetic(op, a.AsInt64, b.AsInt64);
    }

    /// <summary>
    /// Integer division truncates toward zero: 7 / 2 is 3, -7 / 2 is -3, and -7 % 2 is -1. A zero
    /// divisor gives null-like rather than throwing.
    /// </summary>
    private static ElvitiaValue IntegerArithmetic(BinaryOperator op, long a, long b) => op switch
    {
        BinaryOperator.Add => ElvitiaValue.FromInt64(a + b),
        BinaryOperator.Subtract => ElvitiaValue.FromInt64(a - b),
        BinaryOperator.Multiply => ElvitiaValue.FromInt64(a * b),
        BinaryOperator.Divide => b == 0 ? ElvitiaValue.Null : ElvitiaValue.FromInt64(a / b),
        BinaryOperator.Modulo => b == 0 ? ElvitiaValue.Null : ElvitiaValue.FromInt64(a % b),
        BinaryOperator.BitwiseAnd => ElvitiaValue.FromInt64(a & b),
        BinaryOperator.BitwiseOr => ElvitiaValue.FromInt64(a | b),
        BinaryOperator.BitwiseXor => ElvitiaValue.FromInt64(a ^ b),
        _ => ElvitiaValue.Null,
    };

    /// <summary>
    /// The bitwise operators exist only for integers, so they give null-like on decimal or double
    /// operands.
    /// </summary>
    private static ElvitiaValue DecimalArithmetic(BinaryOperator op, decimal a, decimal b) => op switch
    {
        BinaryOperator.Add => ElvitiaValue.FromDecimal(a + b),
        BinaryOperator.Subtract => ElvitiaValue.FromDecimal(a - b),
        BinaryOperator.Multiply => ElvitiaValue.FromDecimal(a * b),
        BinaryOperator.Divide => b == decimal.Zero ? ElvitiaValue.Null : ElvitiaValue.FromDecimal(a / b),
        BinaryOperator.Modulo => b == decimal.Zero ? ElvitiaValue.Null : ElvitiaValue.FromDecimal(a % b),
        _ => ElvitiaValue.Null,
    };

    private static ElvitiaValue DoubleArithmetic(BinaryOperator op, double a, double b) => op switch
    {
        BinaryOperator.Add => ElvitiaValue.FromDouble(a + b),
        BinaryOperator.Subtract => ElvitiaValue.FromDouble(a - b),
        BinaryOperator.Multiply => ElvitiaValue.FromDouble(a * b),
        BinaryOperator.Divide => b == 0 ? ElvitiaValue.Null : ElvitiaValue.FromDouble(a / b),
        BinaryOperator.Modulo => b == 0 ? ElvitiaValue.Null : ElvitiaValue.FromDouble(a % b),
        _ => ElvitiaValue.Null,
    };

    private static double ToDouble(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Int64 => value.AsInt64,
        ElvitiaTypeCode.Decimal => (double)value.AsDecimal,
        _ => value.AsDouble,
    };

    private static decimal ToDecimal(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Int64 => value.AsInt64,
        ElvitiaTypeCode.Double => (decimal)value.AsDouble,
        _ => value.AsDecimal,
    };

    private ElvitiaValue EvaluateIsNull(BoundIsNull isNull, Row row)
    {
        // Undefined counts as null here, the same as Null.
        var value = Evaluate(isNull.Operand, row).IsNullLike;
        return ElvitiaValue.FromBoolean(value != isNull.IsNegated);
    }

    private ElvitiaValue EvaluateIn(BoundIn inList, Row row)
    {
        var operand = Evaluate(inList.Operand, row);
        if (operand.IsNullLike)
        {
            return ElvitiaValue.Null;
        }

        // Three-valued (ADR 0002 §8.3): a null in the list makes a non-match unknown
        // rather than false, so a later match still wins.
        var sawNull = false;
        // List items are evaluated in order, and the loop stops at the first match, so later items
        // are never evaluated. A null item only matters when nothing matches.
        foreach (var value in inList.Values)
        {
            var candidate = Evaluate(value, row);
            if (candidate.IsNullLike)
            {
                sawNull = true;
                continue;
            }

            if (Compare(operand, candidate) == 0)
            {
                return ElvitiaValue.FromBoolean(!inList.IsNegated);
            }
        }

        return sawNull ? ElvitiaValue.Null : ElvitiaValue.FromBoolean(inList.IsNegated);
    }

    /// <summary>Evaluate a LIKE: <c>null-like</c> when the operand or pattern is null-like or not text (ADR 0002 §8.3); otherwise whether the operand matches the pattern (with the negation applied).</summary>
    private ElvitiaValue EvaluateLike(BoundLike like, Row row)
    {
        var operand = Evaluate(like.Operand, row);
        var pattern = Evaluate(like.Pattern, row);
        if (operand.IsNullLike || pattern.IsNullLike ||
            operand.TypeCode != ElvitiaTypeCode.Utf8 || pattern.TypeCode != ElvitiaTypeCode.Utf8)
        {
            return ElvitiaValue.Null;
        }

        char escape;
        if (like.Escape is null)
        {
            escape = '\0';
        }
        else
        {
            // An ESCAPE value must be a single-character string. Anything else falls back to the
            // same '\0' that is used when there is no ESCAPE clause.
            var escaped = Evaluate(like.Escape, row);
            escape = escaped.TypeCode == ElvitiaTypeCode.Utf8 && escaped.AsString.Length == 1
                ? escaped.AsString[0]
                : '\0';
        }

        return ElvitiaValue.FromBoolean(LikeMatcher.Matches(operand.AsString, pattern.AsString, escape) != like.IsNegated);
    }

    /// <summary>
    /// Undefined and Null share a family. Arrays, objects and any other type codes all fall into
    /// Structured.
    /// </summary>
    private static ValueFamily Family(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null => ValueFamily.Null,
        ElvitiaTypeCode.Boolean => ValueFamily.Boolean,
        ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double or ElvitiaTypeCode.Decimal => ValueFamily.Number,
        ElvitiaTypeCode.Utf8 => ValueFamily.Text,
        ElvitiaTypeCode.Binary => ValueFamily.Binary,
        ElvitiaTypeCode.Guid => ValueFamily.Guid,
        ElvitiaTypeCode.DateTimeOffset => ValueFamily.Timestamp,
        _ => ValueFamily.Structured,
    };

    /// <summary>
    /// Values only compare, and numbers only do arithmetic, within one of these groups.
    /// </summary>
    private enum ValueFamily
    {
        Null,
        Boolean,
        Number,
        Text,
        Binary,
        Guid,
        Timestamp,
        Structured,
    }
}
