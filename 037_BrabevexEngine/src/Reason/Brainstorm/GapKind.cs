/*
 * Two gap kinds; DidntLook is zero and therefore the default value.
 */
namespace Brabevex.Engine.Reason.Brainstorm;

public enum GapKind
{
    DidntLook = 0,
    LookedFoundNothing = 1,
}
