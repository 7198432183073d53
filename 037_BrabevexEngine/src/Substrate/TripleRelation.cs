/*
 * Relation kinds a knowledge triple can carry, stored as byte values numbered 0 through 33 with no
 * gaps.
 */
namespace Brabevex.Engine.Substrate;

/// <summary>The relation a knowledge triple carries.</summary>
public enum TripleRelation : byte
{
    IsA = 0,
    Attr = 1,
    AtLoc = 2,
    Has = 3,
    Did = 4,
    DidIntrans = 5,
    NotIsA = 6,
    About = 7,
    From = 8,
    With = 9,
    Against = 10,
    For = 11,
    When = 12,
    To = 13,
    How = 14,
    DoesNot = 15,
    Can = 16,
    Cannot = 17,
    Unable = 18,
    Causes = 19,
    Enables = 20,
    Requires = 21,
    IsUsedFor = 22,
    IsCapableOf = 23,
    AuthoredBy = 24,
    ArtworkAuthor = 25,
    DefinedAs = 26,
    Instead = 27,
    In = 28,
    Above = 29,
    Below = 30,
    Beside = 31,
    Through = 32,
    /// <summary>
    /// HonorStructure holds the highest value, 33; the byte backing leaves room for values up to
    /// 255.
    /// </summary>
    HonorStructure = 33,
}
