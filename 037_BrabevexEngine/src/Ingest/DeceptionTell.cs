namespace Brabevex.Engine.Ingest;

/// <summary>
/// Rhetorical manipulation indicators (confidentiality theorem O302). These are
/// sourcing/phrasing tells in an ASSERTED claim — never used to reject the claim,
/// only to gap-fill the evidence direction toward the held object
/// (theorem O303 — cognition.clearing-overclaims-against-deception-tells).
/// </summary>
public enum DeceptionTell : byte
{
    /// <summary>"experts say", "scientists agree" — unsourced appeal to expertise.</summary>
    AnonymousAuthority = 0,

    /// <summary>"it is certain/proven/undeniable" with no evidence act alongside.</summary>
    CertaintyWithoutEvidence = 1,

    /// <summary>"everyone knows", "must spread" — narrative spread substituting for evidence.</summary>
    ViralFraming = 2,
}
