using System.Collections.Frozen;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Brabevex.Engine.Substrate.CodeGraph;

namespace Brabevex.Engine.External.Code;

/// <summary>
/// Read-only syntactic scan of a C# tree → relation counts. Honest scope: this
/// is a BASELINE — declaration-level relations only. It does NOT resolve
/// semantic bindings (no overload/type-flow resolution) and does NOT build the
/// callgraph. Delegates and global statements are surfaced as
/// <c>UnparsedPatterns</c> so they are not silently dropped.
/// </summary>
public static class RoslynCodeBaseline
{
    public sealed record Report(
        int FileCount,
        IReadOnlyDictionary<CodeRelation, int> RelationCounts,
        IReadOnlyList<string> UnparsedPatterns);

    /// <summary>
    /// Walks <paramref name="rootDirectory"/>'s .cs files (skips obj/bin) and
    /// counts relation kinds. Read-only.
    /// </summary>
    public static Report ScanDirectory(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootDirectory);
        if (!Directory.Exists(rootDirectory))
        {
            throw new DirectoryNotFoundException(rootDirectory);
        }

        Dictionary<CodeRelation, int> counts = [];
        List<string> unparsed = [];
        // Only paths with obj or bin as a whole directory segment are skipped; a file directly
        // under a root named obj is still scanned.
        List<string> files = Directory.EnumerateFiles(rootDirectory, "*.cs", SearchOption.AllDirectories)
            .Where(p => !p.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                     && !p.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            .ToList();

        foreach (string path in files)
        {
            // Each file is parsed alone with no compilation, so only syntax is available and names
            // stay unresolved.
            SyntaxTree tree = CSharpSyntaxTree.ParseText(File.ReadAllText(path), path: path);
            ScanFile(tree.GetRoot(), path, counts, unparsed);
        }

        return new Report(files.Count, counts.ToFrozenDictionary(), unparsed);
    }

    private static void ScanFile(SyntaxNode root, string path, Dictionary<CodeRelation, int> counts, List<string> unparsed)
    {
        // Namespace scope walk: types declared directly in a namespace.
        foreach (BaseNamespaceDeclarationSyntax ns in root.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>())
        {
            string nsName = ns.Name.ToString();
            // Only types directly in the namespace are taken here; nested types are reached by the
            // loop below, since their parent is a type.
            foreach (TypeDeclarationSyntax type in ns.Members.OfType<TypeDeclarationSyntax>())
            {
                string fqTypeName = $"{nsName}.{type.Identifier.Text}";
                Bump(counts, CodeRelation.Namespace);
                ScanType(type, fqTypeName, path, counts);
            }
        }

        // Types outside a namespace: top-level types and nested types.
        foreach (TypeDeclarationSyntax type in root.DescendantNodes().OfType<TypeDeclarationSyntax>()
            .Where(t => t.Parent is CompilationUnitSyntax or GlobalStatementSyntax or TypeDeclarationSyntax))
        {
            // The Where filter already excludes namespace parents, so this check never skips
            // anything.
            if (type.Parent is BaseNamespaceDeclarationSyntax)
            {
                continue; // already scanned above
            }

            string typeName = type.Identifier.Text;
            ScanType(type, typeName, path, counts);
        }

        // Delegates are counted and surfaced as unparsed; enums are only counted.
        foreach (DelegateDeclarationSyntax @delegate in root.DescendantNodes().OfType<DelegateDeclarationSyntax>())
        {
            Bump(counts, CodeRelation.DefinesIn);
            unparsed.Add($"delegate:{RelPath(path)}:{@delegate.Identifier.Text}");
        }

        foreach (EnumDeclarationSyntax @enum in root.DescendantNodes().OfType<EnumDeclarationSyntax>())
        {
            Bump(counts, CodeRelation.DefinesIn);
        }

        // Constructors: a member, plus the invocations in their bodies.
        foreach (ConstructorDeclarationSyntax ctor in root.DescendantNodes().OfType<ConstructorDeclarationSyntax>())
        {
            Bump(counts, CodeRelation.DefinesIn); // constructor IS a member
            Bump(counts, CodeRelation.MemberOf);
            // Adds the body's invocation count, for example 3 calls on a first constructor sets
            // Invokes to 3; zero still creates the key.
            counts[CodeRelation.Invokes] = counts.TryGetValue(CodeRelation.Invokes, out int ctorInvokes)
                ? ctorInvokes + ctor.DescendantNodes().OfType<InvocationExpressionSyntax>().Count()
                : ctor.DescendantNodes().OfType<InvocationExpressionSyntax>().Count();
        }

        // Global statements (top-level executable code in Program.cs).
        foreach (GlobalStatementSyntax global in root.DescendantNodes().OfType<GlobalStatementSyntax>())
        {
            unparsed.Add($"global-statement:{RelPath(path)}");
        }
    }

    private static void ScanType(TypeDeclarationSyntax type, string typeName, string path, Dictionary<CodeRelation, int> counts)
    {
        // The TYPE is a member of its container (or of the namespace).
        Bump(counts, CodeRelation.DefinesIn);
        Bump(counts, CodeRelation.MemberOf);
        // Type declaration bases: class/record : X -> Isa (interface) or Basetype (class).
        if (type is ClassDeclarationSyntax or RecordDeclarationSyntax)
        {
            BaseListSyntax? baseList = type.BaseList;
            if (baseList is not null)
            {
                foreach (BaseTypeSyntax baseType in baseList.Types)
                {
                    string baseName = baseType.Type.ToString();
                    // Only the spelled-out names are dropped; an alias or global::System.Object is
                    // counted as a base type.
                    if (baseName == "object" || baseName == "System.Object")
                    {
                        continue;
                    }

                    // Interface versus class is guessed from naming: "IDisposable" counts as Isa,
                    // "Item" or "I" as Basetype.
                    Bump(counts, baseName.StartsWith('I') && baseName.Length > 1 && char.IsUpper(baseName[1])
                        ? CodeRelation.IsA
                        : CodeRelation.Inherits);
                }
            }
        }

        // Only methods, properties and fields are counted; events, indexers, operators and nested
        // types add nothing here.
        foreach (MemberDeclarationSyntax member in type.Members)
        {
            switch (member)
            {
                case MethodDeclarationSyntax method:
                    // The METHOD is itself a member of the type.
                    Bump(counts, CodeRelation.DefinesIn); // method defined in type
                    Bump(counts, CodeRelation.MemberOf);  // method is member of type
                    int invocations = method.DescendantNodes().OfType<InvocationExpressionSyntax>().Count();
                    // The guard avoids creating an Invokes key for methods without calls, unlike
                    // the constructor path.
                    if (invocations > 0)
                    {
                        counts[CodeRelation.Invokes] = counts.TryGetValue(CodeRelation.Invokes, out int m) ? m + invocations : invocations;
                    }

                    break;
                case PropertyDeclarationSyntax property:
                    Bump(counts, CodeRelation.DefinesIn);
                    Bump(counts, CodeRelation.MemberOf);
                    break;
                // A field declaration counts once, so "int a, b;" adds one DefinedIn and no
                // MemberOf.
                case FieldDeclarationSyntax field:
                    Bump(counts, CodeRelation.DefinesIn);
                    break;
            }
        }
    }

    private static void Bump(Dictionary<CodeRelation, int> counts, CodeRelation rel) =>
        counts[rel] = counts.TryGetValue(rel, out int n) ? n + 1 : 1;

    /// <summary>
    /// Normalises Windows separators so unparsed entries read the same on every platform.
    /// </summary>
    private static string RelPath(string path) => path.Replace('\\', '/');
}
