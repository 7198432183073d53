/*
 * Two-state status for an open question; Open is zero and the default.
 */
namespace Brabevex.Engine.Reason;

public enum OpenQuestionStatus
{
    Open = 0,
    Resolved = 1,
}
