/*
 * Byte-backed entity type tags; Unknown is zero, so it is the default.
 */
namespace Brabevex.Engine.Grammar;

public enum EntityType : byte
{
    Unknown = 0,
    Person = 1,
    Place = 2,
    Org = 3,
    Thing = 4,
}
