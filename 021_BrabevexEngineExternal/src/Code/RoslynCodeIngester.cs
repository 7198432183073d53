using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Substrate.CodeGraph;

namespace Brabevex.Engine.External.Code;

/// <summary>
/// Ingests C# through the Roslyn SDK and writes its structure and dependencies as facts into the
/// store. It records one triple per <see cref="CodeRelation"/>: defines, defined-in, calls, inherits,
/// implements, registers, and one triple per literal <c>&lt;see cref&gt;</c> target inside the
/// <em>summary</em> of a documentation comment (<see cref="CodeRelation.Documents"/>).
/// </summary>
/// <remarks>
/// <para>
/// <strong>Nodes carry source.</strong> Every defined member is recorded against the file it lives in
/// (path relative to the path root), and each file is re-read only when the hash of its current text
/// differs from the hash the store holds for it.
/// </para>
/// </remarks>
public static partial class RoslynCodeIngester
{
    /// <summary>
    /// A <c>.cs</c> file under a build-output directory (<c>obj</c> or <c>bin</c>) is not a source file.
    /// </summary>
    private static bool IsSourceFile(string path) =>
        !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") &&
        !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}");

    /// <summary>Returns <paramref name="absolute"/> relative to <paramref name="root"/>, Unix-separated.</summary>
    private static string ToRelPath(string absolute, string root) =>
        Path.GetRelativePath(root, absolute).Replace('\\', '/');

    /// <summary>
    /// What <see cref="IngestDirectory"/> did. <c>FilesScanned</c> is the directory; <c>FilesUpdated</c> is how much of
    /// it the hash check had to re-read; <c>FactsRecorded</c> is what those files produced; <c>FactsRemoved</c> is what
    /// the re-read files' previous facts took with them.
    /// </summary>
    public sealed record Result(int FilesScanned, int FilesUpdated, int FactsRecorded, int FactsRemoved);

    private readonly record struct FileContext(string RelPath, ulong Hash);

    [GeneratedRegex(@"AddCommand<(\w+)>", RegexOptions.CultureInvariant)]
    private static partial Regex AddCommandPattern();

    private static readonly Regex AddCommandRegex = AddCommandPattern();

    public static Result IngestDirectory(Store store, string rootDirectory, string? pathRoot = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrEmpty(rootDirectory);
        if (!Directory.Exists(rootDirectory))
            throw new DirectoryNotFoundException(rootDirectory);

        // Stored paths are relative to this root, so scanning a subfolder with a wider path root
        // still yields the same keys as a full scan.
        pathRoot ??= rootDirectory;
        pathRoot = Path.GetFullPath(pathRoot);

        var files = Directory.EnumerateFiles(Path.GetFullPath(rootDirectory), "*.cs", SearchOption.AllDirectories)
            .Where(IsSourceFile)
            .ToList();

        int filesScanned = 0, filesUpdated = 0, facts = 0, factsRemoved = 0;

        foreach (var path in files)
        {
            filesScanned++;
            string relPath = ToRelPath(path, pathRoot);
            string text = File.ReadAllText(path);
            ulong hash = IngestHelpers.Fnv1a64(text);

            // An unchanged hash skips the file entirely, so its existing facts stay as they are; a
            // file never seen before has no stored hash and is always read.
            if (store.TryGetSourceFileHash(relPath, out var stored) && stored == hash)
                continue;

            // Old facts for this path go before new ones are recorded, so a re-read file never
            // keeps stale edges alongside its current ones.
            factsRemoved += store.RemoveBySourceFile(relPath);

            var tree = CSharpSyntaxTree.ParseText(text, path: path);
            facts += IngestFile(store, tree.GetRoot(), relPath, hash);
            filesUpdated++;
        }

        return new Result(filesScanned, filesUpdated, facts, factsRemoved);
    }

    private static int IngestFile(Store store, SyntaxNode root, string relPath, ulong hash)
    {
        int facts = 0;
        var ctx = new FileContext(relPath, hash);

        // Types declared inside a namespace (block or file-scoped) are recorded under their qualified
        // name, together with the namespace that holds them.
        foreach (var ns in root.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>())
        {
            string nsName = ns.Name.ToString();
            foreach (var type in ns.Members.OfType<TypeDeclarationSyntax>())
            {
                string q = $"{nsName}.{type.Identifier.Text}";
                facts += Record(store, ctx, q, CodeRelation.Namespace, nsName, token: type.Identifier);
                facts += IngestType(store, ctx, type, q);
            }
        }

        // Only top-level types outside any namespace are taken here; namespaced types were handled
        // above, so no type is ingested twice.
        foreach (var type in root.ChildNodes().OfType<TypeDeclarationSyntax>())
        {
            string name = type.Identifier.Text;
            facts += IngestType(store, ctx, type, name);
        }

        // Constructors are walked over the whole tree rather than inside the type switch, because
        // the switch only handles methods, properties, fields and nested types.
        foreach (var ctor in root.DescendantNodes().OfType<ConstructorDeclarationSyntax>())
        {
            string owner = OwnerSymbol(ctor, root);
            facts += RecordDefines(store, ctx, owner, ctor.Identifier, ctor);
            facts += IngestInvocations(store, ctx, owner, ctor);
        }

        facts += ScanCliRegistrations(store, ctx, root);
        facts += ScanDocumentationComments(store, ctx, root);
        return facts;
    }

    /// <summary>
    /// Walks every member with a documentation comment and records one <see cref="CodeRelation.Documents"/>
    /// triple per <c>&lt;see cref&gt;</c> in the comment, from the normalized first sentence of its
    /// <c>&lt;summary&gt;</c> to the short name of the cref target.
    /// </summary>
    private static int ScanDocumentationComments(Store store, FileContext ctx, SyntaxNode root)
    {
        int facts = 0;
        foreach (var member in root.DescendantNodes().OfType<MemberDeclarationSyntax>())
        {
            if (GetDocumentation(member) is not { } doc)
                continue;
            string? summary = ExtractSummary(doc);
            if (string.IsNullOrWhiteSpace(summary))
                continue;
            // Every cref in one comment shares the same concept, so a summary with three see
            // elements yields three facts from one subject.
            string concept = NormalizeSummaryConcept(summary!);
            foreach (string target in ExtractCrefs(doc))
                facts += Record(store, ctx, concept, CodeRelation.Documents, target, node: doc);
        }
        return facts;
    }

    /// <summary>The first documentation comment in the leading trivia of the declaration itself.</summary>
    private static DocumentationCommentTriviaSyntax? GetDocumentation(SyntaxNode member)
    {
        foreach (var trivia in member.GetLeadingTrivia())
        {
            // Only the first documentation comment counts; any later one in the same trivia is
            // ignored.
            if (trivia.GetStructure() is DocumentationCommentTriviaSyntax doc)
                return doc;
        }
        return null;
    }

    /// <summary>The raw <c>&lt;summary&gt;</c> payload text; null when the comment has none.</summary>
    private static string? ExtractSummary(DocumentationCommentTriviaSyntax doc)
    {
        foreach (var node in doc.Content)
        {
            if (node is XmlElementSyntax el &&
                string.Equals(el.StartTag.Name.ToString(), "summary", StringComparison.Ordinal))
            {
                // Only the first summary element is read, and only text tokens count, so words
                // inside nested tags such as see are not part of it.
                return ConcatXmlText(el).Trim();
            }
        }
        return null;
    }

    /// <summary>Every <c>&lt;see cref="..."/&gt;</c> empty element in the comment, normalized, in order.</summary>
    private static IEnumerable<string> ExtractCrefs(DocumentationCommentTriviaSyntax doc)
    {
        foreach (var node in doc.DescendantNodes())
        {
            if (node is not XmlEmptyElementSyntax el ||
                !string.Equals(el.Name.ToString(), "see", StringComparison.Ordinal))
            {
                continue;
            }
            foreach (var attr in el.Attributes)
            {
                if (string.Equals(attr.Name.ToString(), "cref", StringComparison.Ordinal) &&
                    attr is XmlCrefAttributeSyntax cref)
                {
                    string n = NormalizeCref(cref.Cref.ToString());
                    // A cref that normalizes to an empty string records nothing.
                    if (n.Length > 0)
                        yield return n;
                }
            }
        }
    }

    /// <summary>Concatenated text of every <see cref="XmlTextSyntax"/> under <paramref name="node"/>.</summary>
    private static string ConcatXmlText(SyntaxNode node)
    {
        var sb = new StringBuilder();
        foreach (var d in node.DescendantNodes())
        {
            if (d is XmlTextSyntax t)
            {
                foreach (var tok in t.TextTokens)
                    sb.Append(tok.ToString());
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// First sentence of the summary, trimmed, lowercased, leading English <c>the </c>
    /// stripped: "The code-backed episodes count as novelty." becomes
    /// <c>code-backed episodes count as novelty</c>.
    /// </summary>
    private static string NormalizeSummaryConcept(string summary)
    {
        string s = summary.Trim();
        // Only a period after the first character cuts the sentence; a summary that starts with a
        // period or has none keeps its full text.
        int i = s.IndexOf('.', StringComparison.Ordinal);
        if (i > 0)
            s = s[..i];
        s = s.Trim().ToLowerInvariant();
        // The check runs after lowercasing, so "The " and "the " are both stripped; a bare "the"
        // without a following space stays.
        if (s.StartsWith("the ", StringComparison.Ordinal))
            s = s[4..];
        return s.Trim();
    }

    /// <summary>Short-named cref target, prefix before the colon dropped.</summary>
    private static string NormalizeCref(string raw)
    {
        string s = raw.Trim();
        int i = s.IndexOf(':', StringComparison.Ordinal);
        // A colon in the last position is kept, since cutting there would leave an empty name;
        // "T:Ns.Foo" becomes "Foo".
        if (i >= 0 && i < s.Length - 1)
            s = s[(i + 1)..];
        int dot = s.LastIndexOf('.');
        // Only the last dotted segment is kept, so "Ns.Outer.Inner" becomes "Inner" and two types
        // with the same short name share one target.
        return dot < 0 ? s : s[(dot + 1)..];
    }

    private static int IngestType(Store store, FileContext ctx, TypeDeclarationSyntax type, string typeName)
    {
        int facts = 0;
        facts += RecordDefines(store, ctx, typeName, type.Identifier, type);
        facts += IngestBaseList(store, ctx, typeName, type.BaseList);

        foreach (var member in type.Members)
        {
            switch (member)
            {
                case MethodDeclarationSyntax m:
                {
                    string sym = $"{typeName}.{m.Identifier.Text}";
                    // The method name alone goes to defines; the extra defined-in triple below
                    // repeats the one RecordDefines already writes for the same symbol.
                    facts += RecordDefines(store, ctx, typeName, m.Identifier, m);
                    facts += Record(store, ctx, sym, CodeRelation.DefinesIn, ctx.RelPath, token: m.Identifier);
                    facts += IngestInvocations(store, ctx, sym, m);
                    break;
                }
                case PropertyDeclarationSyntax p:
                {
                    string sym = $"{typeName}.{p.Identifier.Text}";
                    facts += RecordDefines(store, ctx, typeName, p.Identifier, p);
                    facts += Record(store, ctx, sym, CodeRelation.DefinesIn, ctx.RelPath, token: p.Identifier);
                    break;
                }
                case FieldDeclarationSyntax f:
                {
                    // One field declaration can hold several variables, as in "int a, b;", and
                    // each becomes its own member.
                    foreach (var v in f.Declaration.Variables)
                    {
                        string sym = $"{typeName}.{v.Identifier.Text}";
                        facts += RecordDefines(store, ctx, typeName, v.Identifier, f);
                        facts += Record(store, ctx, sym, CodeRelation.DefinesIn, ctx.RelPath, token: v.Identifier);
                    }
                    break;
                }
                case TypeDeclarationSyntax nested:
                    facts += IngestType(store, ctx, nested, $"{typeName}.{nested.Identifier.Text}");
                    break;
            }
        }

        return facts;
    }

    private static int IngestBaseList(Store store, FileContext ctx, string typeName, BaseListSyntax? baseList)
    {
        if (baseList is null)
            return 0;
        int facts = 0;
        foreach (var bt in baseList.Types)
        {
            string target = bt.Type.ToString();
            // An explicit object base adds no information, so it is never recorded.
            if (target is "object" or "System.Object")
                continue;
            // The interface test only reads the name: "IStore" counts as implements, while "Item"
            // or "I" counts as inherits.
            var rel = LooksLikeInterface(target) ? CodeRelation.Implements : CodeRelation.Inherits;
            facts += Record(store, ctx, typeName, rel, target, node: bt);
        }
        return facts;
    }

    /// <summary>Bare <c>Ident(...)</c> and <c>Obj.Member(...)</c> calls become <see cref="CodeRelation.Calls"/> edges.</summary>
    private static int IngestInvocations(Store store, FileContext ctx, string caller, SyntaxNode scope)
    {
        int facts = 0;
        foreach (var inv in scope.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            string? callee = FormatCallee(inv);
            if (callee is null)
                continue;
            facts += Record(store, ctx, caller, CodeRelation.Calls, callee, node: inv.Expression);
        }
        return facts;
    }

    /// <summary>
    /// Command registration: every invocation whose text contains <c>AddCommand&lt;T&gt;</c> records a
    /// <see cref="CodeRelation.Registers"/> edge from <c>Program</c> to <c>T</c>.
    /// </summary>
    private static int ScanCliRegistrations(Store store, FileContext ctx, SyntaxNode root)
    {
        int facts = 0;
        foreach (var inv in root.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            // The regex runs over the full invocation text, so an outer call containing
            // AddCommand<T> in its arguments also matches; it takes only the first match in that
            // text.
            var m = AddCommandRegex.Match(inv.ToString());
            if (m.Success)
            {
                // Every registration is attributed to "Program" whatever file or type it appears
                // in.
                facts += Record(store, ctx, "Program", CodeRelation.Registers, m.Groups[1].Value,
                                node: inv.Expression);
            }
        }
        return facts;
    }

    /// <summary>
    /// Two facts behind one name: <c>(owner, defines, member)</c>, which makes a type answerable by what it
    /// declares, and <c>(owner.member, defined-in, file)</c>, which ties the member to its source file.
    /// </summary>
    private static int RecordDefines(Store store, FileContext ctx, string owner,
                                     SyntaxToken nameToken, SyntaxNode node)
    {
        int f = Record(store, ctx, owner, CodeRelation.Defines, nameToken.Text, token: nameToken);
        f += Record(store, ctx, $"{owner}.{nameToken.Text}", CodeRelation.DefinesIn, ctx.RelPath,
                    token: nameToken);
        return f;
    }

    /// <summary>
    /// One-based start line of <paramref name="node"/> when given, otherwise of <paramref name="token"/>,
    /// returned as both start and end; zero when neither is given.
    /// </summary>
    private static (int startLine, int endLine) LineSpan(SyntaxNode? node, SyntaxToken? token)
    {
        if (node is not null)
        {
            // Only the start line is used, so start and end are always equal.
            int line = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            return (line, line);
        }
        if (token is { } t)
        {
            int line = t.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            return (line, line);
        }
        // Zero means no position; real lines start at one.
        return (0, 0);
    }

    /// <summary>
    /// What <c>defines</c> and <c>calls</c> attach to for a constructor: the qualified name of the type
    /// that declares it, or the constructor's bare name when its parent is not a type declaration.
    /// </summary>
    private static string OwnerSymbol(ConstructorDeclarationSyntax ctor, SyntaxNode root)
    {
        // A constructor whose parent is not a type declaration falls back to its own name.
        if (ctor.Parent is TypeDeclarationSyntax owner)
            return QualifiedTypeName(owner, root);
        return ctor.Identifier.Text;
    }

    /// <summary>
    /// <c>Namespace.Type</c> for a type declared directly inside a namespace of the tree,
    /// its bare identifier otherwise.
    /// </summary>
    private static string QualifiedTypeName(TypeDeclarationSyntax type, SyntaxNode root)
    {
        string name = type.Identifier.Text;
        foreach (var ns in root.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>())
        {
            // Only direct namespace members qualify; a nested type gets its bare name, unlike the
            // Namespace.Type form used by IngestFile.
            if (ns.Members.Contains(type))
                return $"{ns.Name}.{name}";
        }
        return name;
    }

    /// <summary>
    /// The callee as one token: the member-access text as written for <c>Obj.Member(...)</c>, the
    /// identifier for <c>Ident(...)</c>, and null for any other call shape.
    /// </summary>
    private static string? FormatCallee(InvocationExpressionSyntax inv)
    {
        return inv.Expression switch
        {
            MemberAccessExpressionSyntax ma => ma.ToString(),
            IdentifierNameSyntax id => id.Identifier.Text,
            _ => null,
        };
    }

    private static bool LooksLikeInterface(string typeName) =>
        typeName.Length > 1 && typeName[0] == 'I' && char.IsUpper(typeName[1]);
}
