namespace AlnoVio.Sql.Ast;

/// <summary>DECLARE @a T [= e] [, @b T];</summary>
public sealed record DeclareStatement(Syntax.SourceSpan Span, IReadOnlyList<RoutineParameter> Variables) : Statement(Span);
