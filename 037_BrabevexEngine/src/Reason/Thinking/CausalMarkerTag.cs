namespace Brabevex.Engine.Reason.Thinking;

/// <summary>Prefix tag marking a causal marker.</summary>
public static class CausalMarkerTag
{
    /// <summary>
    /// The tag begins with a U+0001 control character, so tagged markers can be told apart from
    /// plain text by prefix.
    /// </summary>
    public const string Value = "\u0001causal:";
}
