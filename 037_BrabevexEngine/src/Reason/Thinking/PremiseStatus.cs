/*
 * Byte-backed premise status; Given is zero, so an unset value reads as Given.
 */
namespace Brabevex.Engine.Reason.Thinking;

public enum PremiseStatus : byte
{
    Given = 0,
    RequiredMissing = 1,
    AssumedLabeled = 2,
}
