using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

/// <summary>A triple on one side that doesn't pair with the other side.</summary>
public sealed record UniqueClaim(TripleRelation Relation, string Verb, string ObjectSurface, Record Record);
