namespace AlnoVio.Sql.Ast;

/// <summary>
/// Marks a syntax record whose children a tree rewriter walks. It is a marker only: nothing in
/// the build generates code from it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class GenerateRewriterAttribute : Attribute;
