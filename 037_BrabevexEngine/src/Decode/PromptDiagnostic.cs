using Brabevex.Engine.Language;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Point-in-time snapshot of how a prompt flows through the shape-parse path.
/// For inspection/testing pipelines that can't attach an <see cref="ILogSink"/>
/// and want structured access rather than regex-scraping log output.
/// </summary>
/// <param name="Parsed">True if the prompt parsed as a supported shape.</param>
/// <param name="ShapeSubjectSurface">
/// Parser's raw subject slice. <c>null</c> when <paramref name="Parsed"/> is false.
/// </param>
/// <param name="ResolvedSubject">
/// After trim-retry: longest prefix of <paramref name="ShapeSubjectSurface"/>
/// that resolves, or <c>null</c> if nothing did.
/// </param>
/// <param name="RelationTermsKept">Copula terms routed to the relation embedding.</param>
/// <param name="RelationTermsFilteredOut">
/// Copula terms dropped — function words or subject-segment words.
/// </param>
public sealed record PromptDiagnostic(
    bool Parsed,
    string ShapeSubjectSurface,
    string ResolvedSubject,
    IReadOnlyList<string> RelationTermsKept,
    IReadOnlyList<string> RelationTermsFilteredOut);
