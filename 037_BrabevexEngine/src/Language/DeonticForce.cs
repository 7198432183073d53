namespace Brabevex.Engine.Language;

/// <summary>Deontic force gated by LanguageTables (d.deontic markers).</summary>
public enum DeonticForce : byte
{
    /// <summary>
    /// None is zero, so a clause with no deontic marker carries no force.
    /// </summary>
    None = 0,
    Obligation = 1,
    Permission = 2,
    Prohibition = 3,
}
