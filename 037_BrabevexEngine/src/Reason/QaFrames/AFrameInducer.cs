using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Reason.QaFrames;

using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;

/// <summary>
/// Induces A-frame types empirically from P answer structures.
/// </summary>
public static class AFrameInducer
{
    /// <summary>Default minimum occurrence count for a grammar rule to be
    /// kept. Structures seen once are not public types.</summary>
    public const int DefaultMinOccurrences = 2;

    /// <summary>Default maximum number of grammar rules ("operators") before
    /// the MDL-driven induction stops adding new ones.</summary>
    public const int DefaultMaxRules = 256;

    /// <summary>
    /// Induction parameters. <see cref="MinOccurrences"/> is the
    /// multiplicity a composed frame type must reach to count as a
    /// public type rather than an idiosyncratic one.
    /// </summary>
    public sealed record Options(
        int MinOccurrences = DefaultMinOccurrences,
        int MaxRules = DefaultMaxRules);

    /// <summary>The grammar-terminal id of a slot kind: its enum value,
    /// which is also its index in <see cref="TerminalLabels"/>.</summary>
    public static int TerminalId(AnswerSlotKind kind) => (int)kind;

    /// <summary>
    /// Coarsens a slot sequence to its <i>shape</i>: collapses every maximal
    /// run of the same <see cref="AnswerSlotKind"/> to one terminal, keeping
    /// the sequence of distinct kinds. A structure with no slots yields an
    /// empty shape.
    /// </summary>
    public static IReadOnlyList<int> Coarsen(AnswerStructure structure)
    {
        ArgumentNullException.ThrowIfNull(structure);
        // A structure with no slots yields an empty shape, which Induce skips and records as a
        // null assignment.
        if (structure.Slots.Count == 0)
        {
            return [];
        }

        var terminals = new List<int>();
        AnswerSlotKind? previous = null;
        foreach (var slot in structure.Slots)
        {
            // Only adjacent repeats collapse: kinds A,A,B,A give A>B>A, not A>B, so shape keeps
            // order and re-entry of a kind.
            if (previous is { } kind && slot.Kind == kind)
            {
                continue;
            }
            terminals.Add(TerminalId(slot.Kind));
            previous = slot.Kind;
        }
        return terminals;
    }

    /// <summary>
    /// Renders a coarsened terminal sequence as its kind labels joined with
    /// <c>'&gt;'</c>; <c>"∅"</c> for an empty sequence and <c>"?"</c> for an
    /// id outside <see cref="TerminalLabels"/>.
    /// </summary>
    public static string CoarseSignature(IReadOnlyList<int> terminals)
    {
        ArgumentNullException.ThrowIfNull(terminals);
        if (terminals.Count == 0)
        {
            return "∅";
        }
        var labels = new string[terminals.Count];
        for (var index = 0; index < terminals.Count; index++)
        {
            var terminal = terminals[index];
            // Ids outside the label list render as "?" instead of throwing, so a signature can
            // always be printed.
            labels[index] = terminal >= 0 && terminal < TerminalLabels.Count
                ? TerminalLabels[terminal]
                : "?";
        }
        return string.Join('>', labels);
    }

    /// <summary>
    /// Coarsens then induces over a pre-computed list of structures (kept
    /// parallel with the specimens that produced them — see
    /// <see cref="QaPairSpecimen.PreparsedStructure"/>). Structures whose
    /// coarsened shape is empty are excluded from induction input but
    /// <b>kept</b> in <see cref="AFrameInductionResult.Assignments"/>
    /// as <c>null</c> — the caller's parallel list is never shortened.
    /// </summary>
    public static AFrameInductionResult Induce(
        IReadOnlyList<AnswerStructure> structures,
        Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(structures);
        var opts = NormalizeOptions(options);

        var coarsened = new List<IReadOnlyList<int>>(structures.Count);
        foreach (var structure in structures)
        {
            coarsened.Add(Coarsen(structure));
        }

        // inductionInput records, for each structure sent to the grammar, its position in the
        // caller's list, so excluded empty shapes leave their Assignments entry null instead of
        // shifting later entries.
        var inductionInput = new List<int>();
        var inductionInputByStructure = new List<IReadOnlyList<int>>();
        for (var index = 0; index < coarsened.Count; index++)
        {
            if (coarsened[index].Count == 0)
            {
                continue;
            }
            inductionInput.Add(index);
            inductionInputByStructure.Add(coarsened[index]);
        }

        var mdlOptions = new MdlGrammarInducer.Options(opts.MinOccurrences, opts.MaxRules);
        // The empty-corpus branch still runs the inducer so a result always carries a grammar;
        // RewrittenCorpus is then empty and no types are produced.
        var grammar = inductionInputByStructure.Count == 0
            ? MdlGrammarInducer.Induce([], TerminalLabels, mdlOptions)
            : MdlGrammarInducer.Induce(inductionInputByStructure, TerminalLabels, mdlOptions);

        var assignments = new string?[structures.Count];
        var typeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var typeRepresentatives = new Dictionary<string, IReadOnlyList<AnswerSlotKind>>(StringComparer.Ordinal);
        var typeHasNonterminal = new Dictionary<string, bool>(StringComparer.Ordinal);

        // inductionSlot indexes the grammar's rewritten corpus, which lines up with
        // inductionInputByStructure, while structureIndex maps back to the caller's list; mixing
        // the two would misassign types once any empty shape was skipped.
        for (var inductionSlot = 0; inductionSlot < inductionInput.Count; inductionSlot++)
        {
            var structureIndex = inductionInput[inductionSlot];
            var rewritten = grammar.RewrittenCorpus[inductionSlot];
            var typeId = FrameIdFromRewritten(grammar, rewritten);
            // A type counts as fused if any of its occurrences was rewritten through a
            // nonterminal; the flag is OR-ed across occurrences.
            var fusedNonterminal = rewritten.Any(id => !grammar.IsTerminal(id));
            assignments[structureIndex] = typeId;

            typeCounts.TryGetValue(typeId, out var count);
            typeCounts[typeId] = count + 1;
            // The first structure reaching a type id supplies its representative skeleton; later
            // ones with the same id are not expanded again.
            if (!typeRepresentatives.ContainsKey(typeId))
            {
                typeRepresentatives[typeId] = ExpandSkeleton(grammar, rewritten);
            }
            typeHasNonterminal[typeId] = typeHasNonterminal.GetValueOrDefault(typeId)
                || fusedNonterminal;
        }

        var allTypes = new List<AFrameType>(typeCounts.Count);
        // Ranking is by count descending, ties broken by ordinal id, so the order is deterministic
        // for a given input.
        foreach (var (id, count) in typeCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal))
        {
            allTypes.Add(new AFrameType(id, typeRepresentatives[id], count, typeHasNonterminal.GetValueOrDefault(id), null, AFrameSourceClass.Induced));
        }

        // Promotion reuses the same threshold passed to the grammar inducer, so a type must both
        // survive induction and occur at least MinOccurrences times; with the default 2, a type
        // seen once stays only in AllTypes.
        var promoted = allTypes.Where(type => type.Occurrences >= opts.MinOccurrences).ToList();

        return new AFrameInductionResult(
            Grammar: grammar,
            AllTypes: allTypes,
            PromotedTypes: promoted,
            Assignments: assignments,
            CompressionRatio: grammar.CompressionRatio,
            MinOccurrences: opts.MinOccurrences);
    }

    /// <summary>
    /// Convenience overload: extracts slot sequences from
    /// <paramref name="store"/> using its cached
    /// <see cref="QaPairSpecimen.PreparsedStructure"/> when present and
    /// falling back to abstracting the answer text for a specimen that
    /// was never prepared.
    /// </summary>
    public static AFrameInductionResult Induce(
        QaSpecimenStore store,
        ILanguage language,
        Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(language);

        var structures = new List<AnswerStructure>(store.Count);
        foreach (var specimen in store.All)
        {
            // A cached structure wins over abstracting the text, so the order of store.All fixes
            // the order of Assignments.
            structures.Add(specimen.PreparsedStructure
                ?? AnswerStructureAbstractor.Abstract(language, specimen.AnswerText));
        }
        return Induce(structures, options);
    }

    /// <summary>
    /// Induces <b>and</b> grafts the default frame seeds onto the result.
    /// Structure selection is unchanged — only
    /// <see cref="AFrameInductionResult.AllTypes"/>/<see cref="AFrameInductionResult.PromotedTypes"/>
    /// are extended; see <see cref="DefaultAFrameSeeds.MergeWithInduced"/> for the merge rule.
    /// </summary>
    public static AFrameInductionResult InduceWithSeeds(
        IReadOnlyList<AnswerStructure> structures,
        Options? options = null)
        => AttachSeeds(Induce(structures, options));

    /// <inheritdoc cref="InduceWithSeeds(IReadOnlyList{AnswerStructure}, Options?)"/>
    public static AFrameInductionResult InduceWithSeeds(
        QaSpecimenStore store,
        ILanguage language,
        Options? options = null)
        => AttachSeeds(Induce(store, language, options));

    /// <summary>
    /// Grafts the default seeds onto an already-computed
    /// <see cref="AFrameInductionResult"/> without re-running induction.
    /// </summary>
    public static AFrameInductionResult AttachSeeds(AFrameInductionResult induced)
    {
        ArgumentNullException.ThrowIfNull(induced);
        var merged = DefaultAFrameSeeds.MergeWithInduced(induced.AllTypes);
        // AllTypes and PromotedTypes are merged separately, so whatever the seed merge adds to
        // each list follows from that list alone.
        var mergedPromoted = DefaultAFrameSeeds.MergeWithInduced(induced.PromotedTypes);
        // The with-expression keeps Grammar, Assignments and CompressionRatio from the induced
        // result, so seeding never changes which structure received which type.
        return induced with { AllTypes = merged, PromotedTypes = mergedPromoted };
    }

    private static Options NormalizeOptions(Options? options)
    {
        var opts = options ?? new Options();
        // Below 2 every single occurrence would be promoted, defeating the public-type threshold.
        if (opts.MinOccurrences < 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), "MinOccurrences must be ≥ 2 — a structure seen once is not a public type.");
        }
        if (opts.MaxRules < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxRules must be ≥ 1.");
        }
        return opts;
    }

    /// <summary>
    /// Stable per-type identity: the grammar labels of the rewritten
    /// symbols, in order, joined with <c>'&gt;'</c>; <c>"∅"</c> when empty.
    /// </summary>
    private static string FrameIdFromRewritten(InducedGrammar grammar, IReadOnlyList<int> rewritten)
    {
        // An empty rewrite shares the "∅" marker with CoarseSignature; in practice Induce never
        // sends an empty shape here.
        if (rewritten.Count == 0)
        {
            return "∅";
        }
        var names = new string[rewritten.Count];
        for (var index = 0; index < rewritten.Count; index++)
        {
            names[index] = grammar.Label(rewritten[index]);
        }
        return string.Join('>', names);
    }

    private static IReadOnlyList<AnswerSlotKind> ExpandSkeleton(InducedGrammar grammar, IReadOnlyList<int> rewritten)
    {
        var skeleton = new List<AnswerSlotKind>();
        foreach (var symbol in rewritten)
        {
            foreach (var terminal in grammar.Expand(symbol))
            {
                // Only terminal ids inside the slot-kind vocabulary become skeleton entries; any
                // other id returned by expansion is dropped rather than cast to an undefined enum
                // value.
                if (terminal >= 0 && terminal < TerminalLabels.Count)
                {
                    skeleton.Add((AnswerSlotKind)terminal);
                }
            }
        }
        return skeleton;
    }

    /// <summary>The closed <see cref="AnswerSlotKind"/> vocabulary as a
    /// grammar-terminal label list — index <c>i</c> is the string form of
    /// <c>(AnswerSlotKind)i</c>, so <see cref="TerminalId"/> is just a
    /// cast.</summary>
    public static IReadOnlyList<string> TerminalLabels { get; } = Enum.GetNames<AnswerSlotKind>();
}

/// <summary>
/// The outcome of <see cref="AFrameInducer.Induce(IReadOnlyList{AnswerStructure}, AFrameInducer.Options?)"/> — the
/// empirically-induced frame inventory, ranked by occurrence.
/// </summary>
/// <param name="Grammar">The underlying MDL-induced grammar.</param>
/// <param name="AllTypes">Every type the induction discovered, ranked by
/// <see cref="AFrameType.Occurrences"/> descending.</param>
/// <param name="PromotedTypes">The subset of <paramref name="AllTypes"/> at
/// or above <paramref name="MinOccurrences"/> — the public types.</param>
/// <param name="Assignments">Parallel to the input structure list: the
/// assigned frame-type id (the same string as that type's
/// <see cref="AFrameType.Id"/>), or <c>null</c> where the input structure's
/// coarsened slot sequence was empty and was excluded from induction.</param>
/// <param name="CompressionRatio">MDL compression ratio, inherited from
/// <see cref="InducedGrammar.CompressionRatio"/>.</param>
/// <param name="MinOccurrences">The public-type threshold used to split
/// <paramref name="PromotedTypes"/> from the tail — recorded for
/// reporting.</param>
public sealed record AFrameInductionResult(
    InducedGrammar Grammar,
    IReadOnlyList<AFrameType> AllTypes,
    IReadOnlyList<AFrameType> PromotedTypes,
    IReadOnlyList<string?> Assignments,
    double CompressionRatio,
    int MinOccurrences = AFrameInducer.DefaultMinOccurrences)
{
    /// <summary>Induced grammar rule count.</summary>
    public int RuleCount => Grammar.Rules.Count;

    /// <summary>Finds the induced frame type with id <paramref name="id"/>
    /// (exact, case-sensitive), or <c>null</c>. O(n) over
    /// <see cref="AllTypes"/>.</summary>
    public AFrameType? Find(string id)
        => AllTypes.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// True only when the id is among the promoted types; like Find, the match is exact and ordinal
    /// and scans the list.
    /// </summary>
    public bool IsPublicType(string id)
        => PromotedTypes.Any(t => string.Equals(t.Id, id, StringComparison.Ordinal));
}
