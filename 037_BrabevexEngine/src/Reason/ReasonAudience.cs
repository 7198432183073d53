/*
 * Byte-backed audience flag; User is zero and therefore the default.
 */
namespace Brabevex.Engine.Reason;

public enum ReasonAudience : byte
{
    User = 0,
    Internal = 1,
}
