using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

/// <summary>A claim both subjects carry: same relation, verb and object, with each side's triple.</summary>
public sealed record SharedClaim(TripleRelation Relation, string Verb, string? Obj, Record RecordA, Record RecordB);
