/*
 * Lists the SQL layer's diagnostic codes, each given an explicit number so its value stays fixed
 * whatever the member order.
 */
namespace AlnoVio.Sql.Syntax;

/// <summary>
/// Diagnostic codes for the SQL layer: 1001-1999 cover lexing, 2001-2999 cover parsing,
/// 3001-3999 cover binding.
/// </summary>
public enum SqlErrorCode
{
    /// <summary>
    /// Zero is the enum's default value, so an unset code reads as None.
    /// </summary>
    None = 0,

    UnexpectedCharacter = 1001,
    UnterminatedString = 1002,
    UnterminatedIdentifier = 1003,
    UnterminatedComment = 1004,
    MalformedNumber = 1005,
    NumberOutOfRange = 1006,
    MalformedBinaryLiteral = 1007,
    EmptyIdentifier = 1008,
    MalformedParameterName = 1009,

    UnexpectedToken = 2001,
    ExpectedToken = 2002,
    UnsupportedSyntax = 2003,
    ExpectedExpression = 2004,
    ExpectedName = 2005,
    DerivedTableNeedsAlias = 2006,
    JoinNeedsCondition = 2007,
    CaseNeedsWhen = 2008,
    /// <summary>
    /// Zero increments for identity and sequence are classed as parse errors, inside the 2001-2999
    /// range rather than with binding.
    /// </summary>
    IdentityIncrementZero = 2009,
    SequenceIncrementZero = 2010,

    UnknownObject = 3001,
    UnknownColumn = 3002,
    AmbiguousColumn = 3003,
    TypeMismatch = 3004,
    UnknownType = 3005,
    UnknownFunction = 3006,
    WrongArgumentCount = 3007,
    PermissionDenied = 3008,
    AggregateNotAllowed = 3009,
    ColumnNotGrouped = 3010,
    WriteTargetAliasAmbiguous = 3011,
    AmbiguousOverload = 3012,
    UnnamedExpression = 3013,
}
