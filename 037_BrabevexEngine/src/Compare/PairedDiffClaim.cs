using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

/// <summary>
/// A claim both subjects make under the same relation and verb but with different objects
/// (A's object <see cref="ObjA"/>, B's <see cref="ObjB"/>), with each side's triple.
/// </summary>
public sealed record PairedDiffClaim(TripleRelation Relation, string Verb, string ObjA, string ObjB, Record RecordA, Record RecordB);
