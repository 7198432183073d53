/*
 * Derives corpus-wide sets and ratios from a Store by counting patterns over its records and
 * keeping those that pass fixed thresholds. Most methods key their counts on the object head
 * returned by ComparatorHelpers.ObjHeadKey and skip records whose head key is empty.
 * ModifierProperNouns and RelationalHeadTokens instead count lowercased words of the object
 * surface. Each public method makes its own pass over store.Records, shares no state with the
 * others and returns a new collection, so they can be called in any order.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compare;

public static class CorpusAnalytics
{
    /// <summary>
    /// Keeps a head when its Has records outnumber its IsA records and number at least 3. For
    /// example, Has 3 and IsA 2 is kept, but Has 3 and IsA 3 is not. Only heads seen in Has records
    /// are checked, so a head that appears only in IsA records is never returned.
    /// </summary>
    public static HashSet<string> HasDominantHeads(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var isaCounts = new Dictionary<string, int>();
        var hasCounts = new Dictionary<string, int>();
        foreach (var r in store.Records)
        {
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (r.Relation == TripleRelation.IsA)
                isaCounts[head] = isaCounts.GetValueOrDefault(head) + 1;
            else if (r.Relation == TripleRelation.Has)
                hasCounts[head] = hasCounts.GetValueOrDefault(head) + 1;
        }
        var dominant = new HashSet<string>();
        foreach (var (head, hasTotal) in hasCounts)
        {
            int isaTotal = isaCounts.GetValueOrDefault(head);
            if (hasTotal > isaTotal && hasTotal >= 3) dominant.Add(head);
        }
        return dominant;
    }

    /// <summary>
    /// Keeps IsA heads claimed by at least two distinct subjects, compared by Subj.Key(). Repeated
    /// records from the same subject count once.
    /// </summary>
    public static HashSet<string> CategoryIsaHeads(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var groupBySubj = new Dictionary<string, HashSet<string>>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.IsA) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (!groupBySubj.TryGetValue(head, out var subjKeys))
            {
                subjKeys = new HashSet<string>();
                groupBySubj[head] = subjKeys;
            }
            subjKeys.Add(r.Subj.Key());
        }
        var category = new HashSet<string>();
        foreach (var (head, subjKeys) in groupBySubj)
            if (subjKeys.Count >= 2) category.Add(head);
        return category;
    }

    /// <summary>
    /// Maps each IsA head to the share of its records whose subject surface begins with an
    /// uppercase letter. This counts records, not distinct subjects, and an empty surface counts as
    /// not uppercase. Heads with fewer than 3 records are left out. For example, 4 records with 3
    /// capitalized subjects give 0.75.
    /// </summary>
    public static Dictionary<string, double> IsaHeadUpperRatio(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var counts = new Dictionary<string, (int total, int upper)>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.IsA) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            bool upper = r.Subj.Surface.Length > 0 && char.IsUpper(r.Subj.Surface[0]);
            var (t, u) = counts.TryGetValue(head, out var pair) ? pair : (0, 0);
            counts[head] = (t + 1, u + (upper ? 1 : 0));
        }
        var ratio = new Dictionary<string, double>();
        foreach (var (head, (total, upper)) in counts)
            if (total >= 3) ratio[head] = (double)upper / total;
        return ratio;
    }

    public static HashSet<string> GenericIsaHeads(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var groupBySubj = new Dictionary<string, HashSet<string>>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.IsA) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (!groupBySubj.TryGetValue(head, out var subjKeys))
            {
                subjKeys = new HashSet<string>();
                groupBySubj[head] = subjKeys;
            }
            subjKeys.Add(r.Subj.Key());
        }
        if (groupBySubj.Count == 0) return new HashSet<string>();
        // Heads are ranked by how many distinct subjects they have, from most to fewest.
        var counts = groupBySubj.Select(kv => (kv.Key, kv.Value.Count))
                                .OrderByDescending(t => t.Count)
                                .ToList();
        // The cutoff is 1% of distinct heads, but at least 50 and never more than the head count.
        // For example, 200 heads give min(200, max(50, 2)) = 50, and 10000 heads give 100. A head
        // inside the cutoff also needs at least 5 distinct subjects.
        int top1pc = Math.Min(counts.Count, Math.Max(50, counts.Count / 100));
        var generic = new HashSet<string>();
        for (int i = 0; i < top1pc; i++)
            if (counts[i].Count >= 5) generic.Add(counts[i].Key);
        return generic;
    }

    public static HashSet<string> GenericHasHeads(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var groupBySubj = new Dictionary<string, HashSet<string>>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.Has) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (!groupBySubj.TryGetValue(head, out var subjKeys))
            {
                subjKeys = new HashSet<string>();
                groupBySubj[head] = subjKeys;
            }
            subjKeys.Add(r.Subj.Key());
        }
        if (groupBySubj.Count == 0) return new HashSet<string>();
        var counts = groupBySubj.Select(kv => (kv.Key, kv.Value.Count))
                                .OrderByDescending(t => t.Count)
                                .ToList();
        // This works like GenericIsaHeads, but the cutoff is 0.5% with a floor of 30, and the
        // subject minimum is 4. The multiplication happens before the integer division, so 10000
        // heads give 50000 / 1000 = 50.
        int top = Math.Min(counts.Count, Math.Max(30, counts.Count * 5 / 1000));
        var generic = new HashSet<string>();
        for (int i = 0; i < top; i++)
            if (counts[i].Count >= 4) generic.Add(counts[i].Key);
        return generic;
    }

    /// <summary>
    /// Every key in counts has a count of at least one, so the result is exactly the set of
    /// non-empty heads that appear in IsA records.
    /// </summary>
    public static HashSet<string> NominalHeadTokens(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var counts = new Dictionary<string, int>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.IsA) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            counts[head] = counts.GetValueOrDefault(head) + 1;
        }
        var nominal = new HashSet<string>();
        foreach (var (head, n) in counts)
            if (n >= 1) nominal.Add(head);
        return nominal;
    }

    /// <summary>
    /// Keeps IsA heads with at least 3 records, where at least half of those records carry an "of"
    /// modifier followed by a capitalized word. For example, 2 qualifying records out of 4 gives
    /// 0.5, which is kept.
    /// </summary>
    public static HashSet<string> KinshipIsaHeads(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var counts = new Dictionary<string, (int total, int upperHead)>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.IsA) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            bool upperHead = RecordHasOfPropernounModifier(r);
            var (t, u) = counts.TryGetValue(head, out var pair) ? pair : (0, 0);
            counts[head] = (t + 1, u + (upperHead ? 1 : 0));
        }
        var kinship = new HashSet<string>();
        foreach (var (head, (total, upperHead)) in counts)
            if (total >= 3 && (double)upperHead / total >= 0.5) kinship.Add(head);
        return kinship;
    }

    /// <summary>
    /// Returns AtLoc object heads reached from 20 or more distinct subject keys.
    /// </summary>
    public static HashSet<string> ChromeAtlocTargets(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var fanout = new Dictionary<string, HashSet<string>>();
        foreach (var r in store.Records)
        {
            if (r.Relation != TripleRelation.AtLoc) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (!fanout.TryGetValue(head, out var subjKeys))
            {
                subjKeys = new HashSet<string>();
                fanout[head] = subjKeys;
            }
            subjKeys.Add(r.Subj.Key());
        }
        var chrome = new HashSet<string>();
        foreach (var (head, subjKeys) in fanout)
            if (subjKeys.Count >= 20) chrome.Add(head);
        return chrome;
    }

    /// <summary>
    /// Counts how often a word is the last word of an object surface (stand-alone) and how often it
    /// comes before another word (compound). A word is kept when the vocab classes it as
    /// ProperNoun, it has at least 10 compound uses, and its compound count is at least twice its
    /// stand-alone count. For example, 12 compound and 6 stand-alone uses is kept, but 12 and 7 is
    /// not.
    /// </summary>
    public static HashSet<string> ModifierProperNouns(Store store, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(vocab);
        var compoundCounts = new Dictionary<string, int>();
        var standAloneCounts = new Dictionary<string, int>();

        foreach (var r in store.Records)
        {
            if (r.Obj is null) continue;
            var parts = r.Obj.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Lowercasing merges different spellings of case into one count, and the same
            // lowercased form is the one looked up in the vocab later.
            string finalWord = parts[^1].ToLowerInvariant();
            standAloneCounts[finalWord] = standAloneCounts.GetValueOrDefault(finalWord) + 1;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string nextWord = parts[i + 1].ToLowerInvariant();
                // A following word that the vocab classes as Verb or Aux does not make the current
                // word a compound modifier. A word missing from the vocab does not block the
                // count.
                bool nextIsFunction = vocab.TryGetId(nextWord, out var wid) &&
                    vocab.Class(wid) is OpClass.Verb or OpClass.Aux;
                if (nextIsFunction) continue;
                string modWord = parts[i].ToLowerInvariant();
                compoundCounts[modWord] = compoundCounts.GetValueOrDefault(modWord) + 1;
            }
        }

        var properNouns = new HashSet<string>();
        foreach (var (word, compoundCount) in compoundCounts)
        {
            int standAloneCount = standAloneCounts.GetValueOrDefault(word);
            bool isProperNoun = vocab.TryGetId(word, out var wid) &&
                vocab.Class(wid) == OpClass.ProperNoun;
            if (isProperNoun && compoundCount >= 10 && compoundCount >= 2 * standAloneCount)
                properNouns.Add(word);
        }
        return properNouns;
    }

    /// <summary>
    /// Counts words that come directly before "of" in an object surface, with "of" matched in any
    /// case. These counts are compared against how often each word ends an object surface.
    /// </summary>
    public static HashSet<string> RelationalHeadTokens(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var ofCounts = new Dictionary<string, int>();
        var standAloneCounts = new Dictionary<string, int>();

        foreach (var r in store.Records)
        {
            if (r.Obj is null) continue;
            var parts = r.Obj.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            string finalWord = parts[^1].ToLowerInvariant();
            standAloneCounts[finalWord] = standAloneCounts.GetValueOrDefault(finalWord) + 1;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!string.Equals(parts[i + 1], "of", StringComparison.OrdinalIgnoreCase)) continue;
                string headWord = parts[i].ToLowerInvariant();
                ofCounts[headWord] = ofCounts.GetValueOrDefault(headWord) + 1;
            }
        }

        var relational = new HashSet<string>();
        foreach (var (word, ofCount) in ofCounts)
        {
            int standAloneCount = standAloneCounts.GetValueOrDefault(word);
            // Rule one: at least 3 "of" uses and more "of" uses than stand-alone uses. For
            // example, 3 and 3 fails this rule.
            bool relationalByOf = ofCount >= 3 && ofCount > standAloneCount;
            // Rule two: at least 10 "of" uses and at least a quarter as many as the stand-alone
            // uses. For example, 10 against 40 gives 0.25 and passes. A word that never stands
            // alone is divided by 1.
            bool frequentHead = ofCount >= 10 && (double)ofCount / Math.Max(standAloneCount, 1) >= 0.25;
            if (relationalByOf || frequentHead) relational.Add(word);
        }
        return relational;
    }

    /// <summary>
    /// Groups Has, AtLoc and Instead records by article, sentence, lowercased verb and object head.
    /// A signature is flagged when 4 or more distinct subjects share it. Unlike the other methods,
    /// subjects here are compared by lowercased surface rather than Key().
    /// </summary>
    public static HashSet<PolysubjectSignature> PolysubjectOverfire(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var distinctSubjsPerSignature = new Dictionary<PolysubjectSignature, HashSet<string>>();

        foreach (var r in store.Records)
        {
            if (r.Relation is not (TripleRelation.Has or TripleRelation.AtLoc or TripleRelation.Instead))
                continue;
            string objHead = ComparatorHelpers.ObjHeadKey(r);
            if (objHead.Length == 0) continue;
            var sig = new PolysubjectSignature(
                r.ArticleId, r.SentenceIdx, r.Verb.ToLowerInvariant(), objHead);
            if (!distinctSubjsPerSignature.TryGetValue(sig, out var subjs))
            {
                subjs = new HashSet<string>();
                distinctSubjsPerSignature[sig] = subjs;
            }
            subjs.Add(r.Subj.Surface.ToLowerInvariant());
        }

        var overfire = new HashSet<PolysubjectSignature>();
        foreach (var (sig, subjs) in distinctSubjsPerSignature)
            if (subjs.Count >= 4) overfire.Add(sig);
        return overfire;
    }

    /// <summary>
    /// Returns true at the first '|'-separated modifier whose first word is "of" in any case and
    /// whose second word starts with an uppercase letter. For example, "of Paris" matches, while
    /// "of paris" and a lone "of" do not.
    /// </summary>
    private static bool RecordHasOfPropernounModifier(Record r)
    {
        string mods = r.ModifiersJoined;
        foreach (string modifier in mods.Split('|', StringSplitOptions.None))
        {
            string[] words = modifier.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) continue;
            if (!string.Equals(words[0], "of", StringComparison.OrdinalIgnoreCase)) continue;
            if (words[1].Length == 0) continue;
            if (!char.IsUpper(words[1][0])) continue;
            return true;
        }
        return false;
    }

}

/// <summary>
/// Value equality lets records from the same sentence with the same verb and object head produce
/// one dictionary key.
/// </summary>
public readonly record struct PolysubjectSignature(
    uint ArticleId,
    uint SentenceIdx,
    string Verb,
    string ObjHead);
