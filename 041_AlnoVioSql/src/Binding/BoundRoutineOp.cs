using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

/// <summary>An operation inside a bound routine body.</summary>
public abstract record BoundRoutineOp;

/// <summary>A <c>DECLARE @name type [= expr]</c> op.</summary>
public sealed record BoundDeclareOp(string Name, SqlType Type, BoundExpression? Default) : BoundRoutineOp;
