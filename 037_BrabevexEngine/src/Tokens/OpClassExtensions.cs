namespace Brabevex.Engine.Tokens;

public static class OpClassExtensions
{
    /// <summary>
    /// True for the CLOSED classes (general, uninformative glue): Det Prep Aux
    /// Conj SubordConj Pron Poss — the function words. False for the OPEN
    /// classes (nouns, verbs, adjectives, adverbs), the words and the named entities.
    /// </summary>
    public static bool IsFunction(this OpClass cls)
        => cls == OpClass.Det || cls == OpClass.Prep || cls == OpClass.Aux || cls == OpClass.Conj
        || cls == OpClass.SubordConj || cls == OpClass.Pron || cls == OpClass.Poss;

    /// <summary>
    /// Unknown counts as neither class, so IsFunction and IsContent can both be false. Each of the
    /// seven closed classes must be listed above, or it is treated as content.
    /// </summary>
    public static bool IsContent(this OpClass cls) => !cls.IsFunction() && cls != OpClass.Unknown;
}
