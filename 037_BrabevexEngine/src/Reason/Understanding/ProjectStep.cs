using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason.Understanding;

/// Direction one determination step travels: <see cref="Forward"/> projects a source attribute
/// onto the target it describes ("the light's color" → color(light)); <see cref="Reverse"/>
/// projects the target's own attribute onto its source ("the color of the light" → color(light)).
public enum ProjectDirection
{
    /// Attribute → target ("the light's color").
    Forward  = 0,
    /// Target → attribute ("the color of the light").
    Reverse  = 1,
}

/// The kind of link one determination step follows.
public enum ProjectVia
{
    /// <summary>
    /// Values are fixed integers, so append new links at the end rather than renumbering.
    /// </summary>
    ActionVerb      = 0,
    CuedLocation    = 1,
    Identity        = 2,
    AttributeValue  = 3,
    CuedTime        = 4,
    Attribute       = 5,
    HasPart         = 6,
    AttributePhrase = 7,
    PassiveHow      = 8,
    Why = 9,
    CoMention = 10,
}
