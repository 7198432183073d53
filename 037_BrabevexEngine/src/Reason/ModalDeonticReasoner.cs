using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Compose.Fluency;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Modal/Deontic reasoning.
///
/// <para><b>The grounded necessity seam.</b> Necessity is NOT a vocabulary synset and
/// NOT an estimator field — it is COMPUTED from <see cref="GeneralizationLevel"/>:
/// <c>Universal</c> = necessary, <c>Generic</c> = typical, <c>Instance</c> = actual.
/// Deontic force (obligation/permission/prohibition) is resolved per language from
/// stored norms, because obligation is not a property of the world but a stipulation.</para>
///
/// <para><b>Versioned-medium resolution.</b> Each enabled language resolves its own
/// <see cref="ILanguage"/> force medium and reply templates.</para>
///
/// <para><b>Is/ought stays honest.</b> <see cref="AnswerDeontic"/> returns no force
/// — and no conclusion — when no stored norm reaches the action: a bare is yields no ought.</para>
/// </summary>
public static class ModalDeonticReasoner
{
    /// <summary>The three generalization-level readings (the seam's output).</summary>
    public enum ModalStatus
    {
        /// <summary>No stored support at any level — an honest negative.</summary>
        None = 0,
        /// <summary>Holds by definition (<see cref="GeneralizationLevel.Universal"/>) — necessarily.</summary>
        Necessary = 1,
        /// <summary>Holds generically (<see cref="GeneralizationLevel.Generic"/>) — typical / probable, not a law.</summary>
        Typical = 2,
        /// <summary>Singular/actual (<see cref="GeneralizationLevel.Instance"/>) — what is actually the case.</summary>
        Actual = 3
    }

    /// <summary>The seam: generalization level → modal status. The one place modality lives.</summary>
    public static ModalStatus StatusOf(GeneralizationLevel level) => level switch
    {
        GeneralizationLevel.Universal => ModalStatus.Necessary,
        GeneralizationLevel.Generic => ModalStatus.Typical,
        GeneralizationLevel.Instance => ModalStatus.Actual,
        _ => ModalStatus.None
    };

    /// <summary>
    /// A modal-question answer. <see cref="Text"/> is empty when the language has no
    /// template for the reading.
    /// </summary>
    public readonly record struct ModalAnswer(
        ModalForce Asked, ModalStatus Status, GeneralizationLevel Level, string Fact, string Text);

    /// <summary>A deontic answer: the force found, whether a stored norm backed it, and the reply text.</summary>
    public readonly record struct DeonticAnswer(DeonticForce Force, bool HasNorm, string Text);

    /// <summary>
    /// Answer a <b>necessary / possible</b> ask about <paramref name="subject"/> and
    /// <paramref name="goal"/> head words. Returns null for an empty or tautological
    /// goal, or when no stored support reaches this goal.
    /// </summary>
    public static ModalAnswer? AnswerModal(
        Context ctx, string subject, IReadOnlyList<string> subjectKeys, string goal, ModalForce asked)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(subjectKeys);
        ArgumentNullException.ThrowIfNull(goal);

        // Both the goal and the stored objects are reduced to the language's head word,
        // lowercased, so "a mammal" and "Mammal" compare equal.
        string goalHead = ctx.Language.HeadWordOf(goal).Trim().ToLowerInvariant();
        if (goalHead.Length == 0) return null;
        // "¿es necesario que aritmética es aritmética?" finds the tautology's own
        // Universal fact; answering it would license the very reversal the gate
        // forbids at declarative admission.
        if (TautologyGate.IsTautologicalPair(subject, goal, ctx.Language)) return null;

        (bool found, GeneralizationLevel level) = StrongestSupport(ctx, subjectKeys, goalHead);
        // Null, not an answer carrying ModalStatus.None, so the caller can go on to other
        // strategies.
        if (!found) return null;                      // honest negative — replay chain proceeds

        ModalStatus status = StatusOf(level);
        // The fact is always English-shaped whatever the language; it is used only as an inference
        // premise, not as reply text.
        string fact = $"{subject} is {goal}";
        ILanguage lang = ctx.Language;
        // A possibility ask gets the same possible-template at every level, since any stored
        // support at all makes the goal possible, and necessity implies possibility.
        string text = asked == ModalForce.Necessity
            ? status switch
            {
                ModalStatus.Necessary => FormatPack(
                    lang.ModalNecessaryTemplate,
                    Cap(subject),
                    goal),
                ModalStatus.Typical => FormatPack(
                    lang.ModalTypicalNotNecessaryTemplate,
                    subject,
                    goal),
                _ => FormatPack(
                    lang.ModalInstanceNotNecessaryTemplate,
                    subject,
                    goal)
            }
            : FormatPack(lang.ModalPossibleTemplate, subject, goal);
        return new ModalAnswer(asked, status, level, fact, text);
    }

    /// <summary>
    /// Formats a language-pack template with invariant culture; returns empty when the
    /// language has no template.
    /// </summary>
    private static string FormatPack(string? template, params object[] args)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        // Invariant culture keeps numeric args stable across hosts. A template that uses a
        // placeholder above {1} throws FormatException.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, template, args);
    }

    /// <summary>
    /// The enabled language's force medium resolves an ACTION's norm in the stored
    /// grammar records. Obligation is a stipulation, not world structure — so no stored
    /// norm means an honest <see cref="DeonticForce.None"/>, never an invented conclusion.
    /// </summary>
    public static DeonticAnswer AnswerDeontic(Context ctx, string action)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(action);

        string act = ctx.Language.HeadWordOf(action).Trim().ToLowerInvariant();
        DeonticForce force = FindNormForce(ctx, act);
        ILanguage lang = ctx.Language;

        // A blank action head also ends up here, because FindNormForce returns None for an empty
        // head.
        if (force == DeonticForce.None)
            return new DeonticAnswer(
                DeonticForce.None,
                false,
                FormatPack(lang.DeonticNoNormTemplate, action)
            );

        string text = force switch
        {
            DeonticForce.Obligation => FormatPack(lang.DeonticObligationTemplate, action),
            DeonticForce.Prohibition => FormatPack(lang.DeonticProhibitionTemplate, action),
            _ => FormatPack(lang.DeonticPermissionTemplate, action)
        };
        return new DeonticAnswer(force, true, text);
    }

    /// <summary>ModalDeontic inference: the level behind the modality licensed the answer.</summary>
    public static InferenceRecord ToInference(ModalAnswer a) => new(
        ReasoningMode.Deontic,
        [$"{a.Fact} ({a.Level})"],
        [$"generalization level: {a.Level}"],
        a.Text,
        "Universal level licenses necessity; Generic/Instance license possibility only (necessity entails possibility)");

    /// <summary>Deontic inference: the stored norm licensed — or withheld — the ought.</summary>
    public static InferenceRecord ToInference(DeonticAnswer a) => new(
        ReasoningMode.Deontic,
        a.HasNorm ? new[] { $"a stored norm of force {a.Force}" } : Array.Empty<string>(),
        Array.Empty<string>(),
        a.Text,
        a.HasNorm ? "a deontic conclusion drawn from a deontic premise" : "is/ought: no deontic premise, so no deontic conclusion");

    // -------------------------------------------------------------------- helpers

    private static (bool Found, GeneralizationLevel Level) StrongestSupport(
        Context ctx, IReadOnlyList<string> subjectKeys, string goalHead)
    {
        bool found = false;
        GeneralizationLevel level = GeneralizationLevel.Unknown;
        foreach (string key in subjectKeys)
        {
            // Records are looked up by both key and surface, so the same record can be seen twice;
            // that is harmless because only the maximum level is kept.
            foreach (GrammarTriples.Record r in ctx.Grammar.Query(key).Concat(ctx.Grammar.QueryBySurface(key)))
            {
                if (r.Relation is not (TripleRelation.IsA or TripleRelation.Has)) continue;
                if (r.Obj is not { } obj) continue;
                if (!string.Equals(ctx.Language.HeadWordOf(obj.Surface).Trim().ToLowerInvariant(), goalHead, StringComparison.Ordinal))
                    continue;
                found = true;
                // Relies on GeneralizationLevel ordering Unknown < Instance < Generic < Universal,
                // so the strongest reading wins: a key with both a Generic and a Universal record
                // answers Necessary.
                if (r.Level > level) level = r.Level;
            }
        }

        return (found, level);
    }

    private static DeonticForce FindNormForce(Context ctx, string actionHead)
    {
        if (actionHead.Length == 0) return DeonticForce.None;
        // The first record that carries any deontic marker decides; conflicting norms later in the
        // query order are never consulted.
        foreach (GrammarTriples.Record r in ctx.Grammar.Query(actionHead).Concat(ctx.Grammar.QueryBySurface(actionHead)))
        {
            // The stipulation can post as verb = command and the action as obj, either word order.
            DeonticForce byVerb = ctx.Language.DeonticForceOf(r.Verb);
            if (byVerb != DeonticForce.None) return byVerb;
            if (r.Obj is { } obj)
            {
                DeonticForce byObj = ctx.Language.DeonticForceOf(ctx.Language.HeadWordOf(obj.Surface));
                if (byObj != DeonticForce.None) return byObj;
            }
            // Modifiers are stored as one pipe-joined string; empty segments such as "a||b" are
            // skipped.
            foreach (string mod in r.ModifiersJoined.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                DeonticForce byMod = ctx.Language.DeonticForceOf(mod);
                if (byMod != DeonticForce.None) return byMod;
            }
        }

        return DeonticForce.None;
    }

    private static string Cap(string s) => s.Length == 0
        ? s
        : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>What the engine must know to reason modally and deontically.</summary>
    public sealed record Context(GrammarTriples.Store Grammar, Vocab.Vocab Vocab, ILanguage Language);
}
