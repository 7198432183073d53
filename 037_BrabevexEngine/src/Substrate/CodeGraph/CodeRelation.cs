using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Substrate.CodeGraph;

/// <summary>The twelve first-class Code.* relations (overview.md §4.2.2.2).</summary>
public enum CodeRelation : byte
{
    /// <summary>
    /// Twelve members, 0..11, matching the summary's count; a thirteenth relation must update it and
    /// take value 12.
    /// </summary>
    Defines = 0,
    DefinesIn = 1,
    Calls = 2,
    Inherits = 3,
    Implements = 4,
    References = 5,
    Registers = 6,
    Namespace = 7,
    IsA = 8,
    Invokes = 9,
    Documents = 10,
    MemberOf = 11,
}
