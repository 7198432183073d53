/*
 * Turns grammar-triple records about one subject into short prose. Partition splits the records
 * into standalone facts (IsA, Attr, Has) and event groups, one group per article and sentence.
 * Each event group is rendered into a clause by SubstrateSentenceComposer. BuildSentences then
 * strips the subject from each clause, runs it through a long chain of degeneracy gates, scores it
 * and keeps the best few. Standalone facts supply an apposition or a definition sentence, plus
 * possession, secondary-kind and attribute sentences. ComposeProse and ComposeDocument both wrap
 * BuildSentences, and PolishSentences applies the same per-sentence repairs and a local dedupe to
 * both. All state is local to one call, and the public "For" methods expose single stages of this
 * pipeline.
 */
using System.Text;
using System.Text.Json;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;
using Record = Brabevex.Engine.Substrate.GrammarTriples.Record;

namespace Brabevex.Engine.Grammar.Generation;

/// <summary>
/// Dual-channel event composition (preprint section 5.3): one clause per DISTINCT
/// predicate, exposition order first. A newly mentioned subject is introduced; a
/// mentioned subject is referred back to with a short reference.
/// </summary>
public static class SubstrateEventComposer
{
    /// <summary>
    /// SelectScoredEvents stops once this many events are chosen, so a document body draws on at
    /// most eight event predicates. Fusion in BuildSentences can then merge pairs of them into
    /// fewer sentences.
    /// </summary>
    public const int MaxEventsPerDocument = 8;
    /// <summary>
    /// Once the first event is selected with score top, a later event survives only if its score is
    /// at least top times this ratio. With top 300 the bar is 144, so an event scoring 140 is
    /// dropped and one scoring 150 is kept.
    /// </summary>
    public const double MinBodyScoreRatio = 0.48;
    public const int MinKeysForFusion = 2;

    /// <summary>
    /// Returns one capitalized, period-terminated clause per accepted record or group. Standalone
    /// facts come first in IsA, Attr, Has order (ranks 0 to 2), and every event group follows at
    /// rank 3. OrderBy is stable, so clauses of equal rank keep the order in which they were added.
    /// </summary>
    public static IReadOnlyList<string> ComposeEvents(
        InducedConstituentGrammar grammar,
        string subject,
        IReadOnlyList<GrammarTriples.Record> records,
        ILanguage lang,
        Func<string, bool>? vocabContains = null,
        Vocab.Vocab? vocab = null,
        Substrate.INgramOracle? oracle = null)
    {
        ArgumentNullException.ThrowIfNull(grammar); ArgumentNullException.ThrowIfNull(records); ArgumentNullException.ThrowIfNull(lang);
        // Partition returns event groups already sorted by article and then by sentence, so the
        // rank-3 clauses follow corpus order.
        var (standalone, groups) = Partition(records);
        // Duplicates are detected on Normalize, a trim plus lower-casing, so two clauses that
        // differ only in case or outer spaces count as one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ranked = new List<(int Rank, string Clause)>();
        bool mentioned = false;
        // The first accepted clause names the subject in full; later ones use the short reference.
        void TryAdd(int rank, Func<string, string?> compose)
        {
            // mentioned flips only after a clause is accepted. A clause that comes back empty or
            // duplicated therefore does not use up the full name, and the next clause still
            // introduces the subject. For a subject "Grand Canyon", the first accepted clause uses
            // "Grand Canyon" and later ones use "Canyon".
            string reference = mentioned ? ShortReference(subject) : subject;
            string? clause = compose(reference);
            if (string.IsNullOrWhiteSpace(clause)) return;
            if (!seen.Add(Normalize(clause))) return;
            ranked.Add((rank, Capitalize(clause) + "."));
            mentioned = true;
        }
        // Standalone records are visited in relation rank order so that kind statements precede
        // attributes and possessions. The same rank is passed to TryAdd so the final ordering
        // agrees with this visiting order.
        foreach (var rec in standalone.OrderBy(r => RelationRank(r.Relation)))
        {
            // Standalone facts are composed with contextPresent set and no tense override, unlike
            // event groups below.
            TryAdd(RelationRank(rec.Relation), reference => SubstrateSentenceComposer.ComposeSentence(grammar, rec, lang, reference, vocabContains, contextPresent: true, null));
        }
        // All event groups share one tense so that their clauses agree with each other.
        var dominantTense = DominantTense(groups);
        foreach (var group in groups)
        {
            TryAdd(3, reference => ComposeEvent(grammar, group, lang, vocabContains, reference, dominantTense, vocab, oracle));
        }
        // Clauses are sorted by rank and then passed through RepetitionGate's local dedupe, which
        // can still remove restatements that differ in wording.
        return Brabevex.Engine.Compose.Fluency.RepetitionGate.DeduplicateLocal(
            ranked.OrderBy(x => x.Rank).Select(x => x.Clause).ToList(), lang, null).ToList();

    }

    /// <summary>
    /// Render a document as prose: sentences joined by spaces. The first mention is a
    /// full name, later mentions short references.
    /// </summary>
    public static string ComposeProse(
        InducedConstituentGrammar grammar,
        string subject,
        IReadOnlyList<GrammarTriples.Record> records,
        ILanguage lang,
        Func<string, bool>? vocabContains = null,
        string relativePronoun = "who",
        string? subjectPronoun = null,
        Brabevex.Engine.Vocab.Vocab? vocab = null,
        INgramOracle? oracle = null)
        => string.Join(" ", BuildSentences(grammar, subject, records, lang, vocabContains, relativePronoun, subjectPronoun, reanchorEvery: 0, vocab: vocab, oracle: oracle));

    /// <summary>Full document: paragraphs of <paramref name="sentencesPerParagraph"/>
    /// sentences, separated by blank lines.</summary>
    public static string ComposeDocument(
        InducedConstituentGrammar grammar,
        string subject,
        IReadOnlyList<GrammarTriples.Record> records,
        ILanguage lang,
        Func<string, bool>? vocabContains = null,
        string relativePronoun = "who",
        int sentencesPerParagraph = 5,
        string? subjectPronoun = null,
        string? epithet = null,
        Vocab.Vocab? vocab = null,
        Substrate.INgramOracle? oracle = null,
        Substrate.GrammarTriples.Store? store = null)
    {
        // This reference is used only when splitting dangling relative clauses over the finished
        // text: the explicit pronoun if one is given, otherwise the last word of the subject.
        string reference = string.IsNullOrWhiteSpace(subjectPronoun) ? ShortReference(subject) : subjectPronoun;
        // The paragraph size doubles as reanchorEvery. With 5, whenever five, ten, and so on
        // sentences are already built, the next event sentence opens with the short name instead
        // of the pronoun.
        var sentences = BuildSentences(grammar, subject, records, lang, vocabContains, relativePronoun, subjectPronoun, Math.Max(1, sentencesPerParagraph), epithet, vocab, oracle, store);
        // No sentences means no document, rather than an empty paragraph.
        if (sentences.Count == 0) return string.Empty;
        var paragraphs = new List<string>();
        var body = new List<string>();
        foreach (var s in sentences)
        {
            body.Add(s);
            // Sentences are chunked greedily. Twelve sentences at five per paragraph give
            // paragraphs of 5, 5 and 2. A size of zero or less is treated as one, giving a
            // paragraph per sentence.
            if (body.Count >= Math.Max(1, sentencesPerParagraph)) { paragraphs.Add(string.Join(" ", body)); body = new List<string>(); }
        }
        // The trailing partial paragraph is kept even when it holds a single sentence.
        if (body.Count > 0) paragraphs.Add(string.Join(" ", body));
        // The dangling-relative split runs again over the whole joined text. It can cut at most
        // four more markers, and the blank-line separators before each cut stay as they were.
        return SplitDanglingRelative(string.Join("\n\n", paragraphs), reference, lang);
    }

    /// <summary>Render an already-chosen, deduplicated sentence list as paragraphs
    /// with a short sentence-initial reference — no re-ranking, no subject stripping.
    /// The narrative path hands us our own output, which must not be run back through
    /// event formatting or its coverage accounting.</summary>
    public static string ComposeDocumentFromSentencesFor(IReadOnlyList<string> sentences, string subject, ILanguage lang, string? subjectPronoun = null, int sentencesPerParagraph = 5)
    {
        ArgumentNullException.ThrowIfNull(sentences);
        ArgumentNullException.ThrowIfNull(lang);
        // The short reference is chosen before the empty check, but it is used only by the final
        // split.
        string reference = string.IsNullOrWhiteSpace(subjectPronoun) ? ShortReference(subject) : subjectPronoun;
        if (sentences.Count == 0) return string.Empty;
        var paragraphs = new List<string>();
        var body = new List<string>();
        // Same greedy chunking as ComposeDocument, applied to caller-supplied sentences without
        // any filtering or reordering.
        foreach (var s in sentences)
        {
            body.Add(s);
            if (body.Count >= Math.Max(1, sentencesPerParagraph)) { paragraphs.Add(string.Join(" ", body)); body = new List<string>(); }
        }
        if (body.Count > 0) paragraphs.Add(string.Join(" ", body));
        return SplitDanglingRelative(string.Join("\n\n", paragraphs), reference, lang);
    }

    // Records partitioned into standalone facts (copula/attribute/has) and
    // lexical-verb event groups.
    public static (IReadOnlyList<Record> Standalone, IReadOnlyList<IReadOnlyList<Record>> Events) PartitionFor(Substrate.GrammarTriples.Store store)
    {
        // Uses the same Partition as the composer, so callers see exactly the split that
        // BuildSentences works from.
        ArgumentNullException.ThrowIfNull(store);
        var (standalone, groups) = Partition(store.Records);
        // Each group list is exposed through the read-only interface, and the standalone list is
        // returned as built.
        return (standalone, groups.Select(g => (IReadOnlyList<Record>)g).ToList());
    }

    /// <summary>
    /// Core pipeline shared by ComposeProse and ComposeDocument. Event groups are composed, cleaned
    /// and scored, and SelectScoredEvents picks the best. A lead sentence is then built from the
    /// apposition or from the top event, the remaining events are emitted (fusing related pairs and
    /// fronting years), and PolishSentences finishes the list. It returns an empty list when there
    /// is neither a selected event nor an apposition.
    /// </summary>
    private static List<string> BuildSentences(
        InducedConstituentGrammar grammar,
        string subject,
        IReadOnlyList<GrammarTriples.Record> records,
        ILanguage lang,
        Func<string, bool>? vocabContains,
        string relativePronoun,
        string? subjectPronoun,
        int reanchorEvery,
        string? epithet = null, Vocab.Vocab? vocab = null, Substrate.INgramOracle? oracle = null, Substrate.GrammarTriples.Store? store = null)
    {
        ArgumentNullException.ThrowIfNull(grammar); ArgumentNullException.ThrowIfNull(records); ArgumentNullException.ThrowIfNull(lang);
        var (standalone, groups) = Partition(records);
        // The epithet's lead phrase replaces the pronoun in one later sentence. See the loop near
        // the end of this method.
        string? epLead = string.IsNullOrWhiteSpace(epithet) ? null : "The " + epithet;
        // reference is the short name that clauses are composed and stripped with.
        // surfaceReference is what later sentences actually open with, namely the pronoun when one
        // is given.
        string reference = ShortReference(subject);
        string surfaceReference = string.IsNullOrWhiteSpace(subjectPronoun) ? reference : subjectPronoun!;
        // Tense is voted from the records first, and the next line then forces NonPast for
        // common-noun and non-person entity subjects whatever the votes say.
        var tense = DominantTense(groups);
        if (IsMassOrCommonSubject(subject, lang) || IsNonPersonEntitySubject(subject, lang)) tense = FactTense.NonPast;
        var scored = new List<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)>();
        var usedPredicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            if (!IsRealizableEventGroup(group, lang, vocab)) continue;
            // Each clause is composed with the short reference so that StripSubject can remove
            // exactly that prefix and leave a bare predicate.
            var composed = ComposeEvent(grammar, group, lang, vocabContains, reference, tense, vocab, oracle);
            if (composed is null) continue;
            // The strip order matters. The subject goes first, then a relative pronoun that the
            // strip exposes, then a restating "and <head>" conjunct, then a trailing "with/from
            // the <noun>".
            var predicate = StripSubject(composed, reference);
            predicate = StripLeadingRelativePronoun(predicate, lang);
            predicate = StripRestatingConjunct(predicate);
            predicate = StripTrailingAbstractPrepThe(predicate, lang);
            // Every gate below discards the whole group. Nothing is patched after this point, so
            // an event either passes every gate or is absent.
            if (predicate.Length == 0) continue;
            if (IsDegeneratePredicate(predicate, lang)) continue;
            if (PredicateCompleteness.IsIncompleteRealizedClaim(predicate, lang)) continue;
            if (IsSelfCompoundPredicate(predicate, reference, lang)) continue;
            // Identical predicates from different groups are kept once, compared
            // case-insensitively after trimming.
            if (!usedPredicates.Add(Normalize(predicate))) continue;
            var keys = ContentKeys(predicate, lang);
            // Every record of a group shares one sentence index, because the group key includes
            // it, so Min just reads that index. The value feeds both scoring and the chronological
            // order of the body.
            int firstSent = group.Min(r => (int)r.SentenceIdx);
            int score = ScorePredicate(predicate, keys, firstSent);
            // A 200-point penalty sinks award episodes for non-person subjects. They are rarely
            // chosen first and usually fall under the 0.48 body ratio of a healthy top score.
            if (IsNonPersonEntitySubject(subject, lang) && IsPatientAwardEpisode(predicate, lang)) score -= 200;
            scored.Add((predicate, keys, score, firstSent));
        }
        var selected = SelectScoredEvents(scored);
        // An explicit epithet always wins over a kind mined from the IsA records.
        string? apposition = AppositionFromEpithet(epithet, lang) ?? Apposition(standalone, lang, subject, store, vocab);
        // Definitional mode applies to common-noun or non-person subjects, and to any
        // non-person-like subject that has an apposition.
        bool definitional = (IsMassOrCommonSubject(subject, lang) || IsNonPersonEntitySubject(subject, lang))
            || (apposition is not null && !LooksLikePersonName(subject, lang));
        // With no usable events, the document is definition-only: a definition sentence, then up
        // to two possessions, one secondary-kind sentence, and up to two attributes.
        if (selected.Count == 0)
        {
            if (apposition is null) return new List<string>();
            // definitionUsed starts with the premodifiers packed into the apposition.
            // AppendSecondaryKindSentences adds kind heads to it, and AppendAttributeSentences
            // then skips any attribute already in it, so this call order must be kept.
            string appositionUsed = PackDefinitionalApposition(apposition, standalone, lang, subject, vocab, oracle, out var definitionUsed);
            string definitionLead = DefinitionSentence(subject, appositionUsed, lang, vocab, oracle);
            var lead = new List<string> { Capitalize(definitionLead) + "." };
            AppendPossessionSentences(lead, standalone, surfaceReference, lang);
            AppendSecondaryKindSentences(lead, standalone, surfaceReference, lang, subject, apposition, definitionUsed);
            AppendAttributeSentences(lead, standalone, surfaceReference, lang, subject, definitionUsed, vocab, oracle);
            return PolishSentences(lead, surfaceReference, subject, lang);
        }

        // A non-person subject without apposition whose only events are award episodes yields nothing.
        if (IsNonPersonEntitySubject(subject, lang) && apposition is null && selected.Count > 0
            && selected.All(e => IsPatientAwardEpisode(e.Predicate, lang)))
            return new List<string>();

        // A person name with an apposition leads with "Name is <kind>". In that case every
        // selected event, the top one included, follows in corpus order.
        bool leadFromApposition = LooksLikePersonName(subject, lang) && apposition is not null;
        var first = selected[0];
        IEnumerable<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)> rest;
        if (!leadFromApposition)
        {
            // Otherwise the top-scored event stays first and the rest are re-sorted by their first
            // sentence index.
            rest = selected.Skip(1).OrderBy(e => e.FirstSent);
        }
        else
        {
            rest = selected.OrderBy(e => e.FirstSent);
        }
        var eventChain = new List<(string Predicate, HashSet<string> Keys)>();
        // In the apposition-led case the top event is not pulled out, because the rest sequence
        // above already contains it.
        if (!leadFromApposition) eventChain.Add((first.Predicate, first.Keys));
        foreach (var e in rest) eventChain.Add((e.Predicate, e.Keys));
        var sentences = new List<string>();
        bool firstUsed = false;
        int eventSentCount = 0;
        if (leadFromApposition)
        {
            sentences.Add(Capitalize(DefinitionSentence(subject, apposition!, lang, vocab, oracle)) + ".");
        }
        else if (definitional && apposition is not null)
        {
            // The definitional lead for entities: the apposition is premodified and stated as a
            // definition, and the possession and attribute sentences follow.
            string appositionUsed = PackDefinitionalApposition(apposition, standalone, lang, subject, vocab, oracle, out var definitionUsed);
            sentences.Add(Capitalize(DefinitionSentence(subject, appositionUsed, lang, vocab, oracle)) + ".");
            // eventSentCount counts possession and attribute sentences only. The secondary-kind
            // sentence is not counted in it.
            eventSentCount = AppendPossessionSentences(sentences, standalone, surfaceReference, lang);
            AppendSecondaryKindSentences(sentences, standalone, surfaceReference, lang, subject, apposition, definitionUsed);
            int attrN = AppendAttributeSentences(sentences, standalone, surfaceReference, lang, subject, definitionUsed, vocab, oracle);
            eventSentCount += attrN;
            firstUsed = true;
        }
        else
        {
            // The plain lead names the subject in full with the top predicate, optionally with the
            // apposition between commas, for example "Subject, a kind, did something."
            sentences.Add(Capitalize(apposition is null
                ? subject + " " + first.Predicate
                : $"{subject}, {apposition}, {first.Predicate}") + ".");
        }
        // A definitional lead that produced at least one possession or attribute sentence ends the
        // document there, with no event sentences. If it produced none, events fill the body
        // starting from index 0.
        if (firstUsed && !leadFromApposition && eventSentCount > 0)
        {
            return PolishSentences(sentences, surfaceReference, subject, lang);
        }
        // used marks events already printed, or absorbed into another sentence, during the fusion
        // pass.
        var used = new bool[eventChain.Count];
        int startIdx = 0;
        // The first event was already used as the lead sentence, so the loop starts after it. In
        // the definitional branch the first event was not printed, so it is not skipped.
        if (!leadFromApposition && !firstUsed && eventChain.Count > 0)
        {
            used[0] = true;
            startIdx = 1;
        }
        // datePending is cleared only by a year-fronted sentence and is set again by a plain one,
        // so two sentences in a row never both open with a year. A fused sentence leaves it
        // unchanged.
        bool datePending = true;
        for (int i = startIdx; i < eventChain.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            int mate = -1;
            int bestOverlap = 0;
            // Only events with at least two content keys look for a mate. Among later unused
            // events that also have two or more keys, the one with the strictly largest overlap
            // wins, and on a tie the earlier event is kept.
            if (eventChain[i].Keys.Count >= 2)
            {
                for (int j = i + 1; j < eventChain.Count; j++)
                {
                    if (used[j]) continue;
                    if (eventChain[j].Keys.Count < 2) continue;
                    // Overlap is the count of i's keys that the candidate shares. For {river,
                    // carved, canyon} against {canyon, carved, rocks} the overlap is 2.
                    int overlap = eventChain[i].Keys.Count(eventChain[j].Keys.Contains);
                    if (overlap <= bestOverlap) continue;
                    bestOverlap = overlap;
                    mate = j;
                }
            }
            // For example, with reanchorEvery 5 and five sentences already built, this sentence
            // opens with the short name instead of the pronoun. SurfaceReference capitalizes a
            // lower-case non-pronoun reference.
            string shown = SurfaceReference(reanchorEvery > 0 && sentences.Count > 0 && sentences.Count % reanchorEvery == 0 ? reference : surfaceReference, lang);
            // Fusion also needs each event to have a key the other lacks. In the river/rocks
            // example both do, so both predicates are joined with the language's coordinating
            // conjunction. If one key set is contained in the other, the pair falls to the next
            // branch instead.
            if (mate >= 0 && bestOverlap >= 1 && HasUniqueKeys(eventChain[i].Keys, eventChain[mate].Keys) && HasUniqueKeys(eventChain[mate].Keys, eventChain[i].Keys))
            {
                used[mate] = true;
                // Two events sharing content keys, each with keys of its own, fuse into one coordinated sentence.
                sentences.Add(Capitalize($"{shown} {eventChain[i].Predicate} {lang.CoordinatingConjunction} {eventChain[mate].Predicate}") + ".");
            }
            else if (mate >= 0)
            {
                // A mate that overlaps but fails the unique-keys test is marked used and never
                // printed: it is treated as a restatement of event i. Event i is printed plainly.
                used[mate] = true;
                sentences.Add(Capitalize($"{shown} {eventChain[i].Predicate}") + ".");
                datePending = true;
            }
            else if (datePending && TryFrontDate(eventChain[i].Predicate, lang, out var year, out var body))
            {
                // With a temporal preposition "in", the predicate "formed in 1902 near the coast"
                // becomes "In 1902, Canyon formed near the coast."
                sentences.Add(Capitalize($"{Preposition(TripleRelation.When, lang)} {year}, {shown} {body}") + ".");
                datePending = false;
            }
            else
            {
                sentences.Add(Capitalize($"{shown} {eventChain[i].Predicate}") + ".");
                datePending = true;
            }
        }
        // When both an epithet and a pronoun are given, the first sentence after the lead that
        // opens with the capitalized pronoun is reworded. With pronoun "she" and epithet
        // "chemist", "She won the prize." becomes "The chemist won the prize." Only one sentence
        // changes.
        if (epLead is not null && !string.IsNullOrWhiteSpace(subjectPronoun))
        {
            string lead = Capitalize(subjectPronoun) + " ";
            for (int k = 1; k < sentences.Count; k++)
            {
                if (!sentences[k].StartsWith(lead, StringComparison.Ordinal)) continue;
                sentences[k] = epLead + " " + sentences[k].Substring(lead.Length);
                break;
            }
        }
        // The same polishing pass runs on every return path that has content.
        return PolishSentences(sentences, surfaceReference, subject, lang);
    }

    // Per-sentence naturalness pass: split dangling relative clauses, strip
    // definiteness before known person names, dedupe restated clauses.
    private static List<string> PolishSentences(List<string> parts, string laterRef, string subject, ILanguage lang)
    {
        // Each sentence is repaired in a fixed order: article agreement, a missing article after a
        // role verb, a dangling-relative split, and a stripped "The" before the subject's name.
        // The fragment and foreign-subject checks then run on the repaired text, which may by then
        // hold two sentences.
        var polished = new List<string>(parts.Count);
        foreach (var raw in parts)
        {
            string s = raw;
            s = AnCorrect(s, lang);
            s = RepairMissingArticle(s, lang);
            s = SplitDanglingRelative(s, laterRef, lang);
            s = StripDefiniteBeforeProperName(s, subject, lang);
            if (IsOrphanFragment(s)) continue;
            if (IsForeignSubjectLead(s, subject, lang)) continue;
            polished.Add(s);
        }
        // After the per-sentence filters, restated sentences across the list are removed by
        // RepetitionGate.
        return Brabevex.Engine.Compose.Fluency.RepetitionGate.DeduplicateLocal(polished, lang, null).ToList();
    }

    /// <summary>
    /// Reject a sentence whose clause-initial subject is a DIFFERENT named referent than
    /// the document's own subject (preprint section 5.9). Such a clause is a ghost of
    /// another article's corpus sentence that leaked into the prior.
    /// </summary>
    internal static bool IsForeignSubjectLead(string sentence, string subject, ILanguage lang)
    {
        // Any empty input counts as not foreign.
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(subject)) return false;
        string doc = lang.StripLeadingDeterminer(subject.Trim());
        // A one-word subject never flags a sentence, because a lead of at least two capitalized
        // words could not be told apart from it.
        if (!doc.Contains(' ', StringComparison.Ordinal)) return false;

        var tokens = sentence.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 3) return false;
        int start = 0;
        // At most one leading article or determiner is skipped before the capitalized run is read.
        if (start < tokens.Length && IsLeadingDeterminerToken(tokens[start], lang)) start++;
        var lead = new List<string>();
        for (int i = start; i < tokens.Length && lead.Count < 4; i++)
        {
            string w = tokens[i].TrimEnd(',', '.', ';', ':');
            // The lead is the run of up to four capitalized tokens, with trailing punctuation
            // removed. It stops at the first copula form, function word or lower-case token.
            if (w.Length == 0 || lang.IsCopulaForm(w) || lang.IsFunctionWord(w) || !char.IsUpper(w[0])) break;
            lead.Add(w);
        }
        // A single capitalized word does not count as a named referent here.
        if (lead.Count < 2) return false;
        string referent = string.Join(' ', lead);
        string referentBare = lang.StripLeadingDeterminer(referent);
        if (string.Equals(referent, doc, StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(referentBare, doc, StringComparison.OrdinalIgnoreCase)) return false;
        string docHead = lang.HeadWordOf(doc);
        string foreignHead = lang.HeadWordOf(referentBare);
        // The same head with a different surface is foreign even when one name contains the other.
        // If HeadWordOf yields "Lake" for both "Red Lake" and "Upper Red Lake", the second name is
        // rejected in a document about the first.
        if (string.Equals(docHead, foreignHead, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(referentBare, doc, StringComparison.OrdinalIgnoreCase)) return true;
        // Otherwise the lead is foreign only when neither name contains the other. For the subject
        // "Red River", the lead "Red River Valley" is kept by this test.
        return !referentBare.Contains(doc, StringComparison.OrdinalIgnoreCase)
            && !doc.Contains(referentBare, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLeadingDeterminerToken(string token, ILanguage lang)
    {
        // Trailing punctuation is trimmed so that a determiner followed by a comma still counts.
        string w = token.TrimEnd(',', '.', ';', ':');
        if (w.Length == 0) return false;
        if (lang.IsIndefiniteArticle(w)) return true;
        if (string.Equals(w, lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase)) return true;
        return lang.IsSecondaryDeterminer(w.ToLowerInvariant());
    }

    /// <summary>
    /// True for an orphan fragment (preprint section 5.9): a lone token or a clause
    /// opening with a bare lower-case head.
    /// </summary>
    internal static bool IsOrphanFragment(string sentence)
    {
        // Empty input, a single token, or a lower-case opening with fewer than four tokens (for
        // example "and then left.") is a fragment that PolishSentences drops.
        if (string.IsNullOrWhiteSpace(sentence)) return true;
        string s = sentence.Trim();
        var t = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length <= 1) return true;
        if (char.IsLower(s[0]) && t.Length < 4) return true;
        return false;
    }

    private static string StripLeadingRelativePronoun(string predicate, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return predicate;
        var tokens = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A lone relative pronoun is returned unchanged, so the predicate never becomes empty
        // here.
        if (tokens.Length < 2) return predicate;
        if (!lang.IsRelativePronoun(tokens[0])) return predicate;
        var tail = tokens.Skip(1);
        // Rejoining on single spaces also collapses runs of spaces in the rest of the predicate.
        return string.Join(' ', tail);
    }

    private static string SplitDanglingRelative(string sentence, string laterRef, ILanguage lang)
    {
        // Each pass finds the earliest marker, matched against a lower-cased copy (so markers must
        // be lower-case), and breaks the text there. The tail is restarted as a new sentence
        // opening with laterRef. The four-pass cap bounds the work on text full of markers.
        if (string.IsNullOrWhiteSpace(sentence)) return sentence;
        string s = sentence;
        var markers = lang.DanglingRelativeMarkers;
        for (int guard = 0; guard < 4; guard++)
        {
            string lower = s.ToLowerInvariant();
            int best = -1; int bestLen = 0;
            foreach (var m in markers)
            {
                if (m.Length == 0) continue;
                int idx = lower.IndexOf(m, StringComparison.Ordinal);
                if (idx < 0) continue;
                // When two markers start at the same index, the one listed first in the language
                // wins, because the test is strict.
                if (best < 0 || idx < best) { best = idx; bestLen = m.Length; }
            }
            if (best < 0) break;
            string before = s.Substring(0, best).TrimEnd();
            string after = s.Substring(best + bestLen).TrimStart();
            // A marker at the very end is dropped, and the text before it simply ends with a
            // period.
            if (after.Length == 0)
            {
                s = before.TrimEnd(',', ' ') + ".";
                continue;
            }
            // A short "is/are <kind>" tail is kept attached. The loop stops entirely at that
            // point, so no marker after it is split either.
            if (IsRestrictiveKindRelativeTail(after, lang)) break;
            // If the language lists ", which " as a marker, "Canyon is deep, which attracts
            // visitors" becomes "Canyon is deep. Canyon attracts visitors."
            string next = Capitalize(laterRef + " " + after);
            if (!next.EndsWith('.') && !next.EndsWith('!') && !next.EndsWith('?')) next += ".";
            string firstTrim = before.TrimEnd(',', ' ');
            if (!firstTrim.EndsWith('.') && !firstTrim.EndsWith('!') && !firstTrim.EndsWith('?')) firstTrim += ".";
            s = firstTrim + " " + next;
        }
        return s;
    }

    private static bool IsRestrictiveKindRelativeTail(string after, ILanguage lang)
    {
        // Only English "is" and "are" openings are recognized. "is a river." strips to "a river",
        // which has the single token "river", so it is treated as restrictive. "is a wide old
        // river running" has four tokens and is not.
        string t = after.Trim().TrimEnd('.', '!', '?');
        if (t.Length == 0) return false;
        string lower = t.ToLowerInvariant();
        string pred;
        if (lower.StartsWith("is ", StringComparison.Ordinal)) pred = t.Substring(3).TrimStart();
        else if (lower.StartsWith("are ", StringComparison.Ordinal)) pred = t.Substring(4).TrimStart();
        else return false;
        if (pred.Length == 0) return false;
        var tokens = lang.StripLeadingDeterminer(pred).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length >= 1 && tokens.Length <= 3;
    }

    internal static string StripDefiniteBeforeProperName(string sentence, string subject, ILanguage lang)
    {
        // Only a subject of two or more words that looks like a person's name is affected. The
        // match is case-insensitive, but the replacement uses the subject's own spelling.
        if (string.IsNullOrWhiteSpace(sentence) || string.IsNullOrWhiteSpace(subject)) return sentence;
        if (!LooksLikePersonName(subject, lang)) return sentence;
        var subParts = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (subParts.Length < 2) return sentence;
        string prefix = "The " + subject;
        // For example, "The <First> <Last> won" becomes "<First> <Last> won".
        return sentence.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? subject + sentence.Substring(prefix.Length) : sentence;
    }

    internal static string RepairMissingArticle(string sentence, ILanguage lang)
    {
        // Splitting on spaces and rejoining with single spaces also normalizes spacing in the
        // sentence.
        string[] w = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        for (int i = 0; i < w.Length; i++)
        {
            string cur = w[i].TrimEnd('.', ',', ';', ':').ToLowerInvariant();
            // This looks for a role verb followed by an adjective and a singular common noun with
            // no article between them. "played leading role." becomes "played a leading role." It
            // needs at least two tokens after the verb.
            if (i + 2 < w.Length && IsRoleTakingVerb(cur))
            {
                string dir = w[i + 1];
                string dirl = dir.ToLowerInvariant();
                // A numeral after the verb, such as "played 3 roles" or "played two roles", is
                // left alone.
                if (!(dir.All(char.IsDigit) || lang.NumberWordValue(dirl) is not null))
                {
                    string head = w[i + 2].TrimEnd('.', ',', ';', ':');
                    string trail = head.Length < w[i + 2].Length ? w[i + 2].Substring(head.Length) : string.Empty;
                    // The "make … find" exception lets "made great find" or "made remarkable find"
                    // gain an article even when the middle word is not classified as an adjective.
                    bool noun = lang.Classify(dirl) == Tokens.OpClass.Adjective
                                || ((cur == "make" || cur == "makes" || cur == "made") && head.Equals("find", StringComparison.OrdinalIgnoreCase));
                    bool nounHead = lang.Classify(head.ToLowerInvariant()) == Tokens.OpClass.CommonNoun
                                    || head.Equals("find", StringComparison.OrdinalIgnoreCase);
                    if (noun && nounHead && !lang.IsPluralNoun(head))
                    {
                        // The article agrees with the adjective that follows it. It falls back to
                        // the noun's article, and for "find" to "a".
                        string article = lang.IndefiniteArticleFor(dir);
                        if (string.IsNullOrEmpty(article)) article = lang.IndefiniteArticle(head);
                        if (string.IsNullOrEmpty(article) && head.Equals("find", StringComparison.OrdinalIgnoreCase)) article = "a";
                        if (!string.IsNullOrEmpty(article))
                        {
                            result.Add(w[i]);
                            result.Add(article!);
                            result.Add(dir);
                            result.Add(head + trail);
                            // Three tokens have been consumed (verb, modifier and noun), so the
                            // index jumps past the last two.
                            i += 2;
                            continue;
                        }
                    }
                }
            }
            result.Add(w[i]);
        }
        return string.Join(' ', result);
    }

    private static bool IsRoleTakingVerb(string verb)
        => verb is "play" or "make" or "take" or "made" or "have" or "took"
               or "plays" or "makes" or "takes" or "played" or "has" or "had";

    /// <summary>
    /// Every indefinite article is replaced by the form the language gives for the next token,
    /// keeping a capital first letter. Splitting without removing empties means that an article
    /// followed by a double space is skipped.
    /// </summary>
    internal static string AnCorrect(string sentence, ILanguage lang)
    {
        string[] toks = sentence.Split(' ');
        for (int i = 0; i + 1 < toks.Length; i++)
        {
            if (!lang.IsIndefiniteArticle(toks[i])) continue;
            string noun = toks[i + 1];
            if (noun.Length == 0) continue;
            string correct = lang.IndefiniteArticleFor(noun);
            toks[i] = char.IsUpper(toks[i][0]) ? char.ToUpperInvariant(correct[0]) + correct.Substring(1) : correct;
        }
        return string.Join(' ', toks);
    }

    private static bool TryFrontDate(string predicate, ILanguage lang, out string year, out string body)
    {
        // The temporal preposition is compared case-sensitively, so a capitalized form at the
        // start of the predicate is not matched.
        string when = Preposition(TripleRelation.When, lang);
        var tokens = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < tokens.Length; i++)
            if (string.Equals(tokens[i], when, StringComparison.Ordinal) && tokens[i + 1].Length == 4 && tokens[i + 1].All(char.IsDigit))
            {
                year = tokens[i + 1];
                body = string.Join(" ", tokens.Where((_, j) => j != i && j != i + 1));
                return body.Length > 0;
            }
        year = body = string.Empty;
        return false;
    }

    private static HashSet<string> ContentKeys(string predicate, ILanguage lang)
    {
        // Content keys are tokens of four or more characters that are not function words.
        // Punctuation is not trimmed, and a four-digit year qualifies. "founded the museum in
        // 1902" gives {founded, museum, 1902}.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string w = t.Trim();
            if (w.Length < 4 || lang.IsFunctionWord(w)) continue;
            keys.Add(w);
        }
        return keys;
    }

    /// <summary>
    /// The document's tense: the one the bulk of its records assert. Past is
    /// the unmarked norm, so NonPast only carves a present document off when a
    /// majority of its records are non-past. This is what keeps a present article from
    /// gluing a past-tense event onto a non-past clause as a false adverbial fusion.
    /// </summary>
    private static FactTense? DominantTense(IReadOnlyList<List<Record>> eventGroups)
    {
        // Records with a tense other than Past or NonPast count toward neither side.
        int past = 0, nonPast = 0;
        foreach (var group in eventGroups)
            foreach (var r in group)
            {
                if (r.Tense == FactTense.Past) past++;
                else if (r.Tense == FactTense.NonPast) nonPast++;
            }
        // A tie or an empty input resolves to Past. Three past and three non-past gives Past, and
        // two past with five non-past gives NonPast.
        if (past == 0 && nonPast == 0) return FactTense.Past;
        return nonPast > past ? FactTense.NonPast : FactTense.Past;
    }

    /// <summary>Split records into standalone facts and lexical-verb event groups
    /// (the composer and the verifier must agree on this split).</summary>
    private static (List<Record> Standalone, List<List<Record>> Events) Partition(IReadOnlyList<GrammarTriples.Record> records)
    {
        // Groups are keyed by article id and sentence index, compared case-insensitively.
        // eventOrder remembers first appearance so that a tie in the sort below keeps corpus
        // order.
        var events = new Dictionary<string, List<Record>>(StringComparer.OrdinalIgnoreCase);
        var eventOrder = new List<string>();
        var standalone = new List<Record>();
        foreach (var r in records)
        {
            var key = EventKey(r);
            // IsA, Attr and Has records never join a group. Every other relation, including With,
            // does.
            if (key is null) { standalone.Add(r); continue; }
            if (!events.TryGetValue(key, out var group)) { group = new List<Record>(); events[key] = group; eventOrder.Add(key); }
            group.Add(r);
        }
        // Every record of a group shares its article and sentence, so the Min calls just read
        // those values and the sort is by article and then by sentence.
        var ordered = eventOrder.Select(k => events[k]).OrderBy(g => g.Min(r => r.ArticleId)).ThenBy(g => g.Min(r => r.SentenceIdx)).ToList();
        return (standalone, ordered);
    }

    private static string? Apposition(IReadOnlyList<GrammarTriples.Record> standalone, ILanguage lang, string? subject = null, Substrate.GrammarTriples.Store? store = null, Vocab.Vocab? vocab = null)
    {
        // A candidate is an IsA complement of one to four words that is not a tautology of its own
        // subject. Its head must carry none of the vocabulary features partitive, temporal, junk
        // kind or meronym.
        var candidates = new List<(GrammarTriples.Record Rec, string Surface, string Head, int Words)>();
        foreach (var r in standalone)
        {
            if (r.Relation != TripleRelation.IsA || string.IsNullOrWhiteSpace(r.Obj?.Surface)) continue;
            var s = r.Obj.Surface.Trim();
            if (Brabevex.Engine.Compose.Fluency.TautologyGate.IsTautologicalPair(r.Subj.Surface, s, lang)) continue;
            string head = lang.HeadWordOf(s).Trim().ToLowerInvariant();
            if (head.Length == 0
                || Brabevex.Engine.Vocab.VocabFeatureMath.Has(vocab, head, Lexicon.LexFeature.PartitiveNoun)
                || Brabevex.Engine.Vocab.VocabFeatureMath.Has(vocab, head, Lexicon.LexFeature.TemporalNoun)
                || Brabevex.Engine.Vocab.VocabFeatureMath.Has(vocab, head, Lexicon.LexFeature.JunkKindApposition)
                || Brabevex.Engine.Vocab.VocabFeatureMath.Has(vocab, head, Lexicon.LexFeature.MeronymHead)) continue;
            int w = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            if (w < 1 || w > 4) continue;
            candidates.Add((r, s, head, w));
        }
        var headCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // headCounts records how many candidates share each head. ScoreDefinitionalKindLead turns
        // that count into 20 points per repeat, capped at 16 repeats.
        foreach (var c in candidates) { headCounts.TryGetValue(c.Head, out var n); headCounts[c.Head] = n + 1; }
        string? best = null; int bestScore = int.MinValue; int bestWords = int.MaxValue; bool bestIndef = false;
        string? bestAgent = null; int bestAgentScore = int.MinValue; int bestAgentWords = int.MaxValue; bool bestAgentIndef = false;
        // Category quality is used only when a store is given. A missing vocabulary is replaced
        // with an empty one for this context.
        var cq = store is null ? null : new Compose.CategoryQuality.Context(store, vocab ?? new Vocab.Vocab(), lang, null);
        // Total-order tiebreak: a full tie falls to lexicographic order so the pick does
        // not ride store insertion order / join multiplicity. Complement preference
        // prefers indefinite, shorter surfaces when every score ties.
        foreach (var (r, surf, head, words) in candidates)
        {
            int head2 = ScoreDefinitionalKindLead(r, head, words, headCounts, lang, cq);
            if (head2 == int.MinValue) continue;
            // Agent-role kinds, checked through ILanguage.IsAgentRoleNoun, compete in their own
            // track, and when any scores, that track's winner is used over the general best.
            if (lang.IsAgentRoleNoun(head))
            {
                if (head2 > bestAgentScore || (head2 == bestAgentScore && PreferComplementSurface(surf, words, r.ObjectIndefinite, bestAgent, bestAgentWords, bestAgentIndef)))
                {
                    bestAgentScore = head2; bestAgent = surf; bestAgentWords = words; bestAgentIndef = r.ObjectIndefinite;
                }
            }
            else
            {
                if (head2 > bestScore || (head2 == bestScore && PreferComplementSurface(surf, words, r.ObjectIndefinite, best, bestWords, bestIndef)))
                {
                    bestScore = head2; best = surf; bestWords = words; bestIndef = r.ObjectIndefinite;
                }
            }
        }
        // A multi-word, person-like subject with no agent-role kind gets no apposition at all,
        // even when the general track has a winner.
        if (bestAgent is null && subject is not null && subject.Length > 0 && LooksLikePersonName(subject, lang) && subject.Trim().Contains(' ', StringComparison.Ordinal))
            return null;
        var chosen = bestAgent ?? best;
        if (chosen is null) return null;
        // The chosen surface may gain a partitive qualifier, and FormatApposition then adds the
        // indefinite article.
        string restored = RestorePartitiveKind(standalone, candidates, chosen, lang);
        return FormatApposition(restored, lang);
    }

    /// <summary>
    /// Restore a partitive kind qualifier: when the chosen complement is not itself a
    /// meta-taxonomic kind head and another IS-A of the SAME sentence is one, combine
    /// the two through the language's partitive-kind form.
    /// </summary>
    private static string RestorePartitiveKind(IReadOnlyList<GrammarTriples.Record> standalone, IReadOnlyList<(GrammarTriples.Record Rec, string Surface, string Head, int Words)> candidates, string best, ILanguage lang)
    {
        if (DependencyParser.DependencyClauseExtractor.IsMetaTaxonomicKindHead(best)) return best;
        uint? sentenceIdx = null;
        // The sentence of the first candidate whose surface matches best is used. Duplicates from
        // other sentences are not considered.
        foreach (var c in candidates)
            if (string.Equals(c.Surface, best, StringComparison.OrdinalIgnoreCase))
            {
                sentenceIdx = c.Rec.SentenceIdx;
                break;
            }
        if (sentenceIdx is not { } idx) return best;
        foreach (var r in standalone)
        {
            if (r.Relation != TripleRelation.IsA || r.Obj is null || r.SentenceIdx != idx) continue;
            var other = r.Obj.Surface.Trim();
            if (other.Length == 0 || string.Equals(other, best, StringComparison.OrdinalIgnoreCase)) continue;
            if (!DependencyParser.DependencyClauseExtractor.IsMetaTaxonomicKindHead(other)) continue;
            // Only another IsA from that same sentence with a meta-taxonomic head is combined,
            // through ILanguage.PartitiveKind. An empty result moves on to the next record.
            string prepended = lang.PartitiveKind(other, best);
            if (prepended.Length > 0) return prepended;
        }
        return best;
    }

    /// <summary>True when the corpus has the single-word attribute directly before the
    /// subject's head word: the attribute then names a kind of the subject rather than
    /// a state of it.</summary>
    private static bool NamesAKindOfTheSubject(string adjective, string subject, ILanguage lang, Vocab.Vocab? vocab, INgramOracle? oracle)
    {
        // Without both a vocabulary and an n-gram oracle this always answers false, so no
        // attribute is suppressed this way.
        if (vocab is null || oracle is null) return false;
        var adj = adjective.Trim().ToLowerInvariant();
        if (adj.Length == 0 || adj.Contains(' ', StringComparison.Ordinal)) return false;
        var head = lang.HeadWordOf(subject).Trim().ToLowerInvariant();
        if (head.Length == 0) return false;
        if (!vocab.TryGetId(adj, out uint ai)) return false;
        if (!vocab.TryGetId(head, out uint hi)) return false;
        // A nonzero corpus bigram of the attribute directly before the subject's head word counts.
        // If "freshwater lake" occurs, the attribute "freshwater" is not stated about a subject
        // headed by "lake".
        return oracle.Bigram(TokenId.From(ai, 0), TokenId.From(hi, 0)) != 0UL;
    }

    /// <summary>Definitional-kind scoring (preprint section 5.6): a corpus-frequent
    /// head beats a rare one; ties break to the shorter complement.
    /// int.MinValue when the complement is structural junk.</summary>
    internal static int ScoreDefinitionalKindLead(Record r, string head, int words, IReadOnlyDictionary<string, int> headCounts, Brabevex.Engine.Language.ILanguage lang, Brabevex.Engine.Compose.CategoryQuality.Context? cq)
    {
        // For a head seen 3 times with an indefinite two-word complement: 3×20 + 6 + (4−2) = 68
        // before the soft prior and the quality term. The frequency part tops out at 320.
        headCounts.TryGetValue(head, out int freq);
        int score = Math.Min(freq, 16) * 20;
        if (r.ObjectIndefinite) score += 6;
        score += Math.Max(0, 4 - words);
        // Soft feature weight instead of a hard closed-class head veto.
        score += Brabevex.Engine.Vocab.VocabFeatureMath.SoftDefinitionalPrior(cq?.Vocab, head);
        // Category quality: structural junk is rejected, the rest biases the score.
        if (cq is not null)
        {
            var q = Brabevex.Engine.Compose.CategoryQuality.Score(cq, r);
            if (Brabevex.Engine.Compose.CategoryQuality.IsStructuralJunk(q)) return int.MinValue;
            // A category-quality score in [0,1] would add up to 40 points. The cast rounds to the
            // nearest integer.
            score += (int)Math.Round(q.Score * 40.0);
        }
        return score;
    }

    /// <summary>Total-order pick rule shared by the body / agent-role appositive selection:
    /// prefer the indefinite surface, then the shorter complement, then the
    /// lexicographically smaller one, so the result is independent of store
    /// insertion order and join multiplicity.</summary>
    internal static bool PreferComplementSurface(string complement, int words, bool indefinite, string? incumbent, int incumbentWords, bool incumbentIndefinite)
    {
        // Any surface beats no incumbent. After that, indefinite beats definite, fewer words beat
        // more, and a case-insensitive alphabetical comparison settles full ties.
        if (incumbent is null) return true;
        if (indefinite && !incumbentIndefinite) return true;
        if (!indefinite && incumbentIndefinite) return false;
        if (words < incumbentWords) return true;
        if (words > incumbentWords) return false;
        return string.Compare(complement, incumbent, StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>Apposition taken from an explicit epithet.</summary>
    internal static string? AppositionFromEpithet(string? epithet, ILanguage lang)
    {
        // A blank epithet gives no apposition, so the caller falls back to the mined kind.
        if (string.IsNullOrWhiteSpace(epithet)) return null;
        return FormatApposition(epithet, lang);
    }

    /// <summary>Article choice for an apposition surface: a singular complement takes
    /// the language's indefinite article so it never prints bare.</summary>
    internal static string FormatApposition(string complement, ILanguage lang)
    {
        var parts = complement.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last token is taken as the head. A string with no tokens falls back to the whole
        // complement.
        string head = parts is { Length: > 0 } ? parts[parts.Length - 1] : complement;
        // A pluralised complement is kept as is.
        if (head.Length > 0 && !string.Equals(lang.SingularizeNoun(head), head, StringComparison.OrdinalIgnoreCase))
            return complement;
        // The article is chosen from the whole complement, so it agrees with the complement's
        // first word.
        string article = lang.IndefiniteArticle(complement);
        return string.IsNullOrEmpty(article) ? complement : article + " " + complement;
    }

    /// <summary>Opening definition sentence: the subject, the copula and the
    /// apposition complement that states the document's own kind.</summary>
    internal static string DefinitionSentence(string subject, string apposition, ILanguage lang, Vocab.Vocab? vocab = null, INgramOracle? oracle = null)
    {
        string subj = subject.Trim();
        // The copula is present tense, with plural agreement decided by the subject.
        string copula = lang.CopulaFor(past: false, plural: lang.TakesPluralAgreement(subj));
        if (string.IsNullOrEmpty(copula)) copula = "be";
        // A blank subject yields a subject-less "copula apposition" string.
        if (subj.Length == 0) return copula + " " + apposition;
        // A corpus-observed proper compound keeps its definite article.
        if (vocab is not null && oracle is not null)
        {
            // A proper compound the corpus shows with a definite article is stated with that
            // article capitalized, ahead of all other cases.
            var full = Compose.Paragraph.ArticleAdder.ResolveProperCompound(subj, lang, vocab, oracle);
            if (full is not null && HasLeadingDefiniteArticle(full, lang))
            {
                string sentenceInitial = SentenceInitialArticle(full, lang);
                return $"{sentenceInitial} {copula} {apposition}";
            }
        }
        // Non-person entities and named proper compounds: a person name stays as is,
        // anything else takes the language's named-entity subject form.
        if (IsNonPersonEntitySubject(subj, lang) || LooksLikeNamedProperCompound(subj))
        {
            if (LooksLikePersonName(subj, lang) && !IsNonPersonEntitySubject(subj, lang))
                return $"{subj} {copula} {apposition}";
            // Non-person entities and all-capitalized compounds take the language's named-entity
            // subject form. A person name is kept exactly as given.
            string named = lang.DefinitionNamedEntitySubject(subj);
            return $"{named} {copula} {apposition}";
        }
        // A bare proper name is already definite; adding an indefinite article would
        // open the sentence with "a/an <Proper>".
        if (!subj.Contains(' ') && char.IsUpper(subj[0])
            && !lang.IsIndefiniteArticle(subj)
            && !string.Equals(subj, lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase)
            && !DefinedWithIndefiniteLead(subj.ToLowerInvariant(), lang, vocab, oracle))
            return $"{subj} {copula} {apposition}";
        // A mass noun, or a count noun the corpus never licenses after "a/an",
        // surfaces bare.
        string bare = lang.StripLeadingDeterminer(subj.ToLowerInvariant());
        // The determiner is stripped and the subject lower-cased, falling back to the lower-cased
        // subject when stripping leaves nothing.
        if (bare.Length == 0) bare = subj.ToLowerInvariant();
        // Without a vocabulary and an oracle, CountNounLicensed is false, so every subject that
        // reaches this point is printed bare and capitalized.
        if (lang.IsMassNoun(bare) || !CountNounLicensed(bare, lang, vocab, oracle))
            return $"{Capitalize(bare)} {copula} {apposition}";
        string ind = lang.IndefiniteArticle(bare);
        string leadInd = string.IsNullOrEmpty(ind) ? bare : ind + " " + bare;
        // This result starts with a lower-case article. Callers capitalize it.
        return $"{leadInd} {copula} {apposition}";
    }

    /// <summary>True when the corpus has "a/an &lt;bare&gt; &lt;copula&gt;" as a trigram.</summary>
    private static bool DefinedWithIndefiniteLead(string bare, ILanguage lang, Vocab.Vocab? vocab, INgramOracle? oracle)
    {
        if (vocab is null || oracle is null) return false;
        string copula = lang.CopulaFor(past: false);
        if (string.IsNullOrEmpty(copula)) return false;
        // The subject is looked up as a single vocabulary entry, so a multi-word bare form never
        // matches and the method answers false.
        if (!vocab.TryGetId(bare.ToLowerInvariant(), out uint bareId)) return false;
        if (!vocab.TryGetId(copula.ToLowerInvariant(), out uint copulaId)) return false;
        var bareTok = TokenId.From(bareId, 0);
        var copulaTok = TokenId.From(copulaId, 0);
        foreach (var artRaw in lang.IndefiniteArticleSurfaces)
        {
            if (!vocab.TryGetId(artRaw, out uint artId)) continue;
            // Any one indefinite article surface with a positive trigram count is enough.
            if (oracle.Trigram(TokenId.From(artId, 0), bareTok, copulaTok) > 0UL) return true;
        }
        return false;
    }

    /// <summary>The single "a/an X" gate: true when the corpus has an indefinite
    /// article directly before the head noun.</summary>
    private static bool CountNounLicensed(string bare, ILanguage lang, Vocab.Vocab? vocab, INgramOracle? oracle)
    {
        if (vocab is null || oracle is null) return false;
        string[] toks = bare.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the last word is checked. "salt lake" is licensed if the corpus has an indefinite
        // article directly before "lake".
        string head = toks is { Length: > 0 } ? toks[toks.Length - 1] : bare;
        if (!vocab.TryGetId(head.ToLowerInvariant(), out uint headId)) return false;
        var headTok = TokenId.From(headId, 0);
        foreach (var artRaw in lang.IndefiniteArticleSurfaces)
        {
            if (!vocab.TryGetId(artRaw, out uint artId)) continue;
            if (oracle.Bigram(TokenId.From(artId, 0), headTok) > 0UL) return true;
        }
        return false;
    }

    /// <summary>Capitalize a definite-article prefix so the phrase opens a sentence.</summary>
    internal static string SentenceInitialArticle(string surface, ILanguage lang)
    {
        string t = surface.Trim();
        if (t.Length == 0) return t;
        string art = lang.DefiniteArticle;
        if (art.Length == 0) return t;
        // The article must be followed by a space, so a word merely starting with the article's
        // letters is left alone.
        if (!t.StartsWith(art + " ", StringComparison.OrdinalIgnoreCase)) return t;
        string rest = t.Substring(art.Length + 1);
        // Only the article's first letter is raised. "the grand canyon" becomes "The grand
        // canyon".
        return char.ToUpperInvariant(art[0]) + (art.Length > 1 ? art.Substring(1) : string.Empty) + " " + rest;
    }

    internal static bool HasLeadingDefiniteArticle(string surface, ILanguage lang)
    {
        string art = lang.DefiniteArticle;
        if (art.Length == 0 || string.IsNullOrWhiteSpace(surface)) return false;
        string t = surface.Trim();
        // The test is case-insensitive and needs a space after the article.
        return t.StartsWith(art + " ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Singular agent-role head test aligned with the body IS-A ranking.</summary>
    internal static bool IsAgentRoleApposition(string apposition, ILanguage lang)
    {
        string core = lang.StripLeadingDeterminer(apposition.Trim());
        if (core.Length == 0) return false;
        var toks = core.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last token of the stripped apposition, lower-cased, is the head passed to the
        // agent-role test.
        string head = toks[toks.Length - 1].ToLowerInvariant();
        return SubstrateSubjectComposer.LooksLikeAgentRolePublic(head);
    }

    internal static bool LooksLikeNamedProperCompound(string subject)
    {
        var parts = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two or more tokens that all start with a capital letter count. "Red River" does and "Red
        // river" does not.
        return parts.Length >= 2 && parts.All(w => w.Length > 0 && char.IsUpper(w[0]));
    }

    internal static int AppendPossessionSentences(List<string> parts, IReadOnlyList<GrammarTriples.Record> standalone, string subjectRef, ILanguage lang)
    {
        // At most two possession sentences are written, and only objects scoring 5 or more
        // qualify.
        const int maxPossessions = 2, minScore = 5;
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        // The best-scoring objects come first, so numbered possessions such as "two rivers"
        // (10−2+20 = 28) beat plain ones such as "deep valleys" (8).
        foreach (var r in standalone
            .Where(r => (r.Relation == TripleRelation.Has || r.Relation == TripleRelation.With) && r.Obj is not null)
            .OrderByDescending(r => PossessionScore(r.Obj!.Surface, lang)))
        {
            if (added >= maxPossessions) break;
            var obj = r.Obj!.Surface.Trim();
            var words = obj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool singleMeronymHead = words.Length == 1 && lang.IsMeronymHeadNoun(words[0].ToLowerInvariant());
            // The object must have two to four words, unless it is a single meronym-head noun.
            if (!singleMeronymHead && (words.Length < 2 || words.Length > 4)) continue;
            if (words.Any(w => w.Contains('\''))) continue;
            // Objects with an apostrophe or a capitalized later word are skipped as names or
            // possessives.
            if (words.Skip(1).Any(w => w.Length > 0 && char.IsUpper(w[0]))) continue;
            if (PossessionScore(obj, lang) < minScore) continue;
            // The same set guards full objects and, under a "head:" prefix, last words. A second
            // possession with the same head word is therefore not stated.
            if (!done.Add(obj.ToLowerInvariant())) continue;
            string headW = words[words.Length - 1].ToLowerInvariant();
            if (done.Contains("head:" + headW)) continue;
            done.Add("head:" + headW);
            // The English verb "has" is fixed here, whatever the language.
            parts.Add(Capitalize(subjectRef + " has " + obj) + ".");
            added++;
        }
        return added;
    }

    internal static int AppendAttributeSentences(List<string> parts, IReadOnlyList<GrammarTriples.Record> standalone, string subjectRef, ILanguage lang, string subject, HashSet<string>? alreadyUsed = null, Vocab.Vocab? vocab = null, INgramOracle? oracle = null)
    {
        const int maxAttributes = 2;
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        // The copula agrees with the reference. An empty plural form falls back to the singular
        // present.
        string copula = lang.CopulaFor(past: false, plural: lang.TakesPluralAgreement(subjectRef));
        if (string.IsNullOrEmpty(copula)) copula = lang.CopulaFor(past: false);
        // cross-record evidence: an attribute the corpus asserts in many records is
        // a stronger claim about the subject than one it mentions once (evidence-count tie-break).
        var attrEvidence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counting how often each exact attribute surface occurs lets a repeated attribute win
        // ties on AttributeScore.
        foreach (var r in standalone)
            if (r.Relation == TripleRelation.Attr && r.Obj is not null)
            {
                string s = r.Obj.Surface.Trim();
                if (s.Length == 0) continue;
                attrEvidence[s] = attrEvidence.TryGetValue(s, out var n) ? n + 1 : 1;
            }
        foreach (var r in standalone
            .Where(r => r.Relation == TripleRelation.Attr && r.Obj is not null)
            .OrderByDescending(r => AttributeScore(r.Obj!.Surface, lang))
            .ThenByDescending(r => attrEvidence.TryGetValue(r.Obj!.Surface.Trim(), out var n) ? n : 0))
        {
            if (added >= maxAttributes) break;
            var obj = r.Obj!.Surface.Trim();
            if (obj.Length == 0) continue;
            // Surfaces already packed into the definition, and kind heads from
            // AppendSecondaryKindSentences, are skipped. The set ignores case.
            if (alreadyUsed is not null && alreadyUsed.Contains(obj.ToLowerInvariant())) continue;
            if (Brabevex.Engine.Compose.Fluency.TautologyGate.IsTautologicalPair(subject, obj, lang)) continue;
            if (AttributeScore(obj, lang) < 0) continue;
            // Reject an ungrounded "higher/lower/greater state|extent|degree" ranking claim.
            if (PredicateCompleteness.IsUngroundedRanking(obj, lang)) continue;
            // A single-word attribute the corpus uses directly before the subject's head
            // names a kind, not a state. Suppress it.
            if (NamesAKindOfTheSubject(obj, subject, lang, vocab, oracle)) continue;
            var objWords = obj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A lone word must be a premodifier candidate in the language. Multi-word attributes
            // skip this check.
            if (objWords.Length == 1 && !lang.IsPremodifierCandidate(objWords[0].ToLowerInvariant())) continue;
            if (!done.Add(obj.ToLowerInvariant())) continue;
            parts.Add(Capitalize($"{subjectRef} {copula} {obj}") + ".");
            added++;
        }
        return added;
    }

    private static int AppendSecondaryKindSentences(List<string> parts, IReadOnlyList<GrammarTriples.Record> standalone, string subjectRef, ILanguage lang, string subject, string leadApposition, HashSet<string> alreadyUsed)
    {
        // An apposition that is only a determiner gives no secondary-kind sentence.
        var leadBare = lang.StripLeadingDeterminer(leadApposition.Trim()).Trim();
        if (leadBare.Length == 0) return 0;
        var headCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Head frequencies here count every IsA complement, unfiltered, and are then used in
        // scoring below.
        foreach (var r in standalone.Where(r => r.Relation == TripleRelation.IsA && r.Obj is not null))
        {
            var h = lang.HeadWordOf(r.Obj!.Surface).Trim().ToLowerInvariant();
            if (h.Length == 0) continue;
            headCounts.TryGetValue(h, out var n); headCounts[h] = n + 1;
        }
        var candidates = new List<(string Surface, int Score, int Words, bool Indefinite)>();
        foreach (var r in standalone.Where(r => r.Relation == TripleRelation.IsA && r.Obj is not null))
        {
            var surf = r.Obj!.Surface.Trim();
            if (surf.Length == 0) continue;
            if (Brabevex.Engine.Compose.Fluency.TautologyGate.IsTautologicalPair(subject, surf, lang)) continue;
            string head = lang.HeadWordOf(surf).Trim().ToLowerInvariant();
            if (head.Length == 0) continue;
            // A second IS-A whose head is already in the body (the leading
            // appositive or an emitted attribute) restates that fact.
            if (alreadyUsed.Contains(head)) continue;
            // Exclude temporal-noun, partitive-noun, junk kind-label and meronym heads.
            if (lang.IsPartitiveNoun(head) || lang.IsTemporalNoun(head) || lang.IsJunkKindAppositionHead(head) || lang.IsMeronymHeadNoun(head)) continue;
            // A definite complement that is an ungrounded role is not a defining kind.
            if (r.ObjectDefinite && PredicateCompleteness.IsUngroundedRole(surf, lang)) continue;
            // Never restate the already-emitted definitional kind.
            if (KindIsRedundantRestatement(surf, leadBare, lang)) continue;
            int words = surf.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            if (words < 1 || words > 4) continue;
            // Scoring passes no category context, so only frequency, indefiniteness, length and
            // the soft prior count. A candidate scoring zero or less is dropped.
            int score = ScoreDefinitionalKindLead(r, head, words, headCounts, lang, null);
            if (score <= 0) continue;
            candidates.Add((surf, score, words, r.ObjectIndefinite));
        }
        // No IS-A kind left: fall back to single-word attributes that are not premodifiers.
        if (candidates.Count == 0)
        {
            foreach (var r in standalone.Where(r => r.Relation == TripleRelation.Attr && r.Obj is not null))
            {
                var surf = r.Obj!.Surface.Trim();
                if (surf.Length == 0) continue;
                var aw = surf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (aw.Length != 1) continue;
                string head = aw[0].ToLowerInvariant();
                if (alreadyUsed.Contains(head)) continue;
                if (lang.IsPremodifierCandidate(head) || lang.IsFunctionWord(head)) continue;
                if (Brabevex.Engine.Compose.Fluency.TautologyGate.IsTautologicalPair(subject, surf, lang)) continue;
                if (lang.IsJunkKindAppositionHead(head) || lang.IsMeronymHeadNoun(head)) continue;
                if (KindIsRedundantRestatement(head, leadBare, lang)) continue;
                int score = AttributeScore(surf, lang);
                if (score < 0) continue;
                // Words in the language's kind-anchor list get 8 extra points.
                if (lang.KindAnchorNouns.ContainsKey(head)) score += 8;
                // The fallback stores the lower-cased word, marked indefinite with one word, so
                // tie-breaks treat it like a short indefinite kind.
                candidates.Add((head, score, 1, true));
            }
        }
        if (candidates.Count == 0) return 0;
        // dedupe the same underlying kind so it surfaces once; keep distinct kinds.
        var distinct = new Dictionary<string, (string Surface, int Score, int Words, bool Indefinite)>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in candidates)
        {
            // Candidates that share a singular head collapse to one entry. The higher score wins,
            // and a tie is settled by PreferComplementSurface.
            string key = lang.SingularizeNoun(lang.HeadWordOf(c.Surface)).Trim().ToLowerInvariant();
            if (key.Length == 0) continue;
            if (!distinct.TryGetValue(key, out var prev) || c.Score > prev.Score || (c.Score == prev.Score && PreferComplementSurface(c.Surface, c.Words, c.Indefinite, prev.Surface, prev.Words, prev.Indefinite))) distinct[key] = c;
        }
        // The ranking is by score, then fewer words, then alphabetical order ignoring case, so the
        // result does not depend on record order.
        var ranked = distinct.Values.OrderByDescending(c => c.Score).ThenBy(c => c.Words).ThenBy(c => c.Surface, StringComparer.OrdinalIgnoreCase).ToList();
        var chosen = new List<string>();
        foreach (var c in ranked)
        {
            if (chosen.Count >= 2) break;
            // Skip a near-duplicate restatement ("a sort of lull" vs "a lull"):
            // a later kind whose content words are all already said in a chosen one.
            if (chosen.Any(s => KindIsRedundantRestatement(c.Surface, s, lang))) continue;
            // If the new kind strictly subsumes a chosen one, swap it in rather than
            // stacking a sub-kind below its generalization.
            bool replaced = false;
            // If a chosen kind restates the new candidate, for example chosen "lull" and candidate
            // "long lull", the more specific candidate takes its place.
            for (int k = 0; k < chosen.Count; k++)
            {
                if (!KindIsRedundantRestatement(chosen[k], c.Surface, lang)) continue;
                chosen[k] = c.Surface; replaced = true; break;
            }
            if (!replaced) chosen.Add(c.Surface);
        }
        if (chosen.Count == 0) return 0;
        foreach (var s in chosen)
        {
            // Chosen heads are added to the caller's set, so AppendAttributeSentences, which runs
            // next, skips an attribute equal to a kind stated here.
            var head = lang.HeadWordOf(s).Trim().ToLowerInvariant();
            if (head.Length > 0) alreadyUsed.Add(head);
        }
        string copulaUsed = lang.CopulaFor(past: false, plural: lang.TakesPluralAgreement(subjectRef));
        // With no copula for the reference, no sentence is written. The heads added above stay
        // recorded in the set.
        if (string.IsNullOrEmpty(copulaUsed)) return 0;
        var formatted = chosen.Select(c => FormatApposition(c, lang)).ToList();
        // Two kinds are joined with the coordinating conjunction, giving "Ref is also a X and a
        // Y." when the language supplies "also".
        string obj = formatted.Count >= 2 && !string.IsNullOrWhiteSpace(lang.CoordinatingConjunction)
            ? $"{formatted[0]} {lang.CoordinatingConjunction} {formatted[1]}"
            : formatted[0];
        string also = lang.ComparisonConnectives.Also;
        string clause = string.IsNullOrWhiteSpace(also)
            ? copulaUsed + " " + obj
            : $"{copulaUsed} {also} {obj}";
        parts.Add(Capitalize(subjectRef + " " + clause) + ".");
        return 1;
    }

    /// <summary>True when the candidate kind restates an already-said one: the same
    /// core, or the same head (or its head said in the other) with no more content words.</summary>
    internal static bool KindIsRedundantRestatement(string candidate, string already, ILanguage lang)
    {
        var cCore = lang.StripLeadingDeterminer(candidate.Trim()).Trim().ToLowerInvariant();
        var aCore = lang.StripLeadingDeterminer(already.Trim()).Trim().ToLowerInvariant();
        if (cCore.Length == 0 || aCore.Length == 0) return false;
        // Identical cores after stripping the determiner restate each other.
        if (string.Equals(cCore, aCore, StringComparison.Ordinal)) return true;
        string cHead = lang.SingularizeNoun(lang.HeadWordOf(cCore)).Trim().ToLowerInvariant();
        string aHead = lang.SingularizeNoun(lang.HeadWordOf(aCore)).Trim().ToLowerInvariant();
        if (cHead.Length == 0 || aHead.Length == 0) return false;
        bool sameHead = string.Equals(cHead, aHead, StringComparison.Ordinal);
        // The heads must match, or the candidate's head must appear as a word in the already-said
        // phrase. Otherwise the candidate is new.
        if (!sameHead && !PhraseSaysWord(aCore, cHead, lang)) return false;
        int cCont = KindContentTokenCount(cCore, lang);
        int aCont = KindContentTokenCount(aCore, lang);
        // A candidate with no more content words restates the other. "a sort of lull" against "a
        // lull" is redundant when HeadWordOf yields "lull" and "sort" counts as a taxonomic hedge,
        // since both then have one content word.
        return cCont <= aCont;
    }

    private static bool PhraseSaysWord(string phrase, string word, ILanguage lang)
    {
        foreach (var raw in phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (string.Equals(lang.SingularizeNoun(raw).Trim().ToLowerInvariant(), word, StringComparison.Ordinal)) return true;
        return false;
    }

    internal static int KindContentTokenCount(string bareKind, ILanguage lang)
    {
        int n = 0;
        foreach (var w in bareKind.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var tw = w.ToLowerInvariant();
            // Function words and taxonomic hedges do not count as content.
            if (tw.Length == 0 || lang.IsFunctionWord(tw) || lang.IsTaxonomicHedge(tw)) continue;
            n++;
        }
        return n;
    }

    /// <summary>Premodify a short definitional apposition with up to two single-word
    /// attributes of the defining sentence; the attributes used are reported back.</summary>
    private static string PackDefinitionalApposition(string apposition, IReadOnlyList<GrammarTriples.Record> standalone, ILanguage lang, string subject, Vocab.Vocab? vocab, INgramOracle? oracle, out HashSet<string> usedAttrSurfaces)
    {
        // The out set is always assigned, even on early returns, so callers can pass it on without
        // checking it.
        usedAttrSurfaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(apposition)) return apposition;
        string bare = lang.StripLeadingDeterminer(apposition.Trim());
        if (bare.Length == 0) return apposition;
        var bareTokens = bare.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only complements of one or two words are premodified, and any "of" chain below is kept
        // as it is.
        if (bareTokens.Length is < 1 or > 2) return apposition;
        // An of-chain complement keeps its own form.
        if (bareTokens.Any(w => string.Equals(w, "of", StringComparison.OrdinalIgnoreCase)))
            return apposition;
        var leadHead = bareTokens[bareTokens.Length - 1].ToLowerInvariant();
        var candidates = new List<(string Surface, int Band, int BigramCount)>();
        // Anchor premodifiers to the SAME definition sentence as the IS-A lead,
        // not document-wide attributes of unrelated entities.
        ulong? definingSentence = standalone
            .Where(r => r.Relation == TripleRelation.IsA && r.Obj is not null
                && string.Equals(lang.HeadWordOf(r.Obj!.Surface).Trim(), leadHead, StringComparison.OrdinalIgnoreCase))
            .Select(r => (ulong?)r.SentenceIdx)
            .FirstOrDefault();
        foreach (var r in standalone
            .Where(r => r.Relation == TripleRelation.Attr && r.Obj is not null)
            .Where(r => !definingSentence.HasValue || r.SentenceIdx == definingSentence.Value)
            .OrderByDescending(r => AttributeScore(r.Obj!.Surface, lang)))
        {
            var surf = r.Obj!.Surface.Trim();
            if (surf.Length == 0) continue;
            if (Brabevex.Engine.Compose.Fluency.TautologyGate.IsTautologicalPair(subject, surf, lang)) continue;
            if (AttributeScore(surf, lang) < 0) continue;
            var words = surf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 1) continue;
            string w = words[0].ToLowerInvariant();
            if (w == leadHead) continue;
            if (!lang.IsPremodifierCandidate(w)) continue;
            if (PredicateCompleteness.IsUngroundedRanking(w, lang)) continue;
            // Attributes without a morphology band from the language are placed in band 4.
            int band = lang.PremodifierMorphologyBand(w) ?? 4;
            // The third field holds the attribute's AttributeScore.
            candidates.Add((w, band, AttributeScore(surf, lang)));
        }
        var uniquePremods = candidates
            .GroupBy(p => p.Surface, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.BigramCount).First())
            .ToList();
        var chosen = OrderPremodifiers(uniquePremods, leadHead, lang, vocab, oracle)
            .Take(2)
            .ToList();
        foreach (var c in chosen) usedAttrSurfaces.Add(c.Surface);
        if (chosen.Count == 0) return apposition;
        // Up to two modifiers are comma-joined before the bare complement. The article then agrees
        // with the first modifier: "a lake" with "old" and "deep" may become "an old, deep lake".
        string modifiers = string.Join(", ", chosen.Select(p => p.Surface));
        string premodified = modifiers + " " + bare;
        string article = lang.IndefiniteArticle(chosen[0].Surface);
        return string.IsNullOrEmpty(article) ? premodified : article + " " + premodified;
    }

    /// <summary>Corpus-grounded modifier order: try permutations only for small
    /// candidate sets and score their bigram chains up to the head.</summary>
    private static List<(string Surface, int Band, int BigramCount)> OrderPremodifiers(
        List<(string Surface, int Band, int BigramCount)> candidates,
        string head,
        ILanguage lang,
        Vocab.Vocab? vocab,
        INgramOracle? oracle)
    {
        _ = lang;
        // Zero or one candidate needs no ordering.
        if (candidates.Count <= 1) return candidates;
        // With up to three candidates and a corpus, every ordering (at most six) is scored, and
        // the first ordering with the strictly highest score is kept.
        if (candidates.Count <= 3 && vocab is not null && oracle is not null)
        {
            var best = candidates;
            long bestScore = long.MinValue;
            foreach (var perm in Permute(candidates))
            {
                long score = ScorePremodChain(perm, head, vocab, oracle);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = perm;
                }
            }
            // Each position adds max(0, 8 − band), so with the default band 4 the best score is
            // already positive. The sort below therefore applies mainly when there is no corpus or
            // more than three candidates.
            if (bestScore > 0) return best;
        }
        // The fallback order is: lower band, then the bigram count with the head, then the third
        // field, then ordinal alphabetical order.
        return candidates
            .OrderBy(p => p.Band)
            .ThenByDescending(p => BigramCount(p.Surface, head, vocab, oracle))
            .ThenByDescending(p => p.BigramCount)
            .ThenBy(p => p.Surface, StringComparer.Ordinal)
            .ToList();
    }

    private static long ScorePremodChain(IReadOnlyList<(string Surface, int Band, int BigramCount)> ordered, string head, Vocab.Vocab vocab, INgramOracle oracle)
    {
        long score = 0;
        for (int i = 0; i < ordered.Count; i++)
        {
            string next = i + 1 < ordered.Count ? ordered[i + 1].Surface : head;
            // For ["old","deep"] before "lake", the score is 10×bigram(old,deep) + (8 − band of
            // old) + 10×bigram(deep,lake) + (8 − band of deep).
            score += BigramCount(ordered[i].Surface, next, vocab, oracle) * 10;
            score += Math.Max(0, 8 - ordered[i].Band);
        }
        return score;
    }

    private static long BigramCount(string a, string b, Vocab.Vocab? vocab, INgramOracle? oracle)
    {
        // A word missing from the vocabulary, or an absent corpus, counts as an unseen bigram.
        if (vocab is null || oracle is null) return 0;
        if (!vocab.TryGetId(a.ToLowerInvariant(), out uint aid)) return 0;
        if (!vocab.TryGetId(b.ToLowerInvariant(), out uint bid)) return 0;
        return (long)oracle.Bigram(TokenId.From(aid, 0), TokenId.From(bid, 0));
    }

    internal static IEnumerable<List<T>> Permute<T>(List<T> items)
    {
        // The empty list has exactly one permutation, itself, which ends the recursion.
        if (items.Count == 0)
        {
            yield return new List<T>();
            yield break;
        }
        // Permutations come out in index order, so [a,b,c] yields abc, acb, bac, bca, cab, cba. A
        // list of n items yields n! new lists.
        for (int i = 0; i < items.Count; i++)
        {
            var head = items[i];
            var rest = items.Where((_, j) => j != i).ToList();
            foreach (var tail in Permute(rest))
            {
                var perm = new List<T> { head };
                perm.AddRange(tail);
                yield return perm;
            }
        }
    }

    internal static int AttributeScore(string obj, ILanguage lang)
    {
        var words = obj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Empty attributes and attributes of more than three words score −1 and are filtered out
        // by every caller.
        if (words.Length < 1 || words.Length > 3) return -1;
        // A multi-word attribute that is all capitalized is a name, not a state.
        if (words.Length >= 2 && words.All(w => w.Length > 0 && char.IsUpper(w[0]))) return -1;
        int score = 10 - words.Length;
        string head = words[words.Length - 1].ToLowerInvariant();
        if (lang.Classify(head) == Tokens.OpClass.Adjective) score += 20;
        // "deep", lower-case and classed as an adjective, scores 10−1+20+10 = 39. "salt lake" with
        // a noun head scores 8.
        if (words.Length == 1 && words[0].Length > 0 && char.IsLower(words[0][0])) score += 10;
        // A head classed as determiner, preposition, conjunction or pronoun is rejected even after
        // the bonuses above.
        if (lang.Classify(head) is Tokens.OpClass.Det or Tokens.OpClass.Prep or Tokens.OpClass.Conj or Tokens.OpClass.Pron) return -1;
        return score;
    }

    private static int PossessionScore(string obj, ILanguage lang)
    {
        var words = obj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A lone meronym-head noun scores 9, which passes the threshold of 5.
        if (words.Length == 1 && lang.IsMeronymHeadNoun(words[0].ToLowerInvariant())) return 9;
        if (words.Length < 2 || words.Length > 4) return -1;
        int score = 10 - words.Length;
        // Here the first word is the one checked for a numeral, as digits or as a number word that
        // the language recognizes.
        string head = words[0].ToLowerInvariant();
        if (head.Length > 0 && head.All(char.IsDigit)) score += 20;
        else if (lang.NumberWordValue(head) is not null) score += 20;
        // A capitalized later word costs 30, so "the Red River" scores 7−30 = −23.
        if (words.Skip(1).Any(w => w.Length > 0 && char.IsUpper(w[0]))) score -= 30;
        return score;
    }

    internal static bool LooksLikePersonName(string subject, ILanguage lang)
    {
        var tokens = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        // Anything judged a non-person entity is never a person, which also covers multi-word
        // subjects ending in a common noun.
        if (IsNonPersonEntitySubject(subject, lang)) return false;
        if (tokens.Length >= 2 && tokens.All(w => w.Length > 0 && char.IsUpper(w[0])))
        {
            string tail = tokens[tokens.Length - 1].ToLowerInvariant();
            // An all-capitalized compound ending in a common noun is not a person.
            if (lang.Classify(tail) == Tokens.OpClass.CommonNoun) return false;
            return true;
        }
        string head = tokens[tokens.Length - 1].ToLowerInvariant();
        // A single word, or a mixed-case phrase, is a person only when its last word is classed as
        // a proper noun.
        return lang.Classify(head) == Tokens.OpClass.ProperNoun;
    }

    /// <summary>A subject with a word naming a non-person entity kind, or a multi-word
    /// subject ending in a common noun, is an entity, not a named person.</summary>
    private static bool IsNonPersonEntitySubject(string subject, ILanguage lang)
    {
        var tokens = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        foreach (var w in tokens)
            if (SubstrateSubjectComposer.IsNonPersonEntityKind(w.ToLowerInvariant())) return true;
        if (tokens.Length >= 2)
        {
            string head = tokens[tokens.Length - 1].ToLowerInvariant();
            // A multi-word subject whose last word is a common noun is an entity.
            if (lang.Classify(head) == Tokens.OpClass.CommonNoun) return true;
        }
        return false;
    }

    private static bool IsPatientAwardEpisode(string predicate, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return false;
        string pl = predicate.ToLowerInvariant();
        // The trigger words are matched as substrings, so "award" also catches "awarded" and
        // "awards".
        if (!(pl.Contains("award", StringComparison.Ordinal) || pl.Contains("presented", StringComparison.Ordinal)
              || pl.Contains("conferred", StringComparison.Ordinal) || pl.Contains(" given ", StringComparison.Ordinal)
              || pl.StartsWith("given ", StringComparison.Ordinal))) return false;
        // Any award-like predicate with a " to ", " for " or " unto " phrase counts as something
        // done to a recipient.
        if (pl.Contains(" to ", StringComparison.Ordinal) || pl.Contains(" for ", StringComparison.Ordinal)
            || pl.Contains(" unto ", StringComparison.Ordinal)) return true;
        var toks = pl.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool awardVerb = toks.Length >= 2 && toks[0] is "award" or "awards" or "confer" or "awarded"
            or "present" or "confers" or "awarding" or "presents" or "presented" or "conferred" or "presenting" or "conferring";
        if (awardVerb)
        {
            var raw = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An award verb directly followed by a capitalized word, as in "awarded Smith…", also
            // counts. The original casing is read here because pl is lower-cased.
            if (raw.Length >= 2 && raw[1].Length > 0 && char.IsUpper(raw[1][0])) return true;
        }
        return false;
    }

    internal static bool IsDegeneratePredicate(string predicate, ILanguage lang)
    {
        var tokens = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Empty and single-token predicates carry no claim.
        if (tokens.Length == 0) return true;
        if (tokens.Length == 1) return true;
        // A copula followed by one word, such as "is large", says too little to stand alone.
        if (tokens.Length == 2 && lang.IsCopulaForm(tokens[0])) return true;
        // A two-token predicate ending in a short function word, such as "fell in", is left
        // hanging.
        if (tokens.Length == 2 && lang.IsFunctionWord(tokens[1]) && tokens[1].Length < 4)
            return true;
        // A two-token predicate whose second word has at most five letters and is neither a noun
        // nor a verb is rejected, for example "grew fast" when "fast" is not classed as a noun.
        if (tokens.Length == 2 && !lang.IsFunctionWord(tokens[1]) && tokens[1].Length <= 5
            && lang.Classify(tokens[1].ToLowerInvariant()) is not (Tokens.OpClass.CommonNoun or Tokens.OpClass.Verb))
            return true;
        // Four or fewer tokens, with a first word of at most four letters and an "in" or "on"
        // anywhere, is rejected. "grew in Spain" fails here.
        if (tokens.Length <= 4 && tokens[0].Length <= 4
            && tokens.Any(t => t.Equals("in", StringComparison.OrdinalIgnoreCase) || t.Equals("on", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (HasEchoedContentToken(tokens, lang)) return true;
        if (HasInflectedContentEcho(tokens, lang)) return true;
        if (HasMonthWithoutYear(tokens, lang)) return true;
        if (HasBareNumericAdjunct(tokens)) return true;
        if (predicate.EndsWith("in the form", StringComparison.OrdinalIgnoreCase) || predicate.EndsWith("in the form.", StringComparison.OrdinalIgnoreCase)) return true;
        // Two or more "in the" phrases mark stacked locatives.
        int inTheCount = 0;
        for (int i = 0; i + 1 < tokens.Length; i++)
            if (tokens[i].Equals("in", StringComparison.OrdinalIgnoreCase) && tokens[i + 1].Equals("the", StringComparison.OrdinalIgnoreCase)) inTheCount++;
        if (inTheCount >= 2) return true;
        if (predicate.EndsWith("for instance", StringComparison.OrdinalIgnoreCase) || predicate.EndsWith("for example", StringComparison.OrdinalIgnoreCase)) return true;
        // Two adjacent all-digit tokens, such as "1900 1905", are rejected.
        for (int i = 0; i + 1 < tokens.Length; i++)
            if (tokens[i].Length > 0 && tokens[i].All(char.IsDigit) && tokens[i + 1].Length > 0 && tokens[i + 1].All(char.IsDigit)) return true;
        if (HasForTheInThe(tokens)) return true;
        if (HasInAndFromThe(tokens)) return true;
        int withCount = 0;
        foreach (var tk in tokens) if (tk.Equals("with", StringComparison.OrdinalIgnoreCase)) withCount++;
        if (withCount >= 2) return true;
        // A trailing participle that introduces a list ("consisting", "including", "comprising")
        // means the list was lost.
        if (tokens[tokens.Length - 1].Equals("consisting", StringComparison.OrdinalIgnoreCase) || tokens[tokens.Length - 1].Equals("including", StringComparison.OrdinalIgnoreCase) || tokens[tokens.Length - 1].Equals("comprising", StringComparison.OrdinalIgnoreCase)) return true;
        if (EndsWithPrepTheShortNoun(tokens, lang)) return true;
        // An ending of "from one", "from it" or "from them" leaves the source unresolved.
        if (tokens.Length >= 2 && tokens[tokens.Length - 2].Equals("from", StringComparison.OrdinalIgnoreCase)
            && (tokens[tokens.Length - 1].Equals("one", StringComparison.OrdinalIgnoreCase) || tokens[tokens.Length - 1].Equals("it", StringComparison.OrdinalIgnoreCase) || tokens[tokens.Length - 1].Equals("them", StringComparison.OrdinalIgnoreCase))) return true;
        if (HasPossessiveYearSurface(predicate)) return true;
        if (IsEtymologyOriginPredicate(predicate)) return true;
        if (predicate.Contains("specification", StringComparison.OrdinalIgnoreCase)
            && (predicate.Contains("defin", StringComparison.OrdinalIgnoreCase) || predicate.Contains("standard", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (IsVacuousAbstractPredicate(predicate)) return true;
        // The first token, with trailing punctuation trimmed, is tested as the verb.
        if (tokens.Length != 0 && IsBrokenFiniteVerbSurface(tokens[0].TrimEnd('.', ',', ';', ':'), lang)) return true;
        if (IsBareStasisPredicate(predicate, lang)) return true;
        // A short predicate with no preposition whose content, after the first token, is exactly
        // two short common nouns reads as a stray noun pair. "built dam walls" fails here if both
        // nouns are six letters or fewer.
        if (!HasAnyPreposition(tokens) && tokens.Length <= 5)
        {
            var content = new List<string>();
            for (int i = 1; i < tokens.Length; i++)
            {
                var w = tokens[i].TrimEnd('.', ',', ';', ':');
                if (w.Length == 0 || lang.IsFunctionWord(w) || lang.IsIndefiniteArticle(w) || lang.IsSecondaryDeterminer(w) || w.Equals("the", StringComparison.OrdinalIgnoreCase) || w.Equals("a", StringComparison.OrdinalIgnoreCase) || w.Equals("an", StringComparison.OrdinalIgnoreCase)) continue;
                content.Add(w);
            }
            if (content.Count == 2 && content[0].Length <= 6 && content[1].Length <= 6
                && !content[0].Any(char.IsDigit) && !content[1].Any(char.IsDigit)
                && lang.Classify(content[0].ToLowerInvariant()) == Tokens.OpClass.CommonNoun
                && lang.Classify(content[1].ToLowerInvariant()) == Tokens.OpClass.CommonNoun)
                return true;
        }
        if (IsThinFromTheClaim(tokens)) return true;
        // Long hyphenated tokens in a prepositional predicate of six or more tokens are rejected.
        if (tokens.Any(t => t.Contains('-', StringComparison.Ordinal) && t.Length > 4)
            && HasAnyPreposition(tokens)
            && tokens.Length >= 6)
            return true;
        // A predicate with no content keys says nothing the scorer could rank.
        if (ContentKeys(predicate, lang).Count == 0) return true;
        return false;
    }

    private static bool HasAnyPreposition(string[] tokens)
    {
        // Tokens are compared untrimmed, so "in," does not count as a preposition here.
        foreach (var t in tokens)
            if (t.Equals("in", StringComparison.OrdinalIgnoreCase) || t.Equals("on", StringComparison.OrdinalIgnoreCase)
                || t.Equals("at", StringComparison.OrdinalIgnoreCase) || t.Equals("from", StringComparison.OrdinalIgnoreCase)
                || t.Equals("with", StringComparison.OrdinalIgnoreCase) || t.Equals("for", StringComparison.OrdinalIgnoreCase)
                || t.Equals("of", StringComparison.OrdinalIgnoreCase) || t.Equals("to", StringComparison.OrdinalIgnoreCase)
                || t.Equals("during", StringComparison.OrdinalIgnoreCase) || t.Equals("upon", StringComparison.OrdinalIgnoreCase)
                || t.Equals("through", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool HasForTheInThe(string[] tokens)
    {
        bool sawFor = false, sawIn = false, sawWith = false;
        for (int i = 0; i + 1 < tokens.Length; i++)
        {
            if (!tokens[i + 1].Equals("the", StringComparison.OrdinalIgnoreCase)) continue;
            if (tokens[i].Equals("for", StringComparison.OrdinalIgnoreCase)) sawFor = true;
            if (tokens[i].Equals("in", StringComparison.OrdinalIgnoreCase)) sawIn = true;
            if (tokens[i].Equals("with", StringComparison.OrdinalIgnoreCase)) sawWith = true;
        }
        // At least two of "for the", "in the" and "with the" mark an overloaded predicate. Repeats
        // of the same one count once.
        int distinct = (sawFor ? 1 : 0) + (sawIn ? 1 : 0) + (sawWith ? 1 : 0);
        return distinct >= 2;
    }

    private static bool HasInAndFromThe(string[] tokens)
    {
        bool in_ = false, from = false;
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i].Equals("in", StringComparison.OrdinalIgnoreCase) || tokens[i].Equals("during", StringComparison.OrdinalIgnoreCase)) in_ = true;
            if (i + 1 < tokens.Length && tokens[i].Equals("from", StringComparison.OrdinalIgnoreCase) && tokens[i + 1].Equals("the", StringComparison.OrdinalIgnoreCase)) from = true;
        }
        // An "in" or "during" anywhere together with a "from the" anywhere trips this test.
        return in_ && from;
    }

    private static bool EndsWithPrepTheShortNoun(string[] tokens, ILanguage lang)
    {
        if (tokens.Length < 3) return false;
        string last = tokens[tokens.Length - 1].TrimEnd('.', ',', ';', ':');
        string the = tokens[tokens.Length - 2];
        string prep = tokens[tokens.Length - 3];
        if (!the.Equals("the", StringComparison.OrdinalIgnoreCase)) return false;
        // Only "with", "from" and "in" before "the" are checked.
        if (!prep.Equals("with", StringComparison.OrdinalIgnoreCase) && !prep.Equals("from", StringComparison.OrdinalIgnoreCase) && !prep.Equals("in", StringComparison.OrdinalIgnoreCase)) return false;
        if (last.Length > 12) return false;
        // The final noun must be a common noun of at most 12 characters, as in "... with the
        // pressure".
        if (lang.Classify(last.ToLowerInvariant()) != Tokens.OpClass.CommonNoun) return false;
        if (char.IsUpper(last[0]) && last.Length > 10) return false;
        return true;
    }

    private static bool IsThinFromTheClaim(string[] tokens)
    {
        for (int i = 0; i + 2 < tokens.Length; i++)
        {
            if (!tokens[i].Equals("from", StringComparison.OrdinalIgnoreCase)) continue;
            if (!tokens[i + 1].Equals("the", StringComparison.OrdinalIgnoreCase)) continue;
            // "from the" is thin only when exactly one word follows it at the very end: "came from
            // the north" trips this test, while "came from the north coast" does not.
            if (i + 2 == tokens.Length - 1) return true;
        }
        return false;
    }

    private static bool IsBareYear(string date)
    {
        var s = date.Trim();
        // Exactly four digits after trimming, so "1902" passes and "1902s" does not.
        return s.Length == 4 && s.All(char.IsDigit);
    }

    internal static bool HasBareNumericAdjunct(string[] tokens)
    {
        for (int i = 0; i + 1 < tokens.Length; i++)
            if ((tokens[i].Equals("at", StringComparison.OrdinalIgnoreCase) || tokens[i].Equals("in", StringComparison.OrdinalIgnoreCase))
                && tokens[i + 1].Length <= 3 && tokens[i + 1].All(char.IsDigit))
                return true;
        return false;
    }

    // A trailing "with/from the <short noun>" (e.g. "... from the pressure") is
    // stripped from the predicate rather than rejecting the whole claim.
    private static string StripTrailingAbstractPrepThe(string predicate, ILanguage lang)
    {
        var tokens = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // At least four tokens are required, so at least one token remains after the cut.
        if (tokens.Length < 4) return predicate;
        string last = tokens[tokens.Length - 1].TrimEnd('.', ',', ';', ':');
        string the = tokens[tokens.Length - 2];
        string prep = tokens[tokens.Length - 3];
        if (!the.Equals("the", StringComparison.OrdinalIgnoreCase)) return predicate;
        if (!prep.Equals("with", StringComparison.OrdinalIgnoreCase) && !prep.Equals("from", StringComparison.OrdinalIgnoreCase)) return predicate;
        // The last word must be all letters, after trimming punctuation, and at most 12
        // characters. Unlike EndsWithPrepTheShortNoun, "in" and the noun class are not checked.
        if (last.Length == 0 || last.Length > 12 || !last.All(char.IsLetter)) return predicate;
        // "grew stronger from the pressure" becomes "grew stronger".
        return string.Join(' ', tokens.Take(tokens.Length - 3)).TrimEnd();
    }

    private static bool IsAbstractPrepTheMod(string mod, ILanguage lang)
    {
        var toks = mod.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly three tokens are required, so a modifier with more material after the noun is
        // kept.
        if (toks.Length != 3) return false;
        if (!toks[0].Equals("with", StringComparison.OrdinalIgnoreCase) && !toks[0].Equals("from", StringComparison.OrdinalIgnoreCase)) return false;
        if (!toks[1].Equals("the", StringComparison.OrdinalIgnoreCase)) return false;
        string noun = toks[2].TrimEnd('.', ',', ';', ':');
        if (noun.Length == 0 || noun.Length > 12 || !noun.All(char.IsLetter)) return false;
        return true;
    }

    // "grain grows in spikes and grains in a spike" -> "grain grows in spikes":
    // drop the subject-restating conjunct clause.
    private static string StripRestatingConjunct(string predicate)
    {
        var tokens = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Predicates shorter than four tokens cannot carry a head plus a restating conjunct.
        if (tokens.Length < 4) return predicate;
        string head = tokens[0];
        // Crude English singular: the conjunct restates either the singular head or
        // its plural ("grain ... and grains in a spike"), so test both. Guarded for
        // length/-ss so already-singular heads are not eaten from the end.
        string headS = (head.Length > 3 && head.EndsWith('s') && !head.EndsWith("ss", StringComparison.Ordinal))
            ? head[..^1] : head;
        // For head "grain" the markers are " and grain " and " and grains ". For head "grains",
        // headS is "grain", so both forms are caught.
        string[] markers = { " and " + headS + " ", " and " + headS + "s ", " and " + head + " " };
        int cut = -1;
        foreach (var m in markers)
        {
            int i = predicate.IndexOf(m, StringComparison.OrdinalIgnoreCase);
            // The earliest marker after position 0 wins, and everything from it on is dropped.
            if (i > 0 && (cut < 0 || i < cut)) cut = i;
        }
        if (cut <= 0) return predicate;
        return predicate.Substring(0, cut).TrimEnd();
    }

    // A month named with no year ("fell in October") is not informative.
    internal static bool HasMonthWithoutYear(string[] tokens, ILanguage lang)
    {
        var monthsList = lang.MonthNamesFull;
        if (monthsList.Count == 0) return false;
        // Month names are compared untrimmed, so "October." with a period does not count as a
        // month here.
        var months = new HashSet<string>(monthsList.Select(m => m.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        bool hasMonth = false, hasYear = false;
        foreach (var t in tokens)
        {
            if (months.Contains(t)) hasMonth = true;
            // Any four-digit token counts as a year.
            if (t.Length == 4 && t.All(char.IsDigit)) hasYear = true;
        }
        return hasMonth && !hasYear;
    }

    // A predicate's score: content keys, length, years and runs of content words count
    // for it; stacked locative or "from" phrases and a late first sentence count against it.
    private static int ScorePredicate(string predicate, HashSet<string> keys, int sentenceIdx)
    {
        // Tracing "founded the museum in 1902" at sentence 3: keys {founded, museum, 1902} give
        // 75, length 26, year +20, and 2×(100−3) = 194, for a total of 315.
        int score = keys.Count * 25;
        score += Math.Min(predicate.Length, 100);
        int yearHits = 0;
        foreach (var tk in predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (tk.Length == 4 && tk.All(char.IsDigit)) { score += 20; yearHits++; }
        var predTokens = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int repeatedPairRun = 0, prevPairRun = 0;
        foreach (var t in predTokens)
        {
            // A run counts each token of four or more characters, containing a letter, that
            // follows another such token. "planted tall oak trees" scores one repeat, from "oak"?
            // No: only the pair "tall" and "trees" are separated, so it scores none.
            if (t.Length >= 4 && t.Any(char.IsLetter)) { prevPairRun++; if (prevPairRun >= 2) repeatedPairRun++; }
            else prevPairRun = 0;
        }
        score += repeatedPairRun * 15;
        // A year with two or fewer keys and no run of content words costs 45, so a bare dated
        // claim ranks low.
        if (yearHits > 0 && keys.Count <= 2 && repeatedPairRun == 0) score -= 45;
        int adjacentSpatialPreps = 0, consecutiveFrom = 0;
        foreach (var tk in predTokens)
        {
            if (tk.Equals("in", StringComparison.OrdinalIgnoreCase) || tk.Equals("on", StringComparison.OrdinalIgnoreCase) || tk.Equals("at", StringComparison.OrdinalIgnoreCase)) adjacentSpatialPreps++;
            if (tk.Equals("from", StringComparison.OrdinalIgnoreCase)) consecutiveFrom++;
        }
        // Every "in", "on" or "at" is counted. Three of them cost 80 points.
        if (adjacentSpatialPreps >= 2) score -= 40 * (adjacentSpatialPreps - 1);
        if (consecutiveFrom >= 2) score -= 50;

        // Early sentences are preferred. Sentence 0 adds 200, and sentence 100 or later adds
        // nothing.
        score += Math.Max(0, 100 - sentenceIdx) * 2;
        return score;
    }

    private static bool IsMassOrCommonSubject(string subject, ILanguage lang)
    {
        var words = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string head = words.Length > 0 ? words[words.Length - 1] : subject;
        // The classification uses the last word only.
        return lang.Classify(head.ToLowerInvariant()) == Tokens.OpClass.CommonNoun;
    }

    private static bool IsKeyRedundant(HashSet<string> keys, List<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)> selected)
    {
        // A candidate with no keys is always redundant, even against an empty selection.
        if (keys.Count == 0) return true;
        bool candRole = keys.Contains("role") || keys.Contains("roles");
        foreach (var s in selected)
        {
            int overlap = 0;
            foreach (var k in keys) if (s.Keys.Contains(k)) overlap++;
            // A candidate whose keys are all contained in a selected event is redundant.
            if (overlap == keys.Count) return true;
            int union = keys.Count + s.Keys.Count - overlap;
            // Otherwise, overlap of at least half the union is redundant. {a,b,c} against {b,c,d}
            // gives overlap 2 and union 4, so it is redundant.
            if (union > 0 && overlap * 2 >= union) return true;
            // Two "role" predicates are never both kept.
            if (candRole && (s.Keys.Contains("role") || s.Keys.Contains("roles"))) return true;
        }
        return false;
    }

    private static bool HasUniqueKeys(HashSet<string> self, HashSet<string> other)
    {
        foreach (var k in self)
            if (!other.Contains(k)) return true;
        return false;
    }

    internal static bool HasEchoedContentToken(string[] tokens, ILanguage lang)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in tokens)
        {
            if (raw.Length < 4 || lang.IsFunctionWord(raw)) continue;
            if (!raw.Any(char.IsLetter)) continue;
            // A repeated content token (four or more characters, with a letter, case-insensitive)
            // flags an echoing predicate.
            if (!seen.Add(raw)) return true;
        }
        return false;
    }

    internal static bool HasInflectedContentEcho(string[] tokens, ILanguage lang)
    {
        var stems = new List<string>();
        foreach (var raw in tokens)
        {
            var w = raw.Trim().ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            // Only all-letter words of six or more characters, with punctuation trimmed, are
            // compared.
            if (w.Length < 6 || lang.IsFunctionWord(w) || !w.All(char.IsLetter)) continue;
            stems.Add(w);
        }
        for (int i = 0; i < stems.Count; i++)
            for (int j = i + 1; j < stems.Count; j++)
            {
                var a = stems[i]; var b = stems[j];
                if (a.Length == b.Length) continue;
                var shorter = a.Length < b.Length ? a : b;
                var longer = a.Length < b.Length ? b : a;
                if (!longer.StartsWith(shorter, StringComparison.Ordinal)) continue;
                var tail = longer.Substring(shorter.Length);
                // A longer word that equals a shorter one plus an inflection ending is an echo,
                // for example "worker" and "workers".
                if (tail is "s" or "es" or "ed" or "ing" or "er" or "ers") return true;
            }
        return false;
    }

    private static string FormatDateSurface(string date, ILanguage lang)
    {
        var monthsList = lang.MonthNamesFull;
        if (monthsList.Count == 0) return date;
        var upper = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in monthsList) upper[m] = m;
        var parts = date.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
            if (upper.TryGetValue(parts[i], out var cap)) parts[i] = cap;
        return string.Join(' ', parts);
    }

    private static string StripSubject(string sentence, string reference)
    {
        // The match is a case-insensitive character prefix, and any spaces that follow it are
        // trimmed.
        if (sentence.StartsWith(reference, StringComparison.OrdinalIgnoreCase))
            return sentence.Substring(reference.Length).TrimStart();
        return sentence;
    }

    /// <summary>A lexical-verb event group is realizable only when its head passes every quality gate.</summary>
    internal static bool IsRealizableEventGroup(IReadOnlyList<Record> group, ILanguage lang, Vocab.Vocab? vocab)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(lang);
        if (group.Count == 0) return false;
        // The head is chosen exactly as in SelectEventHead, so that this gate judges the same
        // record that ComposeEvent will render.
        var head = group.FirstOrDefault(r => r.Relation is TripleRelation.Did or TripleRelation.DoesNot && !lang.IsCausalVerb(r.Verb))
            ?? group.FirstOrDefault(r => r.Relation is TripleRelation.Did or TripleRelation.DoesNot);
        // A group without a Did or DoesNot record is realizable here, and ComposeEvent renders it
        // from its modifiers.
        if (head is null) return true;
        // An absent vocabulary is replaced by an empty one for the claim-quality check.
        var corpusVocab = vocab ?? new Vocab.Vocab();
        if (head.Relation == TripleRelation.Did && head.Obj is not null)
        {
            // A negative object quality rejects the group.
            if (Compare.ClaimQuality.RecordObjQuality(head, corpusVocab, lang) < 0) return false;
            if (ObjectOpensWithNonPrefix(head.Obj.Surface)) return false;
        }
        if (HasUnrealizedLimitingCue(head, lang)) return false;
        // Multi-item coordinated objects the composer never realizes ("X brought A, B and C") — reject, never guess.
        if (head.Relation == TripleRelation.Did && head.Obj?.Surface is { Length: > 0 } didSurfC && CountCoordinatingAnds(didSurfC) >= 2) return false;
        if (IsEtymologyAsOriginClaim(head, lang)) return false;
        if (IsStandardDefinitionClaim(head) || GroupLooksLikeStandardDefinition(group, head)) return false;
        if (IsThinQuantifiedSingletonObject(head, lang)) return false;
        // No possessive-year surface in the head or any record of the group.
        if (HasPossessiveYearSurface(head.ModifiersJoined) || (head.Obj is not null && HasPossessiveYearSurface(head.Obj.Surface))) return false;
        // Every record in the group is checked for a possessive-year surface, the head included.
        foreach (var extra in group)
            if (HasPossessiveYearSurface(extra.ModifiersJoined) || (extra.Obj is not null && HasPossessiveYearSurface(extra.Obj.Surface))) return false;
        if (IsVacuousOrMangledAbstractClaim(head, lang)) return false;
        if (PredicateCompleteness.IsIncompleteModifier(head.ModifiersJoined, lang)) return false;
        if (head.Obj is not null && PredicateCompleteness.IsIncompleteRealizedClaim(head.Obj.Surface, lang)) return false;
        if (head.Obj is not null || !string.IsNullOrWhiteSpace(head.ModifiersJoined))
        {
            // The verb, object and modifiers are joined into a rough clause preview, and the
            // completeness gate checks the claim as a whole.
            var preview = (head.Verb + " " + head.Obj?.Surface + " " + head.ModifiersJoined).Trim();
            if (PredicateCompleteness.IsIncompleteRealizedClaim(preview, lang)) return false;
        }
        if (IsBrokenVerbLemma(head.Verb, lang)) return false;
        if (IsBareStasisObjectClaim(head, lang)) return false;
        if (IsSelfCompoundObjectClaim(head, lang)) return false;
        if (IsBareFindInLocation(head, group, lang)) return false;
        if (IsFreezeOfAbstractPhenomenon(head, lang)) return false;
        return true;
    }

    /// <summary>True when the object carries the subject's head word as a modifier or
    /// inside a longer compound word.</summary>
    internal static bool IsSelfCompoundObjectClaim(GrammarTriples.Record head, ILanguage lang)
    {
        if (head.Obj is null) return false;
        string subjHead = lang.HeadWordOf(head.Subj.Surface).Trim().ToLowerInvariant();
        // The subject's head word, lower-cased, is looked for inside the object surface.
        return ObjectContainsSubjectAsModifier(head.Obj.Surface, subjHead);
    }

    /// <summary>True when the part of <paramref name="predicate"/> after its first
    /// content word carries the subject's head word as a modifier.</summary>
    internal static bool IsSelfCompoundPredicate(string predicate, string subjectRef, ILanguage lang)
    {
        string subjHead = lang.HeadWordOf(subjectRef).Trim().ToLowerInvariant();
        // A head of fewer than three letters is not searched for, since it would match too many
        // words.
        if (subjHead.Length < 3) return false;
        var toks = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (toks.Length < 3) return false;
        int verbIdx = -1;
        for (int i = 0; i < toks.Length; i++)
        {
            string w = toks[i].TrimEnd('.', ',', ';', ':').ToLowerInvariant();
            // Articles, function words and the subject head itself are skipped to find the first
            // content word, which is taken as the verb.
            if (w.Length == 0 || w is "the" or "a" or "an" || lang.IsFunctionWord(w) || string.Equals(w, subjHead, StringComparison.Ordinal))
                continue;
            verbIdx = i;
            break;
        }
        if (verbIdx < 0 || verbIdx + 1 >= toks.Length) return false;
        string objPart = string.Join(' ', toks.Skip(verbIdx + 1));
        // With subject head "lake", "feeds the lakeside town" trips this test, because "lakeside"
        // contains "lake" and is longer.
        return ObjectContainsSubjectAsModifier(objPart, subjHead);
    }

    private static bool ObjectContainsSubjectAsModifier(string objectSurface, string subjHead)
    {
        if (string.IsNullOrWhiteSpace(objectSurface) || subjHead.Length < 3) return false;
        var words = objectSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        for (int i = 0; i < words.Length; i++)
        {
            string w = words[i].Trim().ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            // The subject head as any word except the last is a modifier, as in "lake water". As
            // the last word it is the object itself and is allowed.
            if (i < words.Length - 1 && string.Equals(w, subjHead, StringComparison.Ordinal)) return true;
            // A longer word that contains the head, such as "lakeside", also counts.
            if (w.Length > subjHead.Length && w.Contains(subjHead, StringComparison.Ordinal)
                && !string.Equals(w, subjHead, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>A FIND record with no direct object but with modifiers or a location
    /// fact in its group is not realizable.</summary>
    internal static bool IsBareFindInLocation(GrammarTriples.Record head, IReadOnlyList<Record> group, ILanguage lang)
    {
        string verb = head.Verb.Trim().ToLowerInvariant();
        if (verb is not ("find" or "finds" or "found" or "finding")) return false;
        bool hasDirectObject = head.Obj?.Surface is { Length: > 0 };
        // A find with a direct object passes this test.
        if (hasDirectObject) return false;
        bool locFree = head.ModifiersJoined.Length > 0;
        foreach (var r in group)
            if (r.Relation == TripleRelation.AtLoc) { locFree = true; break; }
        // Without an object, any head modifiers, or any AtLoc record in the group, mark a bare
        // location claim.
        return locFree;
    }

    /// <summary>A "freeze" verb whose object head is an abstract effect, phenomenon,
    /// process or behavior is not realizable.</summary>
    internal static bool IsFreezeOfAbstractPhenomenon(GrammarTriples.Record head, ILanguage lang)
    {
        string verb = head.Verb.Trim().ToLowerInvariant();
        bool freeze = verb is "freeze" or "freezes" or "froze" or "frozen" or "freezing";
        if (!freeze) return false;
        if (head.Obj is null) return false;
        string obj = lang.HeadWordOf(head.Obj.Surface).Trim().ToLowerInvariant();
        // Only these object heads, after lower-casing, count as abstract.
        return obj is "effect" or "phenomenon" or "phenomena" or "process"
            || obj is "behavior" or "behaviour";
    }

    /// <summary>A stasis verb ("keep", "hold") with a short object and modifiers that
    /// carry no preposition is a bare stasis claim.</summary>
    internal static bool IsBareStasisObjectClaim(GrammarTriples.Record head, ILanguage lang)
    {
        if (head.Obj is null) return false;
        if (!IsStasisVerb(head.Verb)) return false;
        string obj = (head.Obj.Surface + " " + head.ModifiersJoined).Trim();
        if (obj.Length == 0) return false;
        var toks = obj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An object plus modifiers of more than three tokens is not bare. For example, "kept the
        // record" trips this test, while "kept the record for years" does not.
        if (toks.Length is > 3 or 0) return false;
        foreach (var t in toks)
        {
            switch (t.TrimEnd('.', ',', ';', ':').ToLowerInvariant())
            {
                case "in" or "on" or "of" or "at" or "by" or "to" or "from" or "with"
                    or "into" or "onto" or "over" or "for" or "through" or "without" or "under" or "within":
                    return false;
            }
        }
        return true;
    }

    /// <summary>Bare stasis predicate: a stasis verb followed by one to three tokens,
    /// none of them a preposition.</summary>
    internal static bool IsBareStasisPredicate(string predicate, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return false;
        var toks = predicate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The predicate must have the stasis verb plus one to three tokens.
        if (toks.Length is < 2 or > 4) return false;
        if (!IsStasisVerb(toks[0].TrimEnd('.', ',', ';', ':'))) return false;
        for (int i = 1; i < toks.Length; i++)
        {
            switch (toks[i].TrimEnd('.', ',', ';', ':').ToLowerInvariant())
            {
                case "in" or "on" or "of" or "at" or "by" or "to" or "from" or "with"
                    or "into" or "onto" or "over" or "for" or "through" or "without" or "under" or "within":
                    return false;
            }
        }
        return true;
    }

    private static bool IsStasisVerb(string verb)
    {
        string v = verb.Trim().ToLowerInvariant();
        return v is "keep" or "kept" or "hold" or "held" or "keeps" or "holds" or "retain" or "retains" or "retained";
    }

    /// <summary>Detect a broken verb lemma as the event head.</summary>
    internal static bool IsBrokenVerbLemma(string verb, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(verb)) return true;
        string v = verb.Trim().ToLowerInvariant();
        // A copula surface counts as a valid verb head.
        if (lang.IsCopulaForm(v)) return false; // already normalized host copula surface
        if (lang.Classify(v) == Tokens.OpClass.Verb) return false;
        // A verb with a third-person "-s" (four to eight letters, not "-ss") is valid when its
        // stem is a known verb.
        if (v.Length is >= 4 and <= 8 && v.EndsWith('s') && !v.EndsWith("ss", StringComparison.Ordinal)
            && lang.Classify(v[..^1]) == Tokens.OpClass.Verb)
            return false;
        // Likewise, an "-es" form of five to eight letters with a known stem is valid.
        if (v.Length is >= 5 and <= 8 && v.EndsWith("es", StringComparison.Ordinal)
            && lang.Classify(v[..^2]) == Tokens.OpClass.Verb)
            return false;
        // A short unknown word with no known "-s" or "-es" verb form is taken as broken.
        if (v.Length is >= 3 and <= 6 && lang.Classify(v) == Tokens.OpClass.Unknown
            && lang.Classify(v + "s") != Tokens.OpClass.Verb && lang.Classify(v + "es") != Tokens.OpClass.Verb)
            return true;
        return IsBrokenFiniteVerbSurface(v, lang);
    }

    /// <summary>A 4–8 letter surface ending in "s" (not "ss") that is neither a verb,
    /// a copula form, nor the "s"/"es" form of a known verb, and is itself unknown,
    /// is a broken finite verb.</summary>
    internal static bool IsBrokenFiniteVerbSurface(string lead, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(lead)) return false;
        string v = lead.Trim().ToLowerInvariant();
        // Surfaces outside four to eight letters are not judged here.
        if (v.Length is < 4 or > 8) return false;
        if (!v.EndsWith('s') || v.EndsWith("ss", StringComparison.Ordinal)) return false;
        if (lang.IsCopulaForm(v)) return false;
        if (lang.Classify(v) == Tokens.OpClass.Verb) return false;
        if (lang.Classify(v[..^1]) == Tokens.OpClass.Verb) return false;
        if (v.EndsWith("es", StringComparison.Ordinal) && v.Length >= 5
            && lang.Classify(v[..^2]) == Tokens.OpClass.Verb) return false;
        // Only a surface the language classes as Unknown is broken. One classed as a noun or
        // adjective is not.
        return lang.Classify(v) == Tokens.OpClass.Unknown;
    }

    private static bool HasGroundingPreposition(string lower)
        => lower.Contains(" of ", StringComparison.Ordinal) || lower.Contains(" on ", StringComparison.Ordinal)
           || lower.Contains(" upon ", StringComparison.Ordinal) || lower.Contains(" from ", StringComparison.Ordinal)
           || lower.Contains(" for ", StringComparison.Ordinal);

    private static bool TokenIs(string lower, string token)
    {
        int start = 0;
        while (start <= lower.Length - token.Length)
        {
            int idx = lower.IndexOf(token, start, StringComparison.Ordinal);
            if (idx < 0) return false;
            // A match counts only as a whole word. "effects" does not match "effect", but
            // "side-effect" does, because the hyphen is a boundary.
            bool boundaryBefore = idx == 0 || !char.IsLetterOrDigit(lower[idx - 1]);
            int after = idx + token.Length;
            bool boundaryAfter = after >= lower.Length || !char.IsLetterOrDigit(lower[after]);
            if (boundaryBefore && boundaryAfter) return true;
            // The search moves on by one character after a match inside a longer word.
            start = idx + 1;
        }
        return false;
    }

    /// <summary>A head record whose object and modifiers are vacuous: a temperature
    /// range without figures, a role "in the field" without "field of", or an
    /// abstract behavior/effect/manner head without a grounding preposition.</summary>
    internal static bool IsVacuousOrMangledAbstractClaim(GrammarTriples.Record head, ILanguage lang)
    {
        string objSurface = (head.Obj?.Surface + " " + head.ModifiersJoined).Trim();
        if (objSurface.Length == 0) return false;
        string lower = objSurface.ToLowerInvariant();

        if (lower.Contains("temperature", StringComparison.Ordinal) || lower.Contains("temperatures", StringComparison.Ordinal))
        {
            if (lower.Contains("range", StringComparison.Ordinal) || lower.Contains("ranges", StringComparison.Ordinal))
            {
                bool hasDigit = false;
                // Digits are searched per token, so "ranges from 10 to 20" keeps the claim.
                foreach (var tk in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (tk.Any(char.IsDigit)) { hasDigit = true; break; }
                if (!hasDigit) return true;
            }
        }
        if (lower.Contains("role", StringComparison.Ordinal) || lower.Contains("roles", StringComparison.Ordinal))
        {
            if (lower.Contains("within the field", StringComparison.Ordinal) || lower.Contains("in the field", StringComparison.Ordinal))
            {
                // A role "in the field" passes only if "field of " names the field.
                if (!lower.Contains("field of ", StringComparison.Ordinal)) return true;
            }
        }
        if (head.Obj is not null)
        {
            string headNoun = lang.HeadWordOf(head.Obj.Surface).Trim().ToLowerInvariant();
            if (headNoun is "behavior" or "behaviour" or "manner" or "nature" or "impact" or "effect" or "fashion" or "impacts" or "effects" or "way" or "consequence" or "consequences")
            {
                // An abstract head such as "effect" or "way" needs "of", "on", "upon", "from" or
                // "for" to ground it.
                if (!HasGroundingPreposition(lower)) return true;
            }
        }
        return false;
    }

    /// <summary>A defining head whose group refers to a specification or standard
    /// defines by reference, with no discriminating predicate.</summary>
    internal static bool GroupLooksLikeStandardDefinition(IReadOnlyList<GrammarTriples.Record> group, GrammarTriples.Record head)
    {
        string verb = head.Verb.Trim().ToLowerInvariant();
        string mod = head.ModifiersJoined.Trim().ToLowerInvariant();
        // A defining verb, or "defined" in the modifiers, is required before the group is
        // searched.
        bool definingVerb = verb is "define" or "defines" or "defined" || verb.Contains("defin", StringComparison.Ordinal)
            || mod.Contains("defined", StringComparison.Ordinal);
        if (!definingVerb) return false;
        foreach (var r in group)
        {
            // Every record of the group is searched, whatever its relation.
            string surf = (r.Obj?.Surface + " " + r.ModifiersJoined).ToLowerInvariant();
            // The precedence is: "specification", or "standard mean", or both "standard" and
            // "ocean".
            if (surf.Contains("specification", StringComparison.Ordinal) || surf.Contains("standard mean", StringComparison.Ordinal)
                || surf.Contains("standard", StringComparison.Ordinal) && surf.Contains("ocean", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>Etymology-as-origin: "X originates from [the] French" is a
    /// historical filiation, not an event of the subject.</summary>
    internal static bool IsEtymologyAsOriginClaim(GrammarTriples.Record head, ILanguage lang)
    {
        // A head with neither object nor modifiers is not judged here.
        if (head.Obj is null && string.IsNullOrWhiteSpace(head.ModifiersJoined)) return false;
        string verb = head.Verb.Trim().ToLowerInvariant();
        bool origin = lang.IsHistoricalOriginVerb(verb)
            || verb is "originate" or "originates" or "originated" or "come" or "came" or "stem" or "comes" or "stems"
                   or "derive" or "derives" or "derived" or "stemmed";
        if (!origin) return false;
        string preview = (head.Obj?.Surface + " " + head.ModifiersJoined);
        // The rebuilt "verb from …" text is judged by IsEtymologyOriginPredicate. Non-ASCII text
        // or "proto-" always trips that test, and other forms need the origin wording it lists.
        return IsEtymologyOriginPredicate($"{verb} from {preview}");
    }

    /// <summary>Vacuous abstract predicate: a temperature range without figures, a
    /// "usual behavior" template, an ungrounded impact/effect/consequence, or a role
    /// "in the field" without "field of".</summary>
    internal static bool IsVacuousAbstractPredicate(string predicate)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return false;
        string lower = predicate.ToLowerInvariant();
        if (lower.Contains("temperature", StringComparison.Ordinal) || lower.Contains("temperatures", StringComparison.Ordinal))
        {
            if (lower.Contains("range", StringComparison.Ordinal) || lower.Contains("ranges", StringComparison.Ordinal))
            {
                if (!lower.Any(char.IsDigit)) return true;
            }
        }
        if (lower.Contains("usual behavior", StringComparison.Ordinal) || lower.Contains("usual behaviour", StringComparison.Ordinal)
            || lower.Contains("typical behavior", StringComparison.Ordinal) || lower.Contains("typical behaviour", StringComparison.Ordinal)
            || lower.Contains("normal behavior", StringComparison.Ordinal))
            return true;
        if (lower.Contains("impact", StringComparison.Ordinal) || lower.Contains(" consequence", StringComparison.Ordinal)
            || lower.Contains(" consequences", StringComparison.Ordinal) || TokenIs(lower, "effect")
            || TokenIs(lower, "effects") || TokenIs(lower, "impacts") || TokenIs(lower, "impact"))
        {
            if (!HasGroundingPreposition(lower)) return true;
        }
        if (lower.Contains("role", StringComparison.Ordinal) || lower.Contains("roles", StringComparison.Ordinal))
        {
            if (lower.Contains("within the field", StringComparison.Ordinal) || lower.Contains("in the field", StringComparison.Ordinal))
            {
                if (!lower.Contains("field of ", StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    /// <summary>An origin claim: any non-ASCII character, a "proto-" form, or an
    /// origin verb followed by "the" and a gentilic/language adjective
    /// (-ish/-ese/-ian/-ic) before a short word.</summary>
    internal static bool IsEtymologyOriginPredicate(string predicate)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return false;
        // Any character above code 127 marks a foreign word form.
        if (predicate.Any(c => c > 127)) return true; // any non-ASCII form
        string lower = predicate.ToLowerInvariant();
        // PROTO-* reconstructed forms.
        if (lower.Contains("proto-", StringComparison.Ordinal)) return true;
        if (!(lower.Contains("originat", StringComparison.Ordinal) || lower.Contains(" derive", StringComparison.Ordinal) || lower.Contains("derives", StringComparison.Ordinal)
            || lower.Contains("derived", StringComparison.Ordinal) || lower.Contains(" comes from", StringComparison.Ordinal)
            || lower.Contains(" came from", StringComparison.Ordinal) || lower.StartsWith("comes from", StringComparison.Ordinal)
            || lower.StartsWith("came from", StringComparison.Ordinal) || lower.StartsWith("originat", StringComparison.Ordinal)))
            return false;
        // Pipes and commas split as well, so joined modifier lists are read word by word.
        var toks = lower.Split(new[] { ' ', '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 2 < toks.Length; i++)
        {
            if (!toks[i].Equals("the", StringComparison.Ordinal)) continue;
            string w = toks[i + 1];
            if (w.Length < 4) continue;
            // "derived from the spanish word" trips this test: "spanish" ends in "ish" and "word"
            // has at most eight letters.
            if ((w.EndsWith("ish", StringComparison.Ordinal) || w.EndsWith("ese", StringComparison.Ordinal)
                 || w.EndsWith("ian", StringComparison.Ordinal) || w.EndsWith("ic", StringComparison.Ordinal))
                && toks[i + 2].Length <= 8)
                return true;
        }
        return false;
    }


    /// <summary>standard-definition claim.</summary>
    internal static bool IsStandardDefinitionClaim(GrammarTriples.Record head)
    {
        string verb = head.Verb.Trim().ToLowerInvariant();
        bool definingVerb = verb is "define" or "defines" or "defined" || verb.Contains("defin", StringComparison.Ordinal);
        if (!definingVerb) return false;
        string surf = (head.Obj?.Surface + " " + head.ModifiersJoined).ToLowerInvariant();
        // Unlike GroupLooksLikeStandardDefinition, only the head's object and modifiers are
        // searched, not the rest of the group.
        return surf.Contains("specification", StringComparison.Ordinal) || surf.Contains("standard mean", StringComparison.Ordinal)
               || surf.Contains("standard", StringComparison.Ordinal) && surf.Contains("ocean", StringComparison.Ordinal);
    }

    internal static bool IsThinQuantifiedSingletonObject(GrammarTriples.Record head, ILanguage lang)
    {
        // Only Has and Did records are checked.
        if (head.Relation is not (TripleRelation.Has or TripleRelation.Did)) return false;
        if (head.Obj is null) return false;
        var toks = head.Obj.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (toks.Length is < 2 or > 3) return false;
        bool hasQuantifier = false;
        var contentTokens = new List<string>();
        foreach (var t in toks)
        {
            var w = t.Trim().ToLowerInvariant();
            switch (w)
            {
                case "one" or "two" or "any" or "three" or "every" or "some" or "many" or "each" or "several":
                    hasQuantifier = true; break;
                case "a" or "an" or "the":
                    break;
                default:
                    // Articles, indefinite surfaces and secondary determiners are not content.
                    if (!lang.IsIndefiniteArticle(w) && !lang.IsSecondaryDeterminer(w)) contentTokens.Add(w);
                    break;
            }
        }
        // A quantifier plus exactly one content word of at most ten letters is thin. "several
        // rooms" trips this test, while "one large room" has two content words and does not.
        if (!hasQuantifier || contentTokens.Count != 1) return false;
        return contentTokens[0].Length <= 10;
    }

    /// <summary>Possessive-year phrase: "in 1970's year" and similar possessive or
    /// plural forms before "year" are ungrammatical and rejected.</summary>
    internal static bool HasPossessiveYearSurface(string surface)
    {
        if (string.IsNullOrWhiteSpace(surface)) return false;
        var toks = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < toks.Length; i++)
        {
            var t = toks[i];
            var w = toks[i + 1].TrimEnd('.', ',', ';', ':');
            if (i + 2 < toks.Length)
            {
                string prev = t, decade = toks[i + 1];
                var disc = toks[i + 2].TrimEnd('.', ',', ';', ':');
                if ((prev.Equals("in", StringComparison.OrdinalIgnoreCase) || prev.Equals("during", StringComparison.OrdinalIgnoreCase) || prev.Equals("on", StringComparison.OrdinalIgnoreCase))
                    && disc.Equals("year", StringComparison.OrdinalIgnoreCase))
                {
                    // "in 1970's year" trips this test: "1970's" has an apostrophe, the next word
                    // is "year", and no plain four-digit token appears. "years" in the middle slot
                    // is exempt.
                    if (decade.Contains('\'') || (decade.Length > 2 && decade.EndsWith('s') && !decade.Equals("years", StringComparison.OrdinalIgnoreCase)))
                    {
                        bool hasBareYear = false;
                        foreach (var x in toks)
                            if (x.Length == 4 && x.All(char.IsDigit)) { hasBareYear = true; break; }
                        if (!hasBareYear) return true;
                    }
                }
            }
            // Any token with an apostrophe, or of more than two characters ending in "s", directly
            // before "year" trips the test even when a plain year is present.
            if (t.Contains('\'') || (t.Length > 2 && t.EndsWith('s')))
                if (w.Equals("year", StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        return false;
    }

    /// <summary>Peer sibling coordination: a second Did record with the same verb and a
    /// distinct object is a peer. Exactly one compatible peer is coordinated; none or
    /// several yield nothing.</summary>
    internal static IReadOnlyList<string> CoordinateDidObjects(GrammarTriples.Record head, IReadOnlyList<GrammarTriples.Record> group, ILanguage lang, Vocab.Vocab? vocab)
    {
        ArgumentNullException.ThrowIfNull(head); ArgumentNullException.ThrowIfNull(group); ArgumentNullException.ThrowIfNull(lang);
        // Only Did heads coordinate. Any other head gets no peer.
        if (head.Relation != TripleRelation.Did) return Array.Empty<string>();
        // An empty vocabulary is used for peer quality when none is given.
        var corpusVocab = vocab ?? new Vocab.Vocab();
        var peers = new List<(GrammarTriples.Record R, string Obj)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string headObj = head.Obj?.Surface ?? string.Empty;
        foreach (var r in group)
        {
            if (ReferenceEquals(r, head) || r.Relation != TripleRelation.Did) continue;
            if (!string.Equals(r.Verb, head.Verb, StringComparison.OrdinalIgnoreCase)) continue;
            var obj = r.Obj?.Surface;
            if (obj is not { Length: > 0 }) continue;
            // A peer already contained in the head's object would repeat it.
            if (headObj.Length > 0 && headObj.Contains(obj, StringComparison.OrdinalIgnoreCase)) continue; // already inside the primary
            if (!seen.Add(obj)) continue;
            // A peer must not BEGIN with the head verb: the peer is a genuine object, not a verb.
            var firstTok = obj.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            if (firstTok.StartsWith(head.Verb, StringComparison.OrdinalIgnoreCase) || head.Verb.StartsWith(firstTok, StringComparison.OrdinalIgnoreCase)) continue;
            if (Compare.ClaimQuality.RecordObjQuality(r, corpusVocab, lang) < 0) continue;
            if (ObjectOpensWithNonPrefix(obj)) continue;
            peers.Add((r, obj));
        }
        // Exactly one peer is coordinated. With two or more, it is unclear which one belongs, so
        // none is used.
        if (peers.Count != 1) return Array.Empty<string>();
        string peerObj = peers[0].Obj;
        if (head.Obj is not null && !AreCompatibleObjectHeads(head.Obj.Surface, peerObj, lang))
            return Array.Empty<string>();
        // The peer receives a determiner from SubstrateSentenceComposer.DetermineObject.
        return new[] { SubstrateSentenceComposer.DetermineObject(peerObj, lang) };
    }

    internal static bool ObjectOpensWithNonPrefix(string surface)
    {
        var toks = surface.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (toks.Length == 0) return false;
        var head = toks[0];
        // Only words starting with "non" that are five or more characters long count, so "none"
        // passes.
        return head.StartsWith("non", StringComparison.OrdinalIgnoreCase) && head.Length >= 5;
    }

    internal static int CountCoordinatingAnds(string surface)
    {
        int n = 0;
        foreach (var w in surface.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (w.Equals("and", StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    internal static bool AreCompatibleObjectHeads(string a, string b, ILanguage lang)
    {
        var ha = lang.HeadWordOf(a).Trim().ToLowerInvariant();
        var hb = lang.HeadWordOf(b).Trim().ToLowerInvariant();
        if (ha.Length == 0 || hb.Length == 0) return false;
        int wa = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        int wb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // A one-word object with a head of at most eight letters does not pair with a multi-word
        // one. "maps" with "large murals" is incompatible, while "paintings" with "large murals"
        // is compatible.
        if (wa == 1 && ha.Length <= 8 && wb >= 2 || wb == 1 && hb.Length <= 8 && wa >= 2) return false;
        return true;
    }

    /// <summary>True when the head's modifiers or object carry a negation (an "n't"
    /// form or one of the language's negation markers) the event would not realize.</summary>
    internal static bool HasUnrealizedLimitingCue(GrammarTriples.Record head, ILanguage lang)
    {
        var cues = new[] { head.ModifiersJoined, head.Obj?.Surface ?? string.Empty };
        var negationMarkers = lang.NegationMarkers;
        foreach (var cue in cues)
        {
            if (string.IsNullOrWhiteSpace(cue)) continue;
            // Pipes, commas and semicolons also split words, since modifiers may be joined with
            // them.
            foreach (var raw in cue.Split(new[] { ' ', '|', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw.Trim().ToLowerInvariant();
                // Any contracted negation ending in "n't" marks a negation that the event would
                // lose.
                if (w.EndsWith("n't", StringComparison.Ordinal)) return true;
                foreach (var neg in negationMarkers)
                {
                    if (string.Equals(w, neg, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
        }
        return false;
    }

    /// <summary>The event head: the first lexical-verb record whose verb is not
    /// causal, else the first lexical-verb record.</summary>
    private static Record? SelectEventHead(List<GrammarTriples.Record> group, ILanguage lang)
    {
        // A causal verb is used as head only when the group has no other Did or DoesNot record.
        var head = group.FirstOrDefault(r => r.Relation is TripleRelation.Did or TripleRelation.DoesNot && !lang.IsCausalVerb(r.Verb))
            ?? group.FirstOrDefault(r => r.Relation is TripleRelation.Did or TripleRelation.DoesNot);
        return head;
    }

    public static Record? SelectEventHeadFor(IReadOnlyList<GrammarTriples.Record> group, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(group); ArgumentNullException.ThrowIfNull(lang);
        // The input is copied into a list because SelectEventHead takes a List.
        return SelectEventHead(group.ToList(), lang);
    }

    public static string? ComposeEventFor(InducedConstituentGrammar grammar, IReadOnlyList<GrammarTriples.Record> group, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(grammar); ArgumentNullException.ThrowIfNull(group); ArgumentNullException.ThrowIfNull(lang);
        // With an empty reference and no tense override, the clause carries no subject name.
        return ComposeEvent(grammar, group.ToList(), lang, null, string.Empty, null);
    }

    public static (IReadOnlyList<string> Keys, int Count) ContentKeysFor(string predicate, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(predicate); ArgumentNullException.ThrowIfNull(lang);
        var keys = ContentKeys(predicate, lang);
        // Keys are sorted case-insensitively so that callers get a stable listing.
        return (keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(), keys.Count);
    }

    public static int ScorePredicateFor(string predicate, int sentenceIdx, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(predicate); ArgumentNullException.ThrowIfNull(lang);
        return ScorePredicate(predicate, ContentKeys(predicate, lang), sentenceIdx);
    }

    public static string? DominantTenseFor(Substrate.GrammarTriples.Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The tense is returned as its enum name.
        return DominantTense(Partition(store.Records).Events)?.ToString() ?? "null";
    }

    public static bool IsKeyRedundantFor(string candidate, IReadOnlyList<string> selectedPredicates, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(candidate); ArgumentNullException.ThrowIfNull(selectedPredicates); ArgumentNullException.ThrowIfNull(lang);
        var keys = ContentKeys(candidate, lang);
        var s = new List<(string, HashSet<string>, int, int)>();
        // Score and sentence fields are zero, because only the keys matter for redundancy.
        foreach (var p in selectedPredicates) s.Add((p, ContentKeys(p, lang), 0, 0));
        return IsKeyRedundant(keys, s);
    }

    private static List<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)> SelectScoredEvents(List<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)> scored)
    {
        var selected = new List<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)>();
        int top = 0;
        // Events are ranked by score, with ties going to the earlier sentence.
        foreach (var s in scored.OrderByDescending(x => x.Score).ThenBy(x => x.FirstSent))
        {
            if (selected.Count >= MaxEventsPerDocument) break;
            // Redundancy is checked before the first pick, so an event with no keys can never be
            // selected, even first.
            if (IsKeyRedundant(s.Keys, selected)) continue;
            if (selected.Count == 0) { top = s.Score; selected.Add(s); continue; }
            // The ratio bar applies only when the top score is positive. With a zero or negative
            // top score, every non-redundant event is kept up to the cap.
            if (top > 0 && s.Score < top * MinBodyScoreRatio) continue;
            selected.Add(s);
        }
        return selected;
    }

    public static IReadOnlyList<string> SelectEventsFor(IReadOnlyList<(string Predicate, int Score, int FirstSent)> inputs, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(inputs); ArgumentNullException.ThrowIfNull(lang);
        var scored = new List<(string Predicate, HashSet<string> Keys, int Score, int FirstSent)>();
        foreach (var i in inputs) scored.Add((i.Predicate, ContentKeys(i.Predicate, lang), i.Score, i.FirstSent));
        var sel = SelectScoredEvents(scored);
        if (sel.Count == 0) return new List<string>();
        var result = new List<string> { sel[0].Predicate };
        // The top event stays first and the rest are ordered by sentence, as in BuildSentences
        // without an apposition lead.
        foreach (var e in sel.Skip(1).OrderBy(e => e.FirstSent)) result.Add(e.Predicate);
        return result;
    }

    public static string StripSubjectFor(string sentence, string reference)
    {
        ArgumentNullException.ThrowIfNull(sentence); ArgumentNullException.ThrowIfNull(reference);
        return StripSubject(sentence, reference);
    }

    public static string StripLeadingRelativePronounFor(string predicate, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(predicate); ArgumentNullException.ThrowIfNull(lang);
        return StripLeadingRelativePronoun(predicate, lang);
    }

    public static string StripRestatingConjunctFor(string predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        return StripRestatingConjunct(predicate);
    }

    public static string StripTrailingAbstractPrepTheFor(string predicate, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(predicate); ArgumentNullException.ThrowIfNull(lang);
        return StripTrailingAbstractPrepThe(predicate, lang);
    }

    public static string NormalizeFor(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        return Normalize(s);
    }

    public static string StripPredicateCascadeFor(string sentence, string reference, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(sentence); ArgumentNullException.ThrowIfNull(reference); ArgumentNullException.ThrowIfNull(lang);
        // The strips run in the same order as in BuildSentences: subject, relative pronoun,
        // restating conjunct, then trailing "with/from the <noun>".
        return StripTrailingAbstractPrepThe(StripRestatingConjunct(StripLeadingRelativePronoun(StripSubject(sentence, reference), lang)), lang);
    }

    // One event statement from a record group: the event head renders through
    // the induced clause grammar, then attached modifiers (locations, years,
    // obliques). Null when the head is not renderable — a partial event is never printed.
    private static string? ComposeEvent(InducedConstituentGrammar grammar, List<GrammarTriples.Record> group, ILanguage lang, Func<string, bool>? vocabContains, string reference, FactTense? tenseOverride, Vocab.Vocab? vocab = null, Substrate.INgramOracle? oracle = null)
    {
        var head = SelectEventHead(group, lang);
        string statement;
        if (head is not null)
        {
            // The head record alone is rendered through the induced grammar, and a null result
            // drops the whole event.
            var composed = SubstrateSentenceComposer.ComposeSentence(grammar, head, lang, reference, vocabContains, contextPresent: false, tenseOverride, vocab: vocab, oracle: oracle);
            if (composed is null) return null;
            statement = composed;
        }
        else
        {
            // Without a verb head the group's modifiers form the predicate itself.
            var attr = group[0].ModifiersJoined;
            // A modifier-only group needs real content. A blank value, or one that is only a
            // linking copula, yields nothing.
            if (string.IsNullOrWhiteSpace(attr) || lang.IsLinkingCopula(attr)) return null;
            // The first non-active voice in the group decides. An all-active group (or one whose
            // FirstOrDefault default compares equal to Active) prints the modifiers directly after
            // the reference; otherwise the past copula is inserted.
            statement = group.Select(r => r.CueVoice).FirstOrDefault(v => v != ClauseVoice.Active) == ClauseVoice.Active
                ? $"{reference} {attr}"
                : $"{reference} {lang.CopulaFor(past: true)} {attr}";
        }
        // carried starts with the lower-cased clause, and each adjunct is appended to it, so Add
        // can skip any adjunct whose content the clause already states.
        var attach = (carried: new System.Text.StringBuilder(statement.ToLowerInvariant()), adjuncts: new List<string>());
        // Head modifiers attach after the clause, except a pure "with/from the <noun>".
        if (head?.ModifiersJoined is { Length: > 0 } headMods)
            foreach (var m in headMods.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!IsAbstractPrepTheMod(m, lang)) { Add(m, m, ref attach); }
        // Oblique facts attach only when their cue is compatible with the head verb.
        // Location/time/oblique roles only — structural roles stay out.
        string headCueLower = head?.Verb.Trim().ToLowerInvariant() ?? string.Empty;
        foreach (var r in group)
        {
            // With a verb head, each oblique must pass the cue test. Modifier-only groups accept
            // every record.
            if (head is not null && !ObliqueCueCompatible(headCueLower, r, lang)) continue;
            switch (r.Relation)
            {
                case TripleRelation.AtLoc:
                {
                    var to = r.Obj?.Surface;
                    if (string.IsNullOrWhiteSpace(to)) break; // empty-location records exist
                    // Locations take the locative preposition and a definite determiner. The raw
                    // location text is the key that Add checks for repeats.
                    Add(Preposition(r.Relation, lang) + " " + Determined(to!, lang, vocab, oracle), to!, ref attach);
                    break;
                }
                // Only four-digit years attach as time adjuncts. Other date forms are not added.
                case TripleRelation.When when r.Obj?.Surface is { Length: > 0 } whenSurf && IsBareYear(whenSurf):
                    Add(Preposition(r.Relation, lang) + " " + whenSurf, whenSurf, ref attach);
                    break;
                // Topical, source, instrumental, adversative, purposive and goal adjuncts, definite.
                case TripleRelation.About or TripleRelation.From or TripleRelation.With or TripleRelation.Against or TripleRelation.For or TripleRelation.To
                    when r.Obj?.Surface is { } oblSurf && !string.IsNullOrWhiteSpace(oblSurf):
                    Add(Preposition(r.Relation, lang) + " " + Determined(oblSurf, lang, vocab, oracle), oblSurf, ref attach);
                    break;
            }
        }
        // A causal record's own subject, when it differs from the head's, attaches with the causal connective.
        foreach (var r in group)
        {
            // Causal records attach their own subject, joined by the language's causal connective.
            if (r.Relation != TripleRelation.Did || !lang.IsCausalVerb(r.Verb)) continue;
            var surf = r.Subj.Surface;
            if (string.IsNullOrWhiteSpace(surf)) continue;
            // A causal subject equal to the head's subject is already the clause subject and is
            // skipped.
            if (head is not null && string.Equals(surf, head.Subj.Surface, StringComparison.OrdinalIgnoreCase)) continue;
            Add(lang.CausalObliqueConnective + " " + Determined(surf, lang, vocab, oracle), surf, ref attach);
        }
        // A single compatible peer object is coordinated with the head's.
        if (head is not null && head.Relation == TripleRelation.Did)
        {
            var peers = CoordinateDidObjects(head, group, lang, vocab);
            // The peer is appended to the clause after carried was built, so its words do not
            // block later adjuncts.
            if (peers.Count == 1) statement = $"{statement} {lang.CoordinatingConjunction} {peers[0]}";
        }
        // Cap attaches at TWO modifiers per event: over-collection of oblique facts
        // drowns the realized claim.
        if (attach.adjuncts.Count > 2) attach.adjuncts = attach.adjuncts.Take(2).ToList();
        return attach.adjuncts.Count == 0 ? statement : statement + " " + string.Join(" ", attach.adjuncts);
    }

    /// <summary>One record group's identity: article and sentence; null for standalone facts.</summary>
    private static string? EventKey(GrammarTriples.Record record)
        => record.Relation is TripleRelation.IsA or TripleRelation.Attr or TripleRelation.Has ? null
            : $"{record.ArticleId}:{record.SentenceIdx}";

    /// <summary>An oblique record attaches only when a content word of its cue matches
    /// the head verb (equal, prefix or lemma); records without a cue and
    /// non-oblique relations stay compatible.</summary>
    private static bool ObliqueCueCompatible(string headCue, GrammarTriples.Record oblique, ILanguage lang)
    {
        // With no head verb, every record is compatible.
        if (headCue.Length == 0) return true;
        switch (oblique.Relation)
        {
            // Non-oblique relations always pass this check.
            case TripleRelation.IsA: case TripleRelation.Attr: case TripleRelation.Has: case TripleRelation.Did: case TripleRelation.DoesNot:
                return true;
        }
        string cue = oblique.ModifiersJoined.Trim();
        // An oblique with no cue text attaches freely.
        if (cue.Length == 0) return true;
        foreach (var raw in cue.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string w = raw.Trim().ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            if (w.Length == 0 || lang.IsFunctionWord(w) || lang.IsCopulaForm(w)) continue;
            if (string.Equals(w, headCue, StringComparison.OrdinalIgnoreCase)) return true;
            // A prefix in either direction counts, so head "carve" accepts cue "carved".
            if (w.StartsWith(headCue, StringComparison.OrdinalIgnoreCase)
                || headCue.StartsWith(w, StringComparison.OrdinalIgnoreCase)) return true;
            // The language's verb lemmatizer is also tried, to accept irregular forms of the head
            // verb.
            var lemma = lang.LemmatizeVerb(w, _ => false);
            if (lemma is not null && string.Equals(lemma, headCue, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Relation to the language's surface preposition, looked up by relation key.
    /// Conjunction is NEVER a preposition.</summary>
    private static string Preposition(TripleRelation relation, ILanguage lang) => relation switch
    {
        TripleRelation.For => lang.PrepositionForRelationKey("for"),
        TripleRelation.With => lang.PrepositionForRelationKey("with"),
        TripleRelation.About => lang.PrepositionForRelationKey("about"),
        TripleRelation.From => lang.PrepositionForRelationKey("from"),
        TripleRelation.Against => lang.PrepositionForRelationKey("against"),
        TripleRelation.To => lang.PrepositionForRelationKey("to"),
        TripleRelation.AtLoc => lang.PrepositionForRelationKey("locative"),
        TripleRelation.When => lang.PrepositionForRelationKey("temporal"),
        _ => lang.PrepositionForRelationKey("locative")
    };

    /// <summary>Determine a surface for the adjunct slot with the definite determiner.</summary>
    private static string Determined(string surface, ILanguage lang, Vocab.Vocab? vocab = null, Substrate.INgramOracle? oracle = null)
        => SubstrateSentenceComposer.DetermineDefinite(surface, lang, vocab, oracle);

    /// <summary>
    /// IsA ranks 0, Attr 1, Has 2 and everything else 3. The rank orders standalone clauses and
    /// places all events last in ComposeEvents.
    /// </summary>
    private static int RelationRank(TripleRelation relation) => relation switch
    {
        TripleRelation.IsA => 0,
        TripleRelation.Attr => 1,
        TripleRelation.Has => 2,
        _ => 3
    };

    // Last word of a multi-word subject as the later reference.
    private static string ShortReference(string subject)
    {
        var parts = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Grand Canyon" gives "Canyon", and a one-word subject is returned as it is.
        return parts.Length > 1 ? parts[parts.Length - 1] : subject;
    }

    /// <summary>Referent surface in sentence-initial position: pronouns stay; otherwise capitalize.</summary>
    private static string SurfaceReference(string reference, ILanguage lang)
    {
        if (string.IsNullOrEmpty(reference)) return reference;
        // A reference the language classes as a pronoun is returned unchanged. Any other
        // lower-case reference gets a capital first letter.
        if (lang.Classify(reference) == Tokens.OpClass.Pron) return reference;
        if (char.IsLower(reference[0]))
        {
            char c = char.ToUpperInvariant(reference[0]);
            return c + reference.Substring(1);
        }
        return reference;
    }

    /// <summary>
    /// Only the first character changes, and an empty string stays empty.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    /// <summary>
    /// Identity for duplicate checks: trimmed and lower-cased, with inner spacing and punctuation
    /// kept.
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToLowerInvariant();

    // Append an adjunct phrase unless the statement already carries its content.
    private static void Add(string phrase, string contentKey, ref (StringBuilder carried, List<string> adjuncts) a)
    {
        if (string.IsNullOrWhiteSpace(phrase)) return;
        // If the clause "built the dam in the valley" is already carried, an AtLoc record with
        // object "valley" adds nothing. The check is a case-insensitive substring test.
        if (a.carried.ToString().Contains(contentKey, StringComparison.OrdinalIgnoreCase)) return;
        a.adjuncts.Add(phrase.Trim());
        // The lower-cased phrase is appended so that later adjuncts repeating it are skipped too.
        a.carried.Append(' ').Append(phrase.ToLowerInvariant());
    }
}
