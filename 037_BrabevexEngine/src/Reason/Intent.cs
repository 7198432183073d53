/*
 * Five intent values numbered zero to four; Fact is the default.
 */
namespace Brabevex.Engine.Reason;

public enum Intent
{
    Fact = 0,
    Goal = 1,
    Request = 2,
    Query = 3,
    Ack = 4,
}
