namespace Brabevex.Engine.Compose;

/// <summary>
/// Register a compose pass emits at. <see cref="Standard"/> is the spelling-complete register
/// (reference-grade reconstructions — math/story worked answers, procedure traces — and every
/// teacher-distillation consumer). The fuller <see cref="Simple"/> register is the plain-speech
/// grade: copula-explicit, shallow; it prefers the attested core over comprehensiveness, but
/// scalar facts stay exact — sub-threshold averages and the aggregate <c>total</c>
/// are <em>withheld, never fabricated</em>, at every register.
/// </summary>
public enum Register
{
    /// <summary>
    /// Standard is zero, so a default-initialized Register always emits the spelling-complete
    /// register.
    /// </summary>
    Standard = 0,
    Simple = 1,
}
