/*
 * Walks a parsed clause tree recursively and collects structural defects into one list, without
 * changing the tree. Validate checks its arguments and starts Walk. Simple clauses go to
 * CheckSimple, then each subordinate goes through WalkSubord, which flags a verbless body before
 * recursing back into Walk. Compound clauses flag a trailing connector, then recurse into each
 * child. CheckSimple reports missing roles and passes each predicate slot to CheckSlot; defects
 * come out in walk order, a clause's own before its children's.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Pure-function inspector that walks a <see cref="ParsedClause"/> tree and surfaces
/// structural problems: clauses missing a required role, copulas with no body, etc.
/// Never mutates the tree.
/// </summary>
public static class GrammarValidator
{
    public static IReadOnlyList<Defect> Validate(ParsedClause tree, Vocab.Vocab vocab, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(lang);

        var defects = new List<Defect>();
        Walk(tree, vocab, lang, defects);
        return defects;
    }

    private static void Walk(
        ParsedClause tree,
        Vocab.Vocab vocab,
        ILanguage lang,
        List<Defect> defects)
    {
        switch (tree)
        {
            case ParsedClause.Simple s:
                CheckSimple(s.Subject, s.Predicate, vocab, lang, defects);
                foreach (ParsedSubord sub in s.Subordinates)
                    WalkSubord(sub, vocab, lang, defects);
                break;

            case ParsedClause.Compound c:
            {
                // A compound of n clauses normally has n-1 connectors, so equal or more (e.g. 2
                // clauses, 2 connectors) means the last connector has no clause after it; the
                // Count > 0 guard keeps an empty compound from indexing [^1].
                if (c.Connectors.Count >= c.Clauses.Count && c.Connectors.Count > 0)
                {
                    Chunk trail = c.Connectors[^1];
                    defects.Add(new Defect(
                        DefectKind.DanglingConj,
                        "compound has trailing connector with no clause after",
                        [trail]));
                }
                foreach (ParsedClause child in c.Clauses)
                    Walk(child, vocab, lang, defects);
                break;
            }
        }
    }

    private static void WalkSubord(
        ParsedSubord sub,
        Vocab.Vocab vocab,
        ILanguage lang,
        List<Defect> defects)
    {
        // A compound body counts as having a verb if any child clause does; any tree that is
        // neither Simple nor Compound counts as verbless.
        if (!BodyHasVerb(sub.Body))
        {
            // Falls back to "?" when the introducer chunk has no tokens, so the message can still
            // be built.
            string intro = sub.Introducer.Tokens.Count > 0
                ? vocab.Surface(sub.Introducer.Tokens[0].SurfaceId)
                : "?";
            defects.Add(new Defect(
                DefectKind.SubordWithoutVerb,
                $"subordinate clause introduced by `{intro}` has no verb",
                [sub.Introducer]));
        }
        // The body is walked even when it is verbless, so its own missing-role defects are
        // reported as well.
        Walk(sub.Body, vocab, lang, defects);
    }

    private static bool BodyHasVerb(ParsedClause tree)
    {
        return tree switch
        {
            ParsedClause.Simple s => s.Predicate is not PredicateRole.Missing,
            ParsedClause.Compound c => c.Clauses.Any(BodyHasVerb),
            _ => false,
        };
    }

    private static void CheckSimple(
        SubjectRole subject,
        PredicateRole predicate,
        Vocab.Vocab vocab,
        ILanguage lang,
        List<Defect> defects)
    {
        // Subject missing → ClauseMissingSubject. If the predicate is missing
        // too, ClauseMissingVerb is reported as well; one defect per missing
        // role keeps the messages readable.
        if (subject is SubjectRole.Missing)
        {
            // The verb chunks become the defect's evidence; when the predicate is missing too,
            // this list is empty and a separate MissingVerb defect follows.
            List<Chunk> verbChunks = predicate switch
            {
                PredicateRole.Simple pr => new() { pr.Slot.Verb },
                PredicateRole.Compound pc => pc.Parts.Select(p => p.Verb).ToList(),
                _ => [],
            };
            defects.Add(new Defect(
                DefectKind.MissingSubject,
                "clause has no subject",
                verbChunks));
        }

        if (predicate is PredicateRole.Missing)
        {
            IReadOnlyList<Chunk> subjChunks = SubjectChunks(subject);
            defects.Add(new Defect(
                DefectKind.MissingVerb,
                "clause has no verb",
                subjChunks));
            // Returning here skips the slot checks, since a missing predicate has no slots.
            return;
        }

        // Copula check on each predicate slot.
        var slots = predicate switch
        {
            PredicateRole.Simple pr => new List<PredicateSlot> { pr.Slot },
            PredicateRole.Compound pc => pc.Parts.ToList(),
            _ => new List<PredicateSlot>(),
        };

        foreach (PredicateSlot slot in slots)
            CheckSlot(slot, vocab, lang, defects);
    }

    private static void CheckSlot(PredicateSlot slot, Vocab.Vocab vocab, ILanguage lang, List<Defect> defects)
    {
        Chunk verb = slot.Verb;
        // HeadIndex minus Start gives the head's position inside Tokens, e.g. Start 4 and
        // HeadIndex 6 give token 2; an out-of-range result yields an empty surface, which is still
        // passed to IsCopulaForm.
        int verbHead = verb.HeadIndex - verb.Start;
        string verbSurface = verbHead >= 0 && verbHead < verb.Tokens.Count
            ? vocab.Surface(verb.Tokens[verbHead].SurfaceId)
            : string.Empty;

        // A copula is flagged only when the slot has no complement, no objects and no modifiers;
        // any one of them is enough to pass.
        if (lang.IsCopulaForm(verbSurface) && slot.Complement is null
            && slot.Objects.Count == 0
            && slot.Modifiers.Count == 0)
        {
            defects.Add(new Defect(
                DefectKind.CopulaWithoutComplement,
                $"copula `{verbSurface}` has no complement or object",
                [verb]));
        }

        // Only objects and modifiers are scanned for Unknown or Junk chunks; the complement is not
        // checked here.
        foreach (Chunk cc in slot.Objects.Concat(slot.Modifiers))
        {
            if (cc.Kind is ChunkKind.Unknown or ChunkKind.Junk)
            {
                string first = cc.Tokens.Count > 0
                    ? vocab.Surface(cc.Tokens[0].SurfaceId)
                    : "?";
                defects.Add(new Defect(
                    DefectKind.UnclassifiedToken,
                    $"unclassified token `{first}`",
                    [cc]));
            }
        }
    }

    /// <summary>
    /// A simple subject yields its noun phrase, a compound its parts, and any other subject an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<Chunk> SubjectChunks(SubjectRole subject)
    {
        return subject switch
        {
            SubjectRole.Simple s => [s.Np],
            SubjectRole.Compound c => c.Parts,
            _ => [],
        };
    }
}
