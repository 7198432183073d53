using System;
using System.Collections.Generic;
using System.Text;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Parsed clause as IR — all referents are <see cref="TokenId"/>s.
///
/// <para>Per ADR-21 §"Phase 1 — ParseClause", the substrate never sees a
/// <c>SubjectType</c> enum or a slot-ordinal story; the parser classifies
/// structurally and emits slot names that map straight onto ADR-8 trope
/// entries. This is the clean rewrite of the legacy
/// <c>Brabevex.Pipeline/Core/ParsedUnderstanding.cs</c>, dropping every
/// reference to <c>Tropes.CLAUSE_*</c>, <c>Tropes.TAIL_*</c>, and the
/// clause-ordinal enumeration.</para>
/// </summary>
public abstract record ParsedClause
{
    public sealed record Simple(
        SubjectRole Subject,
        PredicateRole Predicate,
        IReadOnlyList<ParsedSubord> Subordinates,
        IReadOnlyList<AliasHint>? AliasHints = null) : ParsedClause
    {
        /// <summary>
        /// The parameterless form yields a clause with both roles Missing and no subordinates,
        /// which renders as "CL[subj=MISSING pred=MISSING]".
        /// </summary>
        public Simple()
            : this(SubjectRole.Missing.Instance, PredicateRole.Missing.Instance, Array.Empty<ParsedSubord>(), null)
        {
        }
    }

    /// <summary>
    /// Two or more <see cref="Simple"/> clauses joined by interior
    /// coordinating conjunctions. Subject and predicate of each clause
    /// are independent (no gapping); the parser emits one
    /// <c>predicate-clause</c> per <see cref="Simple"/> and the Percept
    /// stage projects them through ADR-23 SEQUENCE.
    /// </summary>
    public sealed record Compound(
        IReadOnlyList<ParsedClause> Clauses,
        IReadOnlyList<Chunk> Connectors) : ParsedClause;

    // ─── Stability-oriented string rendering (used for goldens / tests) ───
    //
    // Callers supply the surface-word resolver; the IR itself does not own it.

    public string Render(Func<TokenId, string> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        var sb = new StringBuilder();
        RenderInto(sb, resolve);
        return sb.ToString();
    }

    internal void RenderInto(StringBuilder sb, Func<TokenId, string> resolve)
    {
        switch (this)
        {
            case Simple s:
                sb.Append("CL[subj=").Append(RenderSubject(s.Subject, resolve));
                sb.Append(" pred=").Append(RenderPredicate(s.Predicate, resolve));
                sb.Append(']');
                // AliasHints never appear in the rendering, so two clauses that differ only in
                // alias hints produce the same golden string.
                foreach (var sub in s.Subordinates) sb.Append(' ').Append(RenderSubord(sub, resolve));
                break;
            case Compound c:
                sb.Append("COMPOUND[");
                for (int i = 0; i < c.Clauses.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    // Nested clauses write into the same builder so a Compound inside a Compound
                    // renders inline without intermediate strings.
                    c.Clauses[i].RenderInto(sb, resolve);
                    // Connectors may number fewer than clauses; connector i follows clause i, and
                    // any missing ones are simply left out instead of throwing.
                    if (i < c.Connectors.Count)
                        sb.Append(' ').Append(c.Connectors[i].Render(resolve));
                }
                sb.Append(']');
                break;
        }
    }

    /// <summary>
    /// Any role that is neither Simple nor Compound, including Missing, renders as "MISSING".
    /// </summary>
    private static string RenderSubject(SubjectRole s, Func<TokenId, string> resolve) => s switch
    {
        SubjectRole.Simple ss           => ss.Np.Render(resolve),
        SubjectRole.Compound sc         => RenderConjoined(sc.Parts, sc.Conjs, resolve, '+'),
        _                               => "MISSING",
    };

    private static string RenderPredicate(PredicateRole p, Func<TokenId, string> resolve) => p switch
    {
        PredicateRole.Simple sp        => RenderSlot(sp.Slot, resolve),
        PredicateRole.Compound pc      => RenderConjoinedSlots(pc.Parts, pc.Conjs, resolve),
        _                              => "MISSING",
    };

    /// <summary>
    /// Two parts joined by one conjunction render as "[a+and b]"; the separator sits between a part
    /// and its following conjunction.
    /// </summary>
    private static string RenderConjoined(
        IReadOnlyList<Chunk> parts, IReadOnlyList<Chunk> conjs, Func<TokenId, string> resolve, char sep)
    {
        var sb = new StringBuilder().Append('[');
        for (int i = 0; i < parts.Count; i++)
        {
            sb.Append(parts[i].Render(resolve));
            if (i < conjs.Count) sb.Append(sep).Append(conjs[i].Render(resolve));
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors RenderConjoined with a fixed '+', but renders each part as a braced slot instead of
    /// a chunk.
    /// </summary>
    private static string RenderConjoinedSlots(
        IReadOnlyList<PredicateSlot> parts, IReadOnlyList<Chunk> conjs, Func<TokenId, string> resolve)
    {
        var sb = new StringBuilder().Append('[');
        for (int i = 0; i < parts.Count; i++)
        {
            sb.Append(RenderSlot(parts[i], resolve));
            if (i < conjs.Count) sb.Append('+').Append(conjs[i].Render(resolve));
        }
        sb.Append(']');
        return sb.ToString();
    }

    private static string RenderSlot(PredicateSlot slot, Func<TokenId, string> resolve)
    {
        var sb = new StringBuilder().Append('{');
        sb.Append(slot.Verb.Render(resolve));
        foreach (var o in slot.Objects)       sb.Append(" OBJ=").Append(o.Render(resolve));
        foreach (var m in slot.Modifiers)     sb.Append(" MOD=").Append(m.Render(resolve));
        if (slot.Complement is { } comp)
        {
            // A complement of an unrecognised kind falls back to rendering the verb chunk under
            // the plain "COMP" role.
            var (role, c) = comp switch
            {
                Complement.Adjective a      => ("COMP.A", a.Chunk),
                Complement.Nominative n     => ("COMP.N", n.Chunk),
                Complement.Prepositional p  => ("COMP.P", p.Chunk),
                _                            => ("COMP", slot.Verb),
            };
            sb.Append(' ').Append(role).Append('=').Append(c.Render(resolve));
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static string RenderSubord(ParsedSubord s, Func<TokenId, string> resolve)
    {
        // Any position other than LeadingPosition renders as "trail".
        var pos = s.Position == SubordPosition.Leading ? "lead" : "trail";
        return $"SUB.{pos}[{s.Introducer.Render(resolve)} {s.Body.Render(resolve)}]";
    }
}
