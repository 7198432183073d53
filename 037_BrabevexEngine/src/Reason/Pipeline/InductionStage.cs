using System;
using System.Collections.Generic;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// The inductive-generalization pipeline stage as an optional system stage: <c>do/are/is X …?</c> over the category's
/// generalizations (at least three members). A copula prompt matches an attribute generalization, any other prompt an
/// action generalization by verb and, when given, object head. No generalization, no match, or a non-matching prompt →
/// <see langword="null"/>. Additive and disableable (<see cref="Enabled"/>).
/// </summary>
public static class InductionStage
{
    /// <summary><c>BRABEVEX_INDUCTION_OFF</c> unset → the stage generalizes.</summary>
    public static bool Enabled =>
        Environment.GetEnvironmentVariable("BRABEVEX_INDUCTION_OFF") == null;

    /// <summary>
    /// Answer a <c>does/do/are/is …</c> prompt: form category/predicate, find a matching generalization; return the
    /// hedged description + record the inductive inference with its supporting members; <see langword="null"/> otherwise.
    /// </summary>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        Query? q = Parse(ctx.Language, prompt);
        if (q is not { } QQ) return null;

        var inductive = new InductiveReasoner.Context(ctx.GrammarTriples, ctx.Vocab, ctx.Language);
        // A category with fewer than three members yields no generalization, and 0.6 is passed as
        // the remaining threshold, so sparse or weakly shared categories return null here.
        IReadOnlyList<InductiveReasoner.Generalization> gens = InductiveReasoner.Generalize(inductive, QQ.Category, minInstances: 3, 0.6);
        if (gens.Count == 0) return null;

        InductiveReasoner.Generalization? match = FindMatch(ctx, gens, QQ);
        if (match is not { } m) return null;

        IReadOnlyList<string> supporters = InductiveReasoner.MembersExhibiting(inductive, m);
        tracer.RecordInference(InductiveReasoner.ToInference(inductive, m, supporters));
        // The hedge lead is chosen from the generalization's confidence, so the same description
        // can come with different hedges.
        return ctx.Language.FormatPolarHedgeLead(m.Confidence) + m.Describe(ctx.Language) + ".";
    }

    /// <summary>Parse the prompt shape: leading polar-yes/no aux; the Copula flag iff that aux is a copula form (<c>is/are</c>); the category is the next word, the predicate the rest.</summary>
    private static Query? Parse(ILanguage language, string prompt)
    {
        string s = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();
        // A prompt with no space has no category after the aux word and is rejected.
        int sp = s.IndexOf(' ');
        if (sp < 0) return null;
        string lead = s[..sp];
        if (!language.IsPolarYesNoAux(lead)) return null;
        string[] left = s[(sp + 1)..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // At least a category word and one predicate word are required; "are crows" alone does not
        // parse.
        if (left.Length < 2) return null;
        string category = left[0];
        string predicate = string.Join(' ', left, 1, left.Length - 1);
        if (category.Length == 0 || predicate.Length == 0) return null;
        // The copula flag comes from the lead aux, so "are crows black" takes the attribute path
        // and "do crows fly" takes the action path.
        return new Query(category, language.IsCopulaForm(lead), predicate);
    }

    /// <summary>
    /// The first generalization the prompt asks about, or <see langword="null"/>. A copula prompt needs an Attr
    /// generalization whose property is the predicate's last word; otherwise the lemmatized verb must match an action
    /// generalization's verb, and the object head, when there is one, its property.
    /// </summary>
    private static InductiveReasoner.Generalization? FindMatch(Context ctx, IReadOnlyList<InductiveReasoner.Generalization> gens, Query q)
    {
        string[] words = q.Predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (q.Copula)
        {
            // Only the last predicate word is matched as the attribute, so "are crows very black"
            // is compared on "black".
            string adj = words[^1];
            foreach (InductiveReasoner.Generalization g in gens)
                if (g.Relation == TripleRelation.Attr && string.Equals(g.Property, adj, StringComparison.Ordinal)) return g;
            return null;
        }
        // When lemmatizing gives no result, the raw word is used, so "fly" still matches a stored
        // verb "fly" even if lemmatizing fails.
        string verb = ctx.Language.LemmatizeVerb(words[0], w => ctx.Vocab.TryGetId(w, out _)) ?? words[0];
        verb = verb.ToLowerInvariant();
        // With no object words, obj is empty and any generalization with the right verb matches;
        // with an object, its head must equal the property.
        string obj = words.Length > 1 ? ctx.Language.HeadWordOf(string.Join(' ', words, 1, words.Length - 1)).Trim().ToLowerInvariant() : string.Empty;
        foreach (InductiveReasoner.Generalization g in gens)
        {
            // Both Did and DidIntrans relations count as actions here; Attr generalizations are never
            // returned on the non-copula path.
            if (g.Relation is not (TripleRelation.Did or TripleRelation.DidIntrans)) continue;
            if (!string.Equals(g.Verb, verb, StringComparison.Ordinal)) continue;
            if (obj.Length == 0 || string.Equals(g.Property, obj, StringComparison.Ordinal)) return g;
        }
        return null;
    }

    /// <summary>The category word a prompt asks about, for the NoAnswer recovery; <see langword="null"/> when the prompt doesn't parse.</summary>
    public static string? SubjectSurfaceFromPrompt(ILanguage language, string prompt) =>
        Parse(language, prompt) is { } q ? q.Category : null;

    /// <summary>The dependencies of the stage: the triple store the generalizations read, the vocab to lemmatize the verb, and the active language.</summary>
    public sealed record Context(Substrate.GrammarTriples.Store GrammarTriples, Vocab.Vocab Vocab, ILanguage Language);

    private readonly record struct Query(string Category, bool Copula, string Predicate);
}
