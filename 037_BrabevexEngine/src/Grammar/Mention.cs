/*
 * Two byte-backed enums tag a mention's form and its grammatical role; Nominal and Subject are the
 * zero defaults.
 */
namespace Brabevex.Engine.Grammar;

public enum MentionKind : byte
{
    Nominal = 0,
    Pronominal = 1,
}

public enum MentionRole : byte
{
    Subject = 0,
    Object = 1,
    Complement = 2,
    Possessor = 3,
    SubordSubject = 4,
}
