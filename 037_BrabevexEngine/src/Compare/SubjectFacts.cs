using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

/// <summary>
/// What the store holds about one compared subject: the subject as asked, its display name, the
/// candidate keys it was looked up under, and the gathered triples.
/// </summary>
public sealed record SubjectFacts(string Subject, string Display, IReadOnlyList<string> Candidates, IReadOnlyList<Record> Records);
