namespace Brabevex.Engine.Tokens;

public static class OpClassExtensions
{
    /// <summary>
    /// True for the CLOSED classes (general, uninformative glue): DT DM CC SC
    /// PT ER P1 P2 P3 — the function words and morphemes. False for the OPEN
    /// classes (RS/NV/AV/NN/AJ), the words and the named entities.
    /// </summary>
    public static bool IsFunction(this OpClass cls)
        => cls == OpClass.DT || cls == OpClass.DM || cls == OpClass.CC || cls == OpClass.SC
        || cls == OpClass.PT || cls == OpClass.ER || cls == OpClass.P1
        || cls == OpClass.P2 || cls == OpClass.P3;

    /// <summary>
    /// Unknown counts as neither class, so IsFunction and IsContent can both be false. Each of the
    /// nine closed classes must be listed above, or it is treated as content.
    /// </summary>
    public static bool IsContent(this OpClass cls) => !cls.IsFunction() && cls != OpClass.Unknown;
}
