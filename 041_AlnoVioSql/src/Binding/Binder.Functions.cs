using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Resolves and type-checks a statement against the catalog. The result is a <see cref="BoundStatement"/> where ordinals, types
/// and keyword decisions have been made. Diagnostics are accumulated rather than thrown one at a time.
/// </summary>
public sealed partial class Binder
{
   /// <summary>
   /// Binds a windowed call. A window function has a different shape from an aggregate — the frame changes, and the call no longer collapses its
   /// rows into one — so the AST gets its own node rather than more optional parts on the aggregate's.
   /// </summary>
   private BoundExpression BindWindowFunction(WindowFunctionExpression window)
   {
      string name = window.Call.Name.Name.Value;
      if (BuiltInFunctions.TryLookup(name, out var signature) is false)
      {
         Report(SqlErrorCode.UnknownFunction, window.Call.Name.Span, $"there is no function called '{name}'");
         return Invalid(window.Span);
      }

      bool ranking = signature.Function is BuiltInFunction.RowNumber or BuiltInFunction.Rank or BuiltInFunction.DenseRank;
      if (ranking is false && signature.IsAggregate is false)
      {
         Report(SqlErrorCode.UnsupportedSyntax, window.Span,
             $"{name} is not a window function: OVER applies to an aggregate or to ROW_NUMBER, RANK and DENSE_RANK");
         return Invalid(window.Span);
      }

      // Ranking functions take no argument and aggregates exactly one, so COUNT(a, b) OVER (...)
      // is rejected here.
      int expectedArguments = ranking ? 0 : 1;
      if (window.Call.Arguments.Count != expectedArguments)
      {
         Report(SqlErrorCode.WrongArgumentCount, window.Span,
             $"{name} over a window takes {(ranking ? "no arguments" : "1 argument")}, and this call "
             + $"has {window.Call.Arguments.Count}");
         return Invalid(window.Span);
      }
      if (window.Call.IsDistinct)
      {
         Report(SqlErrorCode.UnsupportedSyntax, window.Span, "DISTINCT inside a window function is not implemented");
         return Invalid(window.Span);
      }

      BoundExpression? argument = ranking ? null
          : window.Call.Arguments[0] is StarExpression && signature.Function is BuiltInFunction.Count
              ? new BoundLiteral(window.Call.Arguments[0].Span, new SqlType(SqlTypeKind.Integer, false), ElvitiaValue.FromInt64(1))
              : BindExpression(window.Call.Arguments[0]);

      var partition = new List<BoundExpression>(window.Over.PartitionBy.Count);
      foreach (Expression order in window.Over.PartitionBy)
         partition.Add(BindExpression(order));

      // ROW_NUMBER is exempt from the ORDER BY rule below. It numbers rows in arrival order; RANK
      // and DENSE_RANK cannot.
      var orderBy = new List<BoundWindowSort>(window.Over.OrderBy.Count);
      foreach (OrderByItem item in window.Over.OrderBy)
         orderBy.Add(new BoundWindowSort(BindExpression(item.Value), item.Direction));

      // A window without an ORDER BY is legal for an aggregate (the whole partition, in arrival order) but not for a rank — a rank is a position in an order, and there is none.
      if (ranking && orderBy.Count is 0 && signature.Function is not BuiltInFunction.RowNumber)
      {
         Report(SqlErrorCode.UnsupportedSyntax, window.Span,
             $"{name} needs an ORDER BY inside its OVER clause: a rank is a position in an order, and there is none here");
         return Invalid(window.Span);
      }

      BoundWindowFrame? frame = null;
      WindowFrame? clause = window.Over.Frame;
      if (clause is not null)
      {
         // ROW_NUMBER, RANK and DENSE_RANK have no frame — they are positions in an order, not aggregates over a frame.
         if (ranking)
         {
            Report(SqlErrorCode.UnsupportedSyntax, clause.Span,
                "a frame clause does not apply to ROW_NUMBER, RANK or DENSE_RANK — those are positions in an order, not aggregates over a frame");
            return Invalid(window.Span);
         }
         // Only RANGE offsets need ORDER BY. A ROWS offset counts physical rows and has no key to
         // measure on.
         bool hasOffset = clause.Mode is WindowFrameMode.Range
             && (clause.Start.Kind is WindowFrameBoundKind.Preceding or WindowFrameBoundKind.Following
               || clause.End.Kind is WindowFrameBoundKind.Preceding or WindowFrameBoundKind.Following);
         if (hasOffset && orderBy.Count is 0)
         {
            Report(SqlErrorCode.UnsupportedSyntax, clause.Span,
                "RANGE with n PRECEDING/FOLLOWING needs ORDER BY — the offset is measured on the order key");
            return Invalid(window.Span);
         }
         // Both bounds are always bound, even when neither has an offset.
         frame = new BoundWindowFrame(clause.Mode, BindWindowFrameBound(clause.Start), BindWindowFrameBound(clause.End));
      }

      // With no fixed return type, the type is inferred from the single bound argument.
      SqlType type = signature.ReturnType ?? (argument is null ? SqlType.Integer : InferFunctionType(signature.Function, [argument]));
      return new BoundWindowFunction(window.Span, type, signature.Function, argument, partition, orderBy, frame);
   }

   /// <summary>
   /// Binds one edge of a frame. An offset is an expression, not a literal, so that it can be a parameter.
   /// </summary>
   private BoundWindowFrameBound BindWindowFrameBound(WindowFrameBound bound)
   {
      // UNBOUNDED and CURRENT ROW bounds carry no offset.
      if (bound.Offset is null)
         return new BoundWindowFrameBound(bound.Kind, null);

      BoundExpression offset = BindExpression(bound.Offset);
      return new BoundWindowFrameBound(bound.Kind, offset);
   }

   /// <summary>
   /// Binds LIKE. The one thing checked here is that the value and the pattern are text.
   /// </summary>
   private BoundExpression BindLike(LikeExpression like)
   {
      BoundExpression operand = BindExpression(like.Operand);
      BoundExpression pattern = BindExpression(like.Pattern);
      BoundExpression? escape = like.Escape is null ? null : BindExpression(like.Escape);

      // Variant and NULL both pass: the schema cannot always tell us the type, and a NULL operand simply yields NULL at run time. A typed integer does not.
      foreach ((BoundExpression subject, string role) in new[] { (operand, "the value"), (pattern, "the pattern") })
      {
         // A mismatch is reported without returning Invalid, so a bad value and a bad pattern are
         // each reported. The escape is not type-checked.
         if (subject.Type.Kind is not (SqlTypeKind.String or SqlTypeKind.Variant or SqlTypeKind.Null))
            Report(SqlErrorCode.TypeMismatch, like.Span, $"LIKE needs text, and {role} is {subject.Type}");
      }

      // The result is nullable because a NULL operand yields NULL.
      return new BoundLike(like.Span, new SqlType(SqlTypeKind.Boolean, true), operand, pattern, escape, like.IsNegated);
   }

   private BoundExpression BindFunctionCall(FunctionCallExpression call)
   {
      string name = call.Name.Name.Value;

      // Only an unqualified name can be a built-in. A schema-qualified call is resolved, below, as a user-defined function that shadows it.
      if (call.Name.Schema is null && BuiltInFunctions.TryLookup(name, out var signature))
         return BindBuiltInFunctionCall(call, signature);

      // A name that resolves to an object other than a function falls through to the
      // unknown-function report.
      if (_catalog.TryResolve(call.Name, out var resolved) && resolved is CatalogFunction fn)
      {
         if (fn.IsTableValued)
         {
            Report(SqlErrorCode.UnsupportedSyntax, call.Span,
                $"'{fn.QualifiedName}' is a table-valued function — use it in FROM, as in "
              + $"FROM {fn.QualifiedName}(...) AS t, not as a scalar expression");
            return Invalid(call.Span);
         }
         return BindUserFunctionCall(call, fn);
      }

      // Suggestions match the form written. Unqualified names are compared with built-ins and bare
      // function names, qualified names only with qualified names.
      IEnumerable<string> candidates = call.Name.Schema is null
          ? BuiltInFunctions.Names.Concat(_catalog.Objects.OfType<CatalogFunction>().Select(f => f.Name))
          : _catalog.Objects.OfType<CatalogFunction>().Select(f => f.QualifiedName);
      Report(SqlErrorCode.UnknownFunction, call.Name.Span,
          $"there is no function called '{call.Name}'" + Suggestion.Phrase(name, candidates));
      return Invalid(call.Span);
   }

   /// <summary>
   /// COUNT(*) reaches here as a star argument; it is the one place a star is legal.
   /// </summary>
   private BoundExpression BindBuiltInFunctionCall(FunctionCallExpression call, FunctionSignature signature)
   {
      string name = call.Name.Name.Value;

      // && binds tighter than ||. A negative MaxArguments means no upper bound, so only the
      // minimum applies.
      if (call.Arguments.Count < signature.MinArguments
          || signature.MaxArguments >= 0 && call.Arguments.Count > signature.MaxArguments)
      {
         Report(SqlErrorCode.WrongArgumentCount, call.Span,
             $"{name} takes {DescribeArity(signature)}, and this call has {call.Arguments.Count}");
         return Invalid(call.Span);
      }

      // JSON_VALUE and JSON_QUERY bind as the same JSON access the operator syntax produces.
      if (signature.Function is BuiltInFunction.JsonValue or BuiltInFunction.JsonQuery)
         return BindJsonAccess(new JsonAccessExpression(call.Span, call.Arguments[0], call.Arguments[1],
             signature.Function is BuiltInFunction.JsonValue ? JsonAccessMode.Scalar : JsonAccessMode.Json));

      // DATEPART and DATEADD take the datepart NAME as a bare, unresolved identifier. Pull it out
      // before binding, map it to a concrete date/time built-in, and bind the number and the date as ordinary arguments around it.
      if (signature.Function is BuiltInFunction.DatePart)
         return BindDatePart(call);
      if (signature.Function is BuiltInFunction.DateAdd)
         return BindDateAdd(call);

      var bound = new List<BoundExpression>(call.Arguments.Count);
      foreach (Expression argument in call.Arguments)
      {
         // COUNT(*) counts a constant 1 per row. A star in any other function goes to
         // BindExpression as-is.
         if (argument is StarExpression && signature.Function is BuiltInFunction.Count)
            bound.Add(new BoundLiteral(argument.Span, new SqlType(SqlTypeKind.Integer, false), ElvitiaValue.FromInt64(1)));
         else
            bound.Add(BindExpression(argument));
      }

      SqlType type = signature.ReturnType ?? InferFunctionType(signature.Function, bound);
      // An aggregate keeps only its first bound argument.
      return signature.IsAggregate
          ? new BoundAggregate(call.Span, type, signature.Function, bound[0], call.IsDistinct)
          : new BoundFunctionCall(call.Span, type, signature.Function, bound, call.IsDistinct);
   }

   /// <summary>
   /// DATEPART(datepart, date). The datepart is a name (year, yy, month, hh, mi, …). Bind it as
   /// the matching built-in and the date as an ordinary argument.
   /// </summary>
   private BoundExpression BindDatePart(FunctionCallExpression call)
   {
      if (call.Arguments.Count != 2)
      {
         Report(SqlErrorCode.WrongArgumentCount, call.Span, "DATEPART takes 2 arguments (datepart, date)");
         return Invalid(call.Span);
      }
      // The datepart is read from the syntax tree and never bound. Binding year or mm as an
      // expression would look it up as a column.
      string? part = ResolveDatePartName(call.Arguments[0]);
      if (part is null)
      {
         Report(SqlErrorCode.UnsupportedSyntax, call.Arguments[0].Span,
             "DATEPART's first argument must be a datepart name (year, yy, month, mm, day, dd, hour, …)");
         return Invalid(call.Span);
      }
      // The name is matched ignoring case, so DATEPART(MM, d) binds as Month(d) with an Integer
      // result.
      if (!TryMapDatePart(part, out BuiltInFunction builtin))
      {
         Report(SqlErrorCode.UnsupportedSyntax, call.Arguments[0].Span,
             $"unknown DATEPART datepart '{part}' — use year, month, day, hour, minute, second, dayofyear, or weekday");
         return Invalid(call.Span);
      }
      BoundExpression operand = BindExpression(call.Arguments[1]);
      return new BoundFunctionCall(call.Span, SqlType.Integer, builtin, [operand], false);
   }

   /// <summary>
   /// DATEADD(datepart, number, date), bound as one call over all three arguments.
   /// </summary>
   private BoundExpression BindDateAdd(FunctionCallExpression call)
   {
      if (call.Arguments.Count != 3)
      {
         Report(SqlErrorCode.WrongArgumentCount, call.Span, "DATEADD takes 3 arguments (datepart, number, date)");
         return Invalid(call.Span);
      }
      string? part = ResolveDatePartName(call.Arguments[0]);
      if (part is null)
      {
         Report(SqlErrorCode.UnsupportedSyntax, call.Arguments[0].Span,
             "DATEADD's first argument must be a datepart name (year, yy, month, mm, day, dd, hour, …)");
         return Invalid(call.Span);
      }
      // DATEADD accepts quarter, week and millisecond, which TryMapDatePart does not map.
      if (!IsDateAddPart(part))
      {
         Report(SqlErrorCode.UnsupportedSyntax, call.Arguments[0].Span,
             $"unknown DATEADD datepart '{part}' — use year, quarter, month, day, week, hour, minute, second, or millisecond");
         return Invalid(call.Span);
      }
      // Unlike DATEPART, the datepart itself is bound as the first argument of the call.
      BoundExpression unit = BindExpression(call.Arguments[0]);
      BoundExpression amount = BindExpression(call.Arguments[1]);
      BoundExpression date = BindExpression(call.Arguments[2]);
      // The result is a nullable DateTimeOffset whatever type the date argument has.
      return new BoundFunctionCall(call.Span, new SqlType(SqlTypeKind.DateTimeOffset, true), BuiltInFunction.DateAdd,
          [unit, amount, date], false);
   }

   /// <summary>
   /// A bare datepart name or a single string literal. T-SQL takes a <c>datepart</c> argument as an unresolved identifier (year, mm, hh); a string
   /// literal ("day") is also accepted. Anything else — a qualified or schema-qualified name, an arbitrary expression — returns null.
   /// </summary>
   private static string? ResolveDatePartName(Expression expression)
   {
      // A string literal supplies its text directly, so DATEPART('day', d) equals DATEPART(day,
      // d).
      if (expression is LiteralExpression { Value.TypeCode: ElvitiaTypeCode.Utf8 } lit)
         return lit.Value.AsString;
      // Only a one-part, schema-less column reference counts. A qualified name such as t.year is
      // rejected.
      if (expression is ColumnReference { Name.Schema: null } col && col.Name is { Parts.Count: 1 })
         return col.Name.Name.Value;
      return null;
   }

   /// <summary>Maps a DATEPART datepart name to the built-in it shadows, or false when the name isn't a recognised datepart.</summary>
   private static bool TryMapDatePart(string name, out BuiltInFunction function)
   {
      function = BuiltInFunction.Unknown;
      // Lower-casing with the invariant culture keeps the match from depending on the current
      // culture. Single letters are distinct: m is month, n is minute, y is day of year, w is
      // weekday.
      switch (name.ToLowerInvariant())
      {
         case "year" or "yyyy" or "yy":     function = BuiltInFunction.Year; return true;
         case "month" or "mm" or "m":       function = BuiltInFunction.Month; return true;
         case "day" or "dd" or "d":         function = BuiltInFunction.Day; return true;
         case "hour" or "hh":               function = BuiltInFunction.Hour; return true;
         case "minute" or "mi" or "n":     function = BuiltInFunction.Minute; return true;
         case "second" or "ss" or "s":      function = BuiltInFunction.Second; return true;
         case "dayofyear" or "dy" or "y":      function = BuiltInFunction.DayOfYear; return true;
         case "weekday" or "dw" or "dayofweek" or "w": function = BuiltInFunction.DayOfWeek; return true;
         default: return false;
      }
   }

   /// <summary>True when <paramref name="name"/> is a date part DATEADD accepts.</summary>
   private static bool IsDateAddPart(string name) => name.ToLowerInvariant() is "year" or "yyyy" or "yy"
       or "quarter" or "qq" or "q" or "month" or "mm" or "m" or "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "week" or "wk" or "ww" or "hour" or "hh" or "minute" or "mi" or "n" or "second" or "ss" or "s" or "millisecond" or "ms";

   /// <summary>
   /// A user-defined scalar function. Each argument is converted to its parameter's type, and a missing trailing argument takes the
   /// parameter's default. The caller needs EXECUTE on the function. An external function stays a call to its handler; any other
   /// carries its bound body, which runs per call.
   /// </summary>
   private BoundExpression BindUserFunctionCall(FunctionCallExpression call, CatalogFunction function)
   {
      if (call.IsDistinct)
      {
         Report(SqlErrorCode.UnsupportedSyntax, call.Span, $"DISTINCT is not valid on the user-defined function '{function.QualifiedName}'");
         return Invalid(call.Span);
      }

      // Worked example with 3 parameters, the last two defaulted: 1 or 2 arguments pass, and 0
      // fails on the first parameter. With 4 arguments the difference is -1, which is rejected.
      if (call.Arguments.Count != function.Parameters.Count)
      {
         // Missing trailing arguments are allowed only when every one of those parameters has a default.
         if (function.Parameters.Count - call.Arguments.Count < 0
             || function.Parameters.Skip(call.Arguments.Count).Any(parameter => parameter.Default is null))
         {
            Report(SqlErrorCode.WrongArgumentCount, call.Span,
                $"{function.QualifiedName} takes {function.Parameters.Count} argument(s), "
              + $"and this call has {call.Arguments.Count}");
            return Invalid(call.Span);
         }
      }

      var arguments = new List<BoundExpression>(function.Parameters.Count);
      for (int i = 0; i < function.Parameters.Count; i++)
      {
         CatalogParameter parameter = function.Parameters[i];
         // A default is an expression bound at this call site, once for each call that omits the
         // argument.
         BoundExpression argument = i < call.Arguments.Count
             ? BindExpression(call.Arguments[i])
             : BindExpression(parameter.Default!);

         // An impossible coercion is reported, but the raw argument is kept. Later arguments are
         // still bound and checked.
         if (TypeSystem.Coerce(argument.Type, parameter.Type) is CoercionResult.Impossible)
         {
            Report(SqlErrorCode.TypeMismatch, argument.Span,
                $"{argument.Type} cannot be passed to '{parameter.Name}', which is {parameter.Type}");
            arguments.Add(argument);
         }
         else
         {
            arguments.Add(Convert(argument, parameter.Type));
         }
      }

      // Whoever calls the function needs EXECUTE on it, whichever body it turns out to have.
      _required.Add(new RequiredPrivilege(function, PrivilegeFlags.Execute, call.Name.Span, false));

      // EXECUTE is recorded for external functions too, before the external branch returns.
      if (function.IsExternal)
      {
         // No body to bind — the call stays a call to the external handler.
         return new BoundExternalFunctionCall(call.Span, function.ReturnType!.Value, function, arguments);
      }

      // The body is bound as a routine body — with control flow and its own local slots — and runs per call.
      System.Collections.Generic.IReadOnlyList<BoundRoutineOp> body = BindRoutineBody(function.Body, function.Parameters, function.ReturnType, requireReturnValue: true);
      return new BoundUserFunctionCall(call.Span, function.ReturnType!.Value, function, arguments, body);
   }

   /// <summary>
   /// Binds an expression on its own — a procedure's EXEC arguments, for one. Binder is scoped to a statement, but an argument is an expression
   /// and has no other binder to be bound by.
   /// </summary>
   public BoundExpression BindExpressionPublic(Ast.Expression expression) => BindExpression(expression);

   /// <summary>
   /// Binds a routine body — a function's or a <i>procedure's</i> — as a sequence of operations over its slots: DECLARE and SET against its own
   /// locals, and RETURN as the value the call yields. Control flow is bound here too; a condition is an <i>SQL</i> expression that READS the
   /// routine's variables.
   /// </summary>
   public IReadOnlyList<BoundRoutineOp> BindRoutineBody(IReadOnlyList<Ast.Statement> body, IReadOnlyList<CatalogParameter> parameters, SqlType? returnType, bool requireReturnValue)
   {
      System.ArgumentNullException.ThrowIfNull(body);
      System.ArgumentNullException.ThrowIfNull(parameters);
      // The routine's slots, for type checking: its parameters and, as the body declares them, its locals.
      var declared = parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.Type, StringComparer.OrdinalIgnoreCase);
      // The top level of a body is never inside a loop.
      return BindRoutineStatements(body, declared, returnType, requireReturnValue, insideLoop: false);
   }

   private IReadOnlyList<BoundRoutineOp> BindRoutineStatements(IReadOnlyList<Ast.Statement> body, Dictionary<string, SqlType> declared, SqlType? returnType, bool requireReturnValue, bool insideLoop)
   {
      var operations = new List<BoundRoutineOp>(body.Count);
      foreach (Ast.Statement statement in body)
      {
         switch (statement)
         {
            case DeclareStatement declare:
               foreach (RoutineParameter variable in declare.Variables)
               {
                  SqlType type = TypeSystem.Resolve(variable.Type, true);
                  BoundExpression? initializer = null;
                  // A DECLARE initializer is an expression, bound with the slots declared so far in scope.
                  if (variable.Default is { } defaultExpression)
                  {
                     // Each expression gets its own binder over the declared slots. Its
                     // diagnostics are copied into this binder's list, so they are not lost.
                     var binder = new Binder(_catalog, _source, null, declared);
                     initializer = binder.BindExpressionPublic(defaultExpression);
                     _diagnostics.AddRange(binder.Diagnostics);
                  }
                  // The initializer is bound before the name is added, so it cannot see the
                  // variable it initializes. Redeclaring a name replaces its type.
                  declared[variable.Name] = type;
                  operations.Add(new BoundDeclareOp(variable.Name, type, initializer));
               }
               break;

            case AssignmentStatement assignment:
               if (!declared.ContainsKey(assignment.Target))
               {
                  Report(SqlErrorCode.UnknownColumn, assignment.Span, $"there is no variable called '{assignment.Target}' to assign — DECLARE it first, or use a parameter name");
                  // This is a continue of the foreach, not of a WHILE. The assignment is skipped
                  // and emits no operation.
                  continue;
               }
               {
                  var binder = new Binder(_catalog, _source, null, declared);
                  BoundExpression value = binder.BindExpressionPublic(assignment.Value);
                  _diagnostics.AddRange(binder.Diagnostics);
                  SqlType targetType = declared[assignment.Target];
                  if (TypeSystem.Coerce(value.Type, targetType) is not CoercionResult.Impossible)
                     value = Convert(value, targetType);
                  else
                     Report(SqlErrorCode.TypeMismatch, value.Span, $"{value.Type} cannot be assigned to '{assignment.Target}', which is {targetType}");
                  operations.Add(new BoundAssignOp(assignment.Target, value));
               }
               break;

            // This pattern must stay above the general ReturnStatement case. Otherwise a RETURN
            // without a value would reach returns.Value! below, and C# would reject this case as
            // unreachable.
            case ReturnStatement { Value: null }:
               if (requireReturnValue)
                  Report(SqlErrorCode.UnsupportedSyntax, statement.Span, "a function RETURN must supply a value");
               // A procedure's bare RETURN still emits an operation with no value.
               operations.Add(new BoundReturnOp(null));
               break;

            case ReturnStatement returns:
               {
                  var binder = new Binder(_catalog, _source, null, declared);
                  BoundExpression value = binder.BindExpressionPublic(returns.Value!);
                  _diagnostics.AddRange(binder.Diagnostics);
                  // Convert to the declared return type so the caller's declared type is what the program holds.
                  if (returnType is { } returned && TypeSystem.Coerce(value.Type, returned) is not CoercionResult.Impossible)
                     value = Convert(value, returned);
                  operations.Add(new BoundReturnOp(value));
               }
               break;

            case IfStatement conditional:
               {
                  var binder = new Binder(_catalog, _source, null, declared);
                  BoundExpression condition = binder.BindExpressionPublic(conditional.Condition);
                  _diagnostics.AddRange(binder.Diagnostics);
                  // Both branches share the caller's declared dictionary, so a variable declared
                  // in THEN stays visible in ELSE and after the IF.
                  IReadOnlyList<BoundRoutineOp> thenBranch = BindRoutineStatements(conditional.Then, declared, returnType, requireReturnValue, insideLoop);
                  IReadOnlyList<BoundRoutineOp>? elseBranch = null;
                  if (conditional.Else is { } elseStatements)
                     elseBranch = BindRoutineStatements(elseStatements, declared, returnType, requireReturnValue, insideLoop);
                  operations.Add(new BoundIfOp(condition, thenBranch, elseBranch));
               }
               break;

            case WhileStatement loop:
               {
                  var binder = new Binder(_catalog, _source, null, declared);
                  BoundExpression condition = binder.BindExpressionPublic(loop.Condition);
                  _diagnostics.AddRange(binder.Diagnostics);
                  // The loop body is the only place insideLoop becomes true. A nested IF passes it
                  // through, so BREAK inside an IF inside a WHILE is accepted.
                  IReadOnlyList<BoundRoutineOp> loopBody = BindRoutineStatements(loop.Body, declared, returnType, requireReturnValue, insideLoop: true);
                  operations.Add(new BoundWhileOp(condition, loopBody));
               }
               break;

            case BreakStatement:
               if (!insideLoop)
                  Report(SqlErrorCode.UnsupportedSyntax, statement.Span, "BREAK is only valid inside a WHILE loop");
               // The operation is still emitted after the diagnostic, so the op list keeps the
               // statement's shape.
               operations.Add(BoundBreakOp.Instance);
               break;

            case ContinueStatement:
               if (!insideLoop)
                  Report(SqlErrorCode.UnsupportedSyntax, statement.Span, "CONTINUE is only valid inside a WHILE loop");
               operations.Add(BoundContinueOp.Instance);
               break;

            default:
               // An unsupported statement is reported and emits no operation.
               Report(SqlErrorCode.UnsupportedSyntax, statement.Span, $"a routine body cannot contain {statement.GetType().Name}");
               break;
         }
      }
      return operations;
   }

   /// <summary>
   /// Examples: min 2 and max 2 give "2 argument(s)", min 1 and max 3 give "between 1 and 3
   /// arguments", and max -1 gives "at least 1 argument(s)".
   /// </summary>
   private static string DescribeArity(FunctionSignature signature) => signature.MaxArguments >= 0
       ? signature.MinArguments == signature.MaxArguments
           ? $"{signature.MinArguments} argument(s)"
           : $"between {signature.MinArguments} and {signature.MaxArguments} arguments"
       : $"at least {signature.MinArguments} argument(s)";
}
