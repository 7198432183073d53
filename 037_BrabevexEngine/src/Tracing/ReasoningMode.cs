using System;

namespace Brabevex.Engine.Tracing;

/// <summary>
/// Reasoning mode classification for trace subtrees.
/// Controls which inference pipeline the engine uses and which
/// trace node types are expected within each mode's subtree.
/// </summary>
public enum ReasoningMode : byte
{
    /// <summary>Fact lookup, identity question, direct definition — no inference needed.</summary>
    Lookup = 0,

    /// <summary>Single-pass hop traversal (HopBeam) — classic forward-chaining invariant inference.</summary>
    Deductive = 1,

    /// <summary>Rule induction from evidence (SkillFlow/Induction) — learn patterns from examples.</summary>
    Inductive = 2,

    /// <summary>Abductive inference (Abduction.ResearchBeam) — research when local knowledge is insufficient.</summary>
    Abductive = 3,

    /// <summary>Analogical reasoning (W22.11.0) — structural-isomorphism completion of A:B::C:? across an agent-denominated relational corpus via HDC analogy substrate.</summary>
    Analogical = 4,

    /// <summary>Pearl-L1 associative reasoning (W22.10.5) — compute P(Y|X) over a causal factor graph.</summary>
    CausalAssociation = 5,

    /// <summary>Pearl-L2 interventional reasoning (W22.10.5) — compute P(Y|do(X)) by graph-mutilation.</summary>
    CausalIntervention = 6,

    /// <summary>Pearl-L3 counterfactual reasoning (W22.10.5) — abduction-action-prediction.</summary>
    CausalCounterfactual = 7,

    /// <summary>Modal-logic reasoning (W22.10.4) — necessity / possibility / hypothetical-conditional.</summary>
    Modal = 8,

    /// <summary>Fuzzy-logic reasoning (W22.9.0) — multi-valued alethic with epistemic-salience primary lens.</summary>
    Fuzzy = 9,

    /// <summary>Deontic-modal reasoning (W22.10.2).</summary>
    Deontic = 10,

    /// <summary>Formal-logic reasoning (W22.9.3).</summary>
    Formal = 11,

    /// <summary>Intuitionistic-logic reasoning (W22.9.4).</summary>
    Intuitionistic = 12,
    Experiential = 13,
    Polar = 14,
}
