/*
 * Seeds C# and .NET definitional vocabulary through the shared curated-primer path. Seed hands the
 * fixed corpus, this primer's URI and the subject "C#" to CuratedPrimerSeed.Seed, which ingests it
 * as a Curated source with the dependency extraction backend. When ingestion succeeds and the
 * context carries a grammar sink, the constituent grammar induced from the corpus is handed to
 * that sink as well.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Bootstrap primer — C# language (the doctrine's bootstrap TIER as an inspectable Source).
/// Corpus sentences are definitional "is a/an" sentences about C# and .NET concepts, so the
/// organism acquires C# role vocabulary at boot.
/// </summary>
public static class CSharpPrimer
{
    /// <summary>
    /// The URI becomes both the Source identifier and the ingest source string, so every fact drawn
    /// from this corpus names it as provenance; CuratedPrimerSeed throws if it is empty.
    /// </summary>
    public const string SourceUrl = "https://curated.example/csharp-core-v1";

    /// <summary>
    /// Unlike the causal primers, each sentence is a definition of the form "X is a/an Y that ...".
    /// Each piece ends with a period and a trailing space so the next sentence does not follow the
    /// period directly once the pieces are joined and later split by SplitSentences.
    /// </summary>
    public const string Corpus =
        "A class is a reference type that can contain fields, methods, and properties. "
        + "A record is a reference type that provides built-in value semantics for data. "
        + "An interface is a type that declares members without providing an implementation. "
        + "A struct is a value type that is stored on the stack or inline in memory. "
        + "An enum is a value type that names a set of related integral constants. "
        + "A namespace is a scope that organizes types and reduces name collisions. "
        + "A method is a member that executes a block of code when it is invoked. "
        + "A property is a member that exposes a value through get and set accessors. "
        + "An async method is a method that can await asynchronous operations in C#. "
        + "Dependency injection is a pattern for supplying services through constructors. "
        + "A static class is a class that cannot be instantiated and holds static members. "
        + "A sealed class is a class that cannot serve as a base class for inheritance. "
        + "An abstract class is a class that declares members without full implementation. "
        + "A generic type is a type parameterized by one or more type arguments. "
        + "A delegate is a type that represents a reference to a method with a signature. "
        + "A lambda expression is a concise syntax for an anonymous function in C#. "
        + "An exception is an object thrown when a program encounters an error condition. "
        + "A unit test is a test that verifies one behavior in isolation from other code. "
        + "xUnit is a test framework for writing unit tests in NET projects. "
        + "FluentAssertions is a library that provides fluent assertion syntax for tests. "
        + "Roslyn is the compiler platform that parses and analyzes C sharp source code. "
        + "The dotnet CLI is a command-line tool for building and testing NET projects. "
        + "A constructor is a method that runs when a new object is created in memory. "
        + "An assembly is a compiled unit of deployment that contains types and metadata. "
        + "The garbage collector is a runtime component that reclaims unused object memory.";

    /// <summary>
    /// fetchedAt becomes the Source timestamp, and the ingest outcome, including a rejection, is
    /// returned unchanged; a null context throws inside CuratedPrimerSeed.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "C#", fetchedAt);
}
