using Microsoft.CodeAnalysis;
using Brabevex.Engine.Substrate.CodeGraph;

namespace Brabevex.Engine.External.Code;

public static partial class RoslynCodeIngester
{
    /// <summary>
    /// Records one parsed fact against the file in <paramref name="ctx"/>, with the line of
    /// <paramref name="node"/> (else <paramref name="token"/>) and the file's content hash.
    /// Returns 1 when the store took a new row, 0 when the row already existed.
    /// </summary>
    private static int Record(Store store, FileContext ctx, string subject, CodeRelation relation, string obj,
                              SyntaxNode? node = null, SyntaxToken? token = null)
    {
        var (start, end) = LineSpan(node, token);
        return store.Record(new CodeFact
        {
            Subject = subject,
            Relation = relation,
            Object = obj,
            SourceFile = ctx.RelPath,
            StartLine = start,
            EndLine = end,
            SourceKind = CodeSourceKind.Parsed,
            ContentHash = ctx.Hash,
        }) is null ? 0 : 1;
    }
}
