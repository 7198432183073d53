/*
 * Rewrites a document's dependency triples so that third-person and relative pronouns carry the
 * names they refer to, and variant spellings of one name collapse to one form. Mentions are taken
 * from each sentence and clustered across the whole document by Coref. The clusters then feed
 * three lookups: a pronoun table keyed by sentence, form and object position; an alias map from
 * the longer variants of a name to its shortest; and per-sentence surname diversions. Rewrite
 * passes each sentence's triples through these lookups, and CanonicalizeName folds names that
 * match a multi-word person topic into the topic.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar.DependencyParser;

internal static class DocumentCoref
{
    /// <summary>
    /// Returns one triple list per input sentence, in input order. The sentence index s ties each
    /// sentence's mentions, pronoun entries and surname diversion together, so the index used for
    /// extraction must match the index used in Rewrite.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<DepTriple>> Resolve(
        IReadOnlyList<(DependencyParse Parse, IReadOnlyList<DepTriple> Triples)> sentences,
        ILanguage lang, Vocab.Vocab vocab, CompoundStore compounds, string topicSurface)
    {
        var perSentence = new List<IReadOnlyList<CorefMention>>(sentences.Count);
        for (var s = 0; s < sentences.Count; s++)
            perSentence.Add(DependencyCorefMentions.Extract(new DependencyTree(sentences[s].Parse), s, vocab, lang));

        var clusters = Coref.ResolveFromMentions(perSentence, lang, vocab, compounds, topicSurface);

        var resolution = BuildResolution(clusters);
        // A cluster named under more than one surface names one entity: its shortest alias speaks for the rest,
        // rewritten together with the pronouns below.
        var nameAliases = BuildNameAliases(clusters, topicSurface, lang);
        // This is null when no diversion can apply to any sentence; every sentence is then
        // rewritten without one.
        var surnameDivert = BuildSurnameDiverts(sentences, clusters, topicSurface, lang);
        var result = new List<IReadOnlyList<DepTriple>>(sentences.Count);
        // A triple whose pronoun finds no referent is dropped, so a result list can be shorter
        // than its input. A pronoun that splits into several names can make the list longer.
        for (var s = 0; s < sentences.Count; s++)
            result.Add(Rewrite(s, sentences[s].Triples, resolution, nameAliases, lang, topicSurface,
                surnameDivert is null ? null : surnameDivert[s]));
        return result;
    }

    // Per sentence whose gendered pronouns agree on a gender other than the topic's: the one named person of that
    // gender who shares the topic's surname, so that a bare surname in that sentence means that person.
    private static string?[]? BuildSurnameDiverts(
        IReadOnlyList<(DependencyParse Parse, IReadOnlyList<DepTriple> Triples)> sentences,
        IReadOnlyList<CorefCluster> clusters, string topicSurface, ILanguage lang)
    {
        // Diversion only applies to a person-shaped topic: two or more words, none of them a
        // function word, which is the same test CanonicalizeName uses.
        var topicParts = topicSurface.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (topicParts.Length < 2) return null;
        foreach (var p in topicParts) if (lang.Classify(p).IsFunction()) return null;
        var topicLast = topicParts[^1];

        // Candidates are full names from other clusters that end in the topic's surname. The
        // topic's own gender comes from the first topic cluster found.
        var personCandidates = new List<(string Name, Gender Gender)>();
        var topicGender = Gender.Unknown;
        foreach (var c in clusters)
        {
            if (IsTopicCluster(c, topicSurface, lang)) { if (topicGender == Gender.Unknown) topicGender = c.Gender; continue; }
            foreach (var m in c.Mentions)
            {
                if (m.Kind != MentionKind.Nominal || m.Surface.Length == 0) continue;
                var name = m.Surface.ToLowerInvariant();
                var nameParts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (nameParts.Length < 2 || nameParts[^1] != topicLast) continue;
                // A name that CanonicalizeName would fold into the topic (same first and last
                // word) is the topic under another spelling, not a second person.
                if (CanonicalizeName(name, topicSurface, lang) != name) continue;
                // A cluster without a definite gender falls back to the bundled lexicon's gender
                // for the name's first word.
                var gender = c.Gender is Gender.Masculine or Gender.Feminine ? c.Gender : Lexicon.Lexicon.Bundled.GenderOf(nameParts[0]);
                if (gender is not (Gender.Masculine or Gender.Feminine)) continue;
                // Only the first qualifying mention of each cluster is considered, and a name
                // already listed from another cluster is not added twice.
                if (personCandidates.Any(p => p.Name == name)) break;
                personCandidates.Add((name, gender));
                break;
            }
        }
        if (personCandidates.Count == 0) return null;

        // The same lexicon fallback applies to the topic, using its first word.
        if (topicGender is not (Gender.Masculine or Gender.Feminine)) topicGender = Lexicon.Lexicon.Bundled.GenderOf(topicParts[0]);
        if (topicGender is not (Gender.Masculine or Gender.Feminine)) return null;

        // sentences carrying any name that is NOT a surname-only mention can't be decided here.
        var nameSentences = new HashSet<(int Sent, Gender Gender)>();
        foreach (var c in clusters)
            foreach (var m in c.Mentions)
            {
                if (m.Kind != MentionKind.Nominal || m.Surface.Length == 0) continue;
                var ns = m.Surface.ToLowerInvariant();
                if (ns == topicLast) continue;
                // Every gendered nominal mention except the bare surname counts here, including
                // the topic's own full name. A sentence that names someone of the pronoun's gender
                // is therefore left to ordinary resolution.
                var nsg = c.Gender is Gender.Masculine or Gender.Feminine ? c.Gender : Lexicon.Lexicon.Bundled.GenderOf(ns.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]);
                if (nsg is Gender.Masculine or Gender.Feminine) nameSentences.Add((m.SentenceIdx, nsg));
            }

        var result = new string?[sentences.Count];
        for (var i = 0; i < sentences.Count; i++)
        {
            // the gendered pronouns must agree on one gender, other than the topic's.
            var pronounGender = Gender.Unknown; var conflict = false;
            // Worked case: topic "ann lee" is feminine and candidate "tom lee" is masculine. A
            // sentence with "he" and no masculine name gets "tom lee", so its bare "lee" becomes
            // "tom lee" instead of the topic.
            foreach (var tok in sentences[i].Parse.Tokens)
            {
                var g = lang.PronounGenderOf(tok);
                if (g is not (Gender.Masculine or Gender.Feminine)) continue;
                if (pronounGender == Gender.Unknown) pronounGender = g;
                else if (pronounGender != g) { conflict = true; break; }
            }
            // Two candidates of the pronoun's gender leave the sentence undiverted, as does any
            // clash between pronouns.
            if (conflict || pronounGender == Gender.Unknown || pronounGender == topicGender
                || nameSentences.Contains((i, pronounGender))) continue;
            string? hit = null; var ambiguous = false;
            foreach (var p in personCandidates)
                if (p.Gender == pronounGender)
                {
                    if (hit is null) hit = p.Name; else { ambiguous = true; break; }
                }
            if (!ambiguous && hit is not null) result[i] = hit;
        }
        return result;
    }

    private static IReadOnlyDictionary<string, string> BuildNameAliases(
        IReadOnlyList<CorefCluster> clusters, string topicSurface, ILanguage lang)
    {
        var alias = new Dictionary<string, string>();
        var ambiguous = new HashSet<string>();
        var topicNamed = new HashSet<string>();   // the chosen names, never themselves rewritten
        foreach (var c in clusters)
        {
            if (IsTopicCluster(c, topicSurface, lang)) continue;
            var variants = new List<string>();
            foreach (var m in c.Mentions)
            {
                // Only mentions that carry a NameSurface count as names, but it is their
                // lowercased Surface that is compared and mapped.
                if (m.Kind != MentionKind.Nominal || string.IsNullOrEmpty(m.NameSurface)) continue;
                var v = m.Surface.ToLowerInvariant();
                if (v.Length > 0 && !variants.Contains(v)) variants.Add(v);
            }
            // A cluster with a single distinct variant has nothing to alias.
            if (variants.Count < 2) continue;
            // shortest (fewest words, then fewest characters, then alphabetical) names it
            var shared = variants.OrderBy(v => v.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length)
                                 .ThenBy(v => v.Length).ThenBy(v => v, StringComparer.Ordinal).First();
            // Example: with variants "ann lee", "lee" and "dr lee", "lee" wins on word count, and
            // the other two map to it.
            topicNamed.Add(shared);
            foreach (var v in variants)
            {
                if (v == shared) continue;
                // A variant that different clusters map to different shared names is ambiguous and
                // is removed afterwards, so it stays as written.
                if (alias.TryGetValue(v, out var prior)) { if (prior != shared) ambiguous.Add(v); }
                else alias[v] = shared;
            }
        }
        foreach (var v in ambiguous) alias.Remove(v);
        // Removing every chosen name as a key keeps the map one step deep: no shared name is
        // itself rewritten to another.
        foreach (var t in topicNamed) alias.Remove(t);
        return alias;
    }

    private static bool IsTopicCluster(CorefCluster cluster, string topicSurface, ILanguage lang)
    {
        // The trimming and lowercasing match CanonicalizeName, so this comparison agrees with what
        // rewriting produces.
        var topic = topicSurface.Trim().ToLowerInvariant();
        if (topic.Length == 0) return false;
        foreach (var m in cluster.Mentions)
            if (m.Kind == MentionKind.Nominal && m.Surface.Length != 0)
            {
                var s = m.Surface.ToLowerInvariant();
                // With topic "ann lee", a cluster holding "lee" or "ann b lee" counts as the topic
                // even without the full name.
                if (s == topic || CanonicalizeName(s, topicSurface, lang) != s) return true; // surface extension also counts
            }
        return false;
    }

    // cluster → (sentence, form) pronoun mentions → referent name(s); "X and Y" splits into both names.
    // A form in a sentence no cluster pronominalised is explicitly UNRESOLVED (ResolveSlot → null).
    private static Dictionary<Key, IReadOnlyList<string>> BuildResolution(IReadOnlyList<CorefCluster> clusters)
    {
        var table = new Dictionary<Key, IReadOnlyList<string>>();
        foreach (var c in clusters)
        {
            // Every pronoun in a cluster resolves to the cluster's first nominal name. A cluster
            // with no nominal mention resolves nothing.
            var names = ClusterNames(c);
            if (names.Count == 0) continue;
            foreach (var m in c.Mentions)
                if (m.Kind == MentionKind.Pronominal)
                {
                    var objectPos = m.Role is MentionRole.Object or MentionRole.Object;
                    // When two clusters claim the same key, the later cluster overwrites the
                    // earlier one.
                    table[new Key(m.SentenceIdx, m.Surface.ToLowerInvariant(), objectPos)] = names;
                }
        }
        return table;
    }

    private static IReadOnlyList<string> ClusterNames(CorefCluster cluster)
    {
        string? name = null;
        foreach (var m in cluster.Mentions)
            if (m.Kind == MentionKind.Nominal && m.Surface.Length > 0) { name = m.Surface.ToLowerInvariant(); break; }
        if (name is null) return Array.Empty<string>();
        // Example: "ann and tom" splits into "ann" and "tom", so a pronoun for the pair yields one
        // triple per person in Rewrite.
        var parts = name.Split(" and ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 2 ? parts : [name];
    }

    private static List<DepTriple> Rewrite(int sent, IReadOnlyList<DepTriple> triples,
        Dictionary<Key, IReadOnlyList<string>> resolution, IReadOnlyDictionary<string, string> nameAliases,
        ILanguage lang, string topicSurface, string? surnameDivert = null)
    {
        var output = new List<DepTriple>(triples.Count);
        foreach (var t in triples)
        {
            // Subjects are looked up with objectPos false and objects with true, so a pronoun
            // entry only matches the slot position it was recorded for.
            var subjects = ResolveSlot(sent, t.Subject, false, resolution, lang);
            if (subjects is null) continue;                          // DROPPED, explicitly: unresolved pronoun
            IReadOnlyList<string?> objects;
            // A triple with no object gets a single null object, so the loop below still emits it
            // once.
            if (t.Object is null) objects = SingleNull;
            else
            {
                var r = ResolveSlot(sent, t.Object, true, resolution, lang);
                if (r is null) continue;                             // DROPPED, explicitly: unresolved
                objects = r;
            }
            // Every subject is paired with every object: "they" resolved to two names against "it"
            // resolved to one gives two triples. Each side is aliased before it is canonicalized,
            // so a variant first becomes its shared name and only then may fold into the topic.
            foreach (var s in subjects)
                foreach (var o in objects)
                    output.Add(t with
                    {
                        Subject = CanonicalizeName(Alias(s, nameAliases), topicSurface, lang, surnameDivert),
                        Object = o is null ? null : CanonicalizeName(Alias(o, nameAliases), topicSurface, lang, surnameDivert),
                    });
        }
        return output;
    }

    /// <summary>
    /// Keys are lowercased; a surface with no alias comes back unchanged, including its original
    /// casing.
    /// </summary>
    private static string Alias(string surface, IReadOnlyDictionary<string, string> nameAliases)
        => nameAliases.TryGetValue(surface.ToLowerInvariant(), out var canon) ? canon : surface;

    // When the topic is a person's full name, a name that starts and ends like it, or is its bare surname,
    // is that person and becomes the topic; a bare surname may instead be diverted to another person.
    private static string CanonicalizeName(string surface, string topicSurface, ILanguage lang, string? surnameDivert = null)
    {
        var topic = topicSurface.Trim().ToLowerInvariant();
        if (topic.Length == 0) return surface;
        var cand = surface.Trim().ToLowerInvariant();
        // An exact match keeps the caller's casing, while every folded match below returns the
        // lowercased topic.
        if (cand == topic) return surface;
        var topicParts = topic.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var candParts = cand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (topicParts.Length < 2) return surface;               // single-token topic: not the "loaded person" shape
        // the loaded topic must itself be a PERSON (no function words).
        foreach (var p in topicParts) if (lang.Classify(p).IsFunction()) return surface;
        // With topic "ann mary lee", "lee" becomes the divert target if one is given, else the
        // topic. "ann lee" and "ann b lee" become the topic, and "mary lee" stays as it is.
        if (candParts.Length == 1) return candParts[0] == topicParts[^1] ? (surnameDivert ?? topic) : surface;
        // first and last parts must agree with the topic's.
        if (candParts[0] != topicParts[0] || candParts[^1] != topicParts[^1]) return surface;
        return topic;
    }

    /// <returns>null = a pronoun no cluster resolves; otherwise the surface itself or its referent names.</returns>
    private static IReadOnlyList<string?>? ResolveSlot(int sent, string surface, bool objectPos,
        Dictionary<Key, IReadOnlyList<string>> resolution, ILanguage lang)
    {
        var form = surface.ToLowerInvariant();
        // Anything that is not an anaphoric, third-person plural or relative pronoun passes
        // through as a one-element list of itself.
        if (!NeedsResolution(form, lang)) return new string?[] { surface };
        // A pronoun with no entry for this sentence, form and position returns null, which makes
        // Rewrite drop the triple.
        return resolution.TryGetValue(new Key(sent, form, objectPos), out var names) ? names : null;
    }

    private static bool NeedsResolution(string s, ILanguage lang)
        => lang.IsAnaphoricThirdPersonPron(s) || lang.IsThirdPersonPluralPron(s) || lang.IsRelativePronoun(s);

    /// <summary>
    /// This shared one-element list stands for an absent object and is only ever read.
    /// </summary>
    private static readonly string?[] SingleNull = [null];

    /// <summary>
    /// Key for the pronoun table: sentence index, lowercased surface, and whether the pronoun is in
    /// object position. Record equality lets it serve as a dictionary key.
    /// </summary>
    private readonly record struct Key(int Sent, string Surface, bool Object);
}
