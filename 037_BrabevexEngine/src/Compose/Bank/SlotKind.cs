/*
 * Byte-backed enum of seven grammar-slot kinds, numbered explicitly from zero through six.
 */
namespace Brabevex.Engine.Compose.Bank;

/// <summary>
/// Grammar-slot kind.
/// </summary>
public enum SlotKind : byte
{
    Subject = 0,
    Verb = 1,
    VerbBare = 2,
    Object = 3,
    Mod = 4,
    ModAll = 5,
    VerbPresent = 6,
}
