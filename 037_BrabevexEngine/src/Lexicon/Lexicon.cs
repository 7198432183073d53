using System.Reflection;
using System.Text;
using System.Text.Json;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Lexicon;

/// <summary>
/// Surface-keyed lexical knowledge: POS class, lemma, gender, sense ids + glosses.
/// Deliberately the same <see cref="Vocab"/> shape  -  surface ↔ id ↔ POS  -  so it
/// <i>does not</i> shadow the projection layer; it feeds it via <see cref="ApplyToVocab"/>.
///
/// Records are stored as JSONL, one record per line. They can be loaded from
/// a single file, a directory of shards, or the resources embedded in the
/// engine assembly.
///
/// The class of a surface comes from its first entry; the lemma is the
/// dictionary-form spelling (verb infinitive; adjective base form;
/// pronoun root form). The class is decisive (lexicon overrides the heuristic
/// tagger); the lemma overrides the tagger's word field.
///
/// Gender is stored per entry; <see cref="GenderOf"/> returns the first
/// entry whose gender is known.
/// </summary>
public sealed class Lexicon
{
    private readonly Dictionary<string, LexiconRecord> _records = new();

    public IReadOnlyDictionary<string, LexiconRecord> Records => _records;
    public int Count => _records.Count;
    public int FilledCount => _records.Values.Count(r => r.Entries.Count > 0);

    /// <summary>
    /// Gender stored in the lexicon for a surface (first non-unknown entry).
    /// </summary>
    public Gender GenderOf(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Keys are stored lowercased by ParseRecord, so the query is lowercased to match.
        if (_records.TryGetValue(surface.ToLowerInvariant(), out var rec))
            foreach (var e in rec.Entries)
                if (e.Gender != Gender.Unknown)
                    return e.Gender;
        return Gender.Unknown;
    }

    /// <summary>
    /// The bundled seed lexicon, loaded once from the <c>.jsonl</c> resources
    /// embedded under <c>Lexicon/data</c> in the engine assembly. Convenience
    /// entry point for callers that just want the starter corpus  -  no path
    /// resolution, no on-disk dependency.
    /// </summary>
    public static Lexicon Bundled => BundledLazy.Value;

    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe publication, so LoadBundled runs at most once even
    /// when several threads read Bundled at the same time; every caller shares the one instance.
    /// </summary>
    private static readonly Lazy<Lexicon> BundledLazy = new(LoadBundled);

    /// <summary>
    /// Parse the JSONL seed shards embedded in the engine assembly's
    /// resources (every resource whose name contains <c>.Lexicon.data.</c>
    /// and ends in <c>.jsonl</c>), so this is deterministic against any
    /// working directory.
    /// </summary>
    public static Lexicon LoadBundled()
    {
        var asm  = typeof(Lexicon).Assembly;
        const string marker = ".Lexicon.data.";
        var result = new Lexicon();
        // Bundle every per-POS jsonl seed shard embedded under data/, in a
        // deterministic order, and merge them. The comparative/superlative
        // overlay (zzz_comparatives) is applied after the plain shards so its
        // Degree/Attributes/Polarity data is spliced onto the surface's
        // existing entries.
        const string comparativesMarker = ".Lexicon.data.zzz_comparatives.";
        const string featuresMarker = ".Lexicon.data.features_core.";
        var shardNames = asm.GetManifestResourceNames()
            .Where(n => n.Contains(marker, StringComparison.Ordinal)
                     && n.EndsWith(".jsonl", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal);
        string? comparativesRes = null;
        string? featuresRes = null;
        foreach (var res in shardNames)
        {
            // Both overlays are held back from the plain merge so they can be applied after it. If
            // several resource names match a marker, the last one in ordinal order is the one
            // kept.
            if (res.Contains(comparativesMarker, StringComparison.Ordinal)) { comparativesRes = res; continue; }
            if (res.Contains(featuresMarker,     StringComparison.Ordinal)) { featuresRes     = res; continue; }
            // A surface can recur across shards. A later record replaces an
            // earlier one only when it carries entries.
            using var stream = asm.GetManifestResourceStream(res);
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            var part = Parse(reader.ReadToEnd());
            foreach (var kv in part._records)
            {
                // The merge rule is that a record with an empty entry list never displaces an
                // existing record. It is still stored when the surface has no record yet, so an
                // empty line can reserve a surface.
                if (result._records.TryGetValue(kv.Key, out var existing))
                    result._records[kv.Key] = kv.Value.Entries.Count > 0 ? kv.Value : existing;
                else
                    result._records[kv.Key] = kv.Value;
            }
        }
        if (comparativesRes is not null)
        {
            using var stream = asm.GetManifestResourceStream(comparativesRes);
            if (stream is not null)
            {
                using var reader = new StreamReader(stream);
                result.MergeComparatives(Parse(reader.ReadToEnd()));
            }
        }
        // Features overlay last — its derived entries carry empty glosses, so
        // they fold into existing same-surface entries rather than overwriting
        // the gloss-bearing ones.
        if (featuresRes is not null)
        {
            using var stream = asm.GetManifestResourceStream(featuresRes);
            if (stream is not null)
            {
                using var reader = new StreamReader(stream);
                result.MergeFeatures(Parse(reader.ReadToEnd()));
            }
        }
        return result;
    }

    /// <summary>
    /// Merge the comparative/superlative sense record into this lexicon. A
    /// comparative surface ("meilleur", "mieux") is frequently also a plain
    /// ADJECTIVE (meilleur = "better/best", mieux = "well/better"), so
    /// replacing the record would lose either the adjective gloss or the
    /// degree/attributes. Instead the comparative data is spliced onto the
    /// first adjective entry, or appended as an extra entry when there is no
    /// adjective entry, so both the gloss and the <c>Degree</c>/<c>Attributes</c>
    /// are present.
    /// </summary>
    private void MergeComparatives(Lexicon source)
    {
        foreach (var kv in source._records)
        {
            var surface = kv.Key;
            var src = kv.Value;
            // Take the first entry carrying behavioral fields
            // (Degree/Attributes/Polarity/Gradable); surfaces without one
            // contribute nothing.
            Entry? comparativeEntry = null;
            foreach (var e in src.Entries)
            {
                if (e.Degree != Degree.Unknown || e.Attributes.Count > 0 || e.Polarity != Polarity.None || e.Gradable)
                { comparativeEntry = e; break; }
            }
            if (comparativeEntry is null) continue;

            // When the surface is absent or has no entries, the whole overlay record is taken as
            // is. That includes any entries on it that carry no behavioral fields.
            if (!_records.TryGetValue(surface, out var existing) || existing.Entries.Count == 0)
            {
                _records[surface] = src;
                continue;
            }
            // Existing entries are kept as they are; a surface can have
            // several entries with the same lemma but different POS (e.g.
            // "haute" = ADJ "haut" + N "haute").
            var merged = new List<Entry>(existing.Entries.Count);
            bool injected = false;
            foreach (var e in existing.Entries)
            {
                // Only the first adjective entry receives the comparative fields. Any later
                // adjective entries on the same surface are copied through unchanged.
                if (!injected && e.OpClass() == OpClass.Adjective)
                {
                    // Inject here. If the adjective entry has an empty lemma,
                    // fill it from the comparative entry's lemma so the vocab
                    // does not fall back to the surface.
                    merged.Add(new Entry
                    {
                        Pos = e.Pos,
                        Lemma = e.Lemma.Length > 0 ? e.Lemma : comparativeEntry.Lemma,
                        Gender = e.Gender,
                        Senses = e.Senses,
                        Degree = comparativeEntry.Degree,
                        Attributes = comparativeEntry.Attributes,
                        Polarity = comparativeEntry.Polarity,
                        Gradable = comparativeEntry.Gradable,
                        Features = e.Features,
                        KindBucket = e.KindBucket,
                    });
                    injected = true;
                    continue;
                }
                merged.Add(e);
            }
            // With no adjective entry, the existing entries keep their order and the comparative
            // entry goes last. The first entry, which decides ClassOf and ApplyToVocab, therefore
            // does not change.
            if (!injected)
            {
                // No adjective row: append the comparative as a fresh entry.
                merged.Add(comparativeEntry);
            }
            _records[surface] = new LexiconRecord { Surface = surface, Entries = merged };
        }
    }

    /// <summary>
    /// Merge a features overlay (data/features_core.jsonl) into this lexicon.
    /// Unlike comparatives, the overlay's derived entries carry a non-empty
    /// lemma and a useful Features bitflag set but an EMPTY gloss — the
    /// gloss shard owns the human-readable senses. So: for a surface already
    /// present, OR the overlay's Features onto the first entry of the same
    /// POS (taking the overlay's KindBucket when it has one); for a surface
    /// absent, add the derived entry.
    /// </summary>
    private void MergeFeatures(Lexicon source)
    {
        foreach (var kv in source._records)
        {
            var surface = kv.Key;
            var src = kv.Value;
            // Each overlay entry is merged on its own, and _records is rewritten after every one.
            // A second entry for the same surface therefore sees the record the first entry
            // produced, including one created on the absent path.
            foreach (var se in src.Entries)
            {
                // An entry with neither feature bits nor a kind bucket would change nothing, so it
                // is skipped. It is not added even when the surface is absent.
                if (se.Features == LexFeature.None && string.IsNullOrEmpty(se.KindBucket))
                    continue; // nothing useful to add; gloss shard owns the row
                if (!_records.TryGetValue(surface, out var existing) || existing.Entries.Count == 0)
                {
                    _records[surface] = new LexiconRecord { Surface = surface, Entries = new[] { se } };
                    continue;
                }
                // OR the overlay's bits onto the matching POS entry; if no POS
                // entry on this surface is the same POS, append as a new sense.
                OpClass? seOp = se.OpClass();
                var merged = new List<Entry>(existing.Entries.Count);
                bool updated = false;
                foreach (var e in existing.Entries)
                {
                    // When the overlay entry has no resolvable class, seOp is null and nothing can
                    // match. The entry is then appended rather than OR-ed into an existing one.
                    if (!updated && seOp is { } op && e.OpClass() == op)
                    {
                        // Only Lemma, Features and KindBucket can change here. Lemma is filled
                        // only when the existing one is empty. Features are unioned, so existing
                        // bits are never cleared. The overlay's KindBucket wins whenever it is
                        // non-null.
                        merged.Add(new Entry
                        {
                            Pos = e.Pos, Lemma = e.Lemma.Length > 0 ? e.Lemma : se.Lemma,
                            Gender = e.Gender, Senses = e.Senses,
                            Degree = e.Degree, Attributes = e.Attributes,
                            Polarity = e.Polarity, Gradable = e.Gradable,
                            Features = e.Features | se.Features,
                            KindBucket = se.KindBucket ?? e.KindBucket,
                        });
                        updated = true;
                        continue;
                    }
                    merged.Add(e);
                }
                if (!updated) merged.Add(se);
                _records[surface] = new LexiconRecord { Surface = surface, Entries = merged };
            }
        }
    }

    /// <summary>
    /// True iff <paramref name="surface"/>'s seed entries carry the given
    /// <see cref="LexFeature"/> bit (any sense). Empty (no lexicon entry),
    /// or no feature bit set, → false. Case-insensitive surface lookup.
    /// This is the membership test the runtime queries instead of a
    /// hardcoded wordlist.
    /// </summary>
    public bool SeedHasFeature(string surface, LexFeature feature)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // None has no bits, so the AND test below could never succeed.
        if (feature == LexFeature.None) return false;
        if (!_records.TryGetValue(surface.ToLowerInvariant(), out var rec))
            return false;
        foreach (var e in rec.Entries)
            if ((e.Features & feature) != 0) return true;
        return false;
    }

    /// <summary>
    /// Kind bucket of the first seed entry for the surface that has one
    /// (explicit or derived from its feature bits), case-insensitive;
    /// null when none.
    /// </summary>
    public string? SeedKindBucketOf(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (!_records.TryGetValue(surface.ToLowerInvariant(), out var rec)) return null;
        foreach (var e in rec.Entries)
        {
            if (!string.IsNullOrEmpty(e.KindBucket)) return e.KindBucket;
            // Entries without an explicit kind bucket may still imply one
            // through their feature bits.
            var derived = LexFeatureTag.KindBucket(e.Features);
            if (derived is not null) return derived;
        }
        return null;
    }

    /// <summary>
    /// Union of all feature bits across every seed entry for the surface
    /// (case-insensitive). Used when a caller wants the combined feature
    /// profile, e.g. <c>Intensifier | Possessive</c>.
    /// </summary>
    public LexFeature SeedFeaturesOf(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (!_records.TryGetValue(surface.ToLowerInvariant(), out var rec))
            return LexFeature.None;
        LexFeature union = LexFeature.None;
        foreach (var e in rec.Entries) union |= e.Features;
        return union;
    }

    /// <summary>
    /// This is built lazily on the first lemma query and reused after that. It holds the records as
    /// they stood at that moment.
    /// </summary>
    private Dictionary<string, LexFeature>? _featuresByLemma;

    private Dictionary<string, LexFeature> FeaturesByLemma()
    {
        if (_featuresByLemma is { } cached) return cached;
        var map = new Dictionary<string, LexFeature>(StringComparer.Ordinal);
        foreach (var rec in _records.Values)
        {
            foreach (var e in rec.Entries)
            {
                if (e.Lemma.Length == 0) continue;
                var k = e.Lemma.ToLowerInvariant();
                // Keys are lowercased lemmas compared ordinally. Every entry sharing a lemma,
                // across all surfaces, is OR-ed into one value. For example, two entries with
                // lemma "Manger" and "manger" carrying bits A and B give "manger" → A|B.
                map[k] = (map.TryGetValue(k, out var cur) ? cur : LexFeature.None) | e.Features;
            }
        }
        _featuresByLemma = map;
        return map;
    }

    /// <summary>
    /// Union of <see cref="LexFeature"/> bits across every seed entry whose
    /// <b>lemma</b> (not surface) matches <paramref name="lemma"/>. An
    /// inflected surface ("mangerez" whose lemma is "manger") finds the
    /// features stored on its lemma's entries.
    /// Cached per <see cref="Lexicon"/> instance.
    /// </summary>
    public LexFeature SeedFeaturesByLemma(string lemma)
    {
        ArgumentNullException.ThrowIfNull(lemma);
        return FeaturesByLemma().TryGetValue(lemma.ToLowerInvariant(), out var f) ? f : LexFeature.None;
    }

    /// <summary>True when any seed entry's lemma equals <paramref name="lemma"/> (lowercased).</summary>
    public bool SeedKnowsLemma(string lemma)
    {
        ArgumentNullException.ThrowIfNull(lemma);
        return FeaturesByLemma().ContainsKey(lemma.ToLowerInvariant());
    }

    /// <summary>
    /// Stamp seed feature bits (derived overlay included) onto every vocab row
    /// whose surface is present in the lexicon, so tokenizer-derived features
    /// are unioned with authored seed data. <see cref="ApplyToVocab"/> runs
    /// this as part of its pass. Returns the number of rows that changed.
    /// </summary>
    public int StampFeaturesOntoVocab(Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        int n = 0;
        for (uint id = 0; id < vocab.Count; id++)
            if (StampFeaturesOntoId(vocab, id, vocab.Surface(id))) n++;
        return n;
    }

    /// <summary>
    /// Stamp lexicon-union <see cref="LexFeature"/> bits (and
    /// kind:<bucket>) onto an existing vocab row when
    /// the lexicon has entries for <paramref name="surface"/> (trimmed and
    /// lowercased). No-op if the surface is missing from the vocab or the
    /// lexicon.
    /// </summary>
    public bool StampFeaturesOntoSurface(Vocab.Vocab vocab, string surface)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(surface);
        var lower = surface.Trim().ToLowerInvariant();
        if (lower.Length == 0 || !vocab.TryGetId(lower, out var id))
            return false;
        return StampFeaturesOntoId(vocab, id, lower);
    }

    private bool StampFeaturesOntoId(Vocab.Vocab vocab, uint id, string surface)
    {
        // Record keys are lowercase, so this lookup is exact. A vocab surface that is not already
        // lowercase finds no record and leaves the row unchanged.
        if (!_records.TryGetValue(surface, out var rec) || rec.Entries.Count == 0)
            return false;
        LexFeature union = LexFeature.None;
        string? bucket = null;
        foreach (var e in rec.Entries)
        {
            union |= e.Features;
            if (bucket is null && !string.IsNullOrEmpty(e.KindBucket))
                bucket = e.KindBucket;
            // The bucket is fixed by the earliest entry that yields one, either explicitly or
            // derived from its bits. For example, entry 0 has no explicit bucket but its features
            // imply X, and entry 1 has an explicit Y: the result is X.
            bucket ??= LexFeatureTag.KindBucket(e.Features);
        }
        if (union == LexFeature.None && bucket is null)
            return false;
        var prevFeatures = vocab.Features(id);
        var prevBucket = vocab.KindBucket(id);
        // Features are only ever OR-ed in, so a vocab row never loses bits it already had. That
        // also makes repeated stamping harmless.
        if (union != LexFeature.None)
            vocab.OrFeatures(id, union);
        // A kind bucket already present on the vocab row is kept. The lexicon only fills an empty
        // one.
        if (bucket is not null && string.IsNullOrEmpty(vocab.KindBucket(id)))
            vocab.SetKindBucket(id, bucket);
        // The return value reports an actual change on the row. A row whose bits and bucket were
        // already present counts as unchanged even though the lexicon has data for it.
        var changed = vocab.Features(id) != prevFeatures
            || !string.Equals(prevBucket, vocab.KindBucket(id), StringComparison.Ordinal);
        return changed;
    }

    /// <summary>
    /// Surface forms whose lexicon entries carry <paramref name="feature"/>,
    /// sorted ordinally. Lets a runtime POS class (e.g. <see cref="OpClass.Intensifier"/>)
    /// DERIVE its word set from the seed instead of a hardcoded wordlist.
    /// </summary>
    public IReadOnlyList<string> SurfacesWithFeature(LexFeature feature)
    {
        // None would match no entry, so the scan is skipped.
        if (feature == LexFeature.None) return Array.Empty<string>();
        var list = new List<string>();
        foreach (var (surface, rec) in _records)
            foreach (var e in rec.Entries)
                if ((e.Features & feature) != 0) { list.Add(surface); break; }
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    /// <summary>
    /// POS class for <paramref name="surface"/> per the lexicon's first entry,
    /// or <see langword="null"/> when unknown.
    /// </summary>
    public OpClass? ClassOf(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // The surface is not lowercased here, unlike GenderOf and the Seed* methods. Keys are
        // stored lowercase, so mixed-case input returns null.
        return _records.TryGetValue(surface, out var rec) && rec.Entries.Count > 0
            ? rec.Entries[0].OpClass()
            : null;
    }

    /// <summary>
    /// First entry on <paramref name="surface"/> carrying a behavioral
    /// signal (Degree, attributes, Polarity, or Gradable), else null.
    /// </summary>
    public ComparativeSense? ComparativeOf(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // As with ClassOf, the lookup is case-sensitive against lowercase keys.
        if (!_records.TryGetValue(surface, out var rec))
            return null;
        foreach (var e in rec.Entries)
        {
            if (e.Degree != Degree.Unknown || e.Attributes.Count > 0
                || e.Polarity != Polarity.None || e.Gradable)
            {
                return new ComparativeSense(e.Degree, e.Attributes, e.Polarity, e.Gradable);
            }
        }
        return null;
    }

    // -- Serialization -------------------------------------------------------

    public static Lexicon Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A missing file yields an empty lexicon rather than an exception, so LoadDir and callers
        // can treat an absent file as "no data".
        if (!File.Exists(path)) return new Lexicon();
        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Merge every <c>*.jsonl</c> seed file in <paramref name="dir"/>, in
    /// ordinal path order, into a single Lexicon. A later record for the
    /// same surface replaces an earlier one only when it carries entries.
    /// </summary>
    public static Lexicon LoadDir(string dir)
    {
        ArgumentNullException.ThrowIfNull(dir);
        var merged = new Lexicon();
        if (!Directory.Exists(dir)) return merged;
        // The extension test is ordinal and case-sensitive, so ".JSONL" files are skipped. The
        // order is ordinal on the full path, and later files win under the non-empty rule.
        foreach (var path in Directory.EnumerateFiles(dir)
                                       .Where(p => p.EndsWith(".jsonl", StringComparison.Ordinal))
                                       .OrderBy(p => p, StringComparer.Ordinal)
                                       .ToList())
        {
            var part = Load(path);
            foreach (var kv in part._records)
            {
                if (merged._records.TryGetValue(kv.Key, out var existing))
                    merged._records[kv.Key] = kv.Value.Entries.Count > 0 ? kv.Value : existing;
                else
                    merged._records[kv.Key] = kv.Value;
            }
        }
        return merged;
    }

    public static Lexicon Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var lex = new Lexicon();
        // Splitting on '\n' and then trimming also strips a trailing '\r', so CRLF files parse the
        // same as LF files.
        var lines = content.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // A blank line or one starting with '#' is treated as a comment and skipped. A line
            // that is not a valid record is also dropped silently by ParseRecord returning null.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var rec = ParseRecord(line);
            if (rec is null) continue;
            lex._records[rec.Surface] = rec;   // last-write-wins on duplicate surface
        }
        return lex;
    }

    public void Put(LexiconRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        _records[record.Surface] = record;
    }

    public void Save(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var dir = Path.GetDirectoryName(path);
        // A bare file name has an empty directory part, so there is nothing to create.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Sort by surface for deterministic output (diff-friendly seed corpus).
        var keys = _records.Keys.OrderBy(s => s, StringComparer.Ordinal);
        var sb = new StringBuilder(_records.Count * 64);
        foreach (var k in keys)
        {
            sb.Append(SerializeRecord(_records[k]));
            sb.Append('\n');
        }
        // The file is overwritten in full. Each record takes one line, ending in '\n', which is
        // the format Parse reads back.
        File.WriteAllText(path, sb.ToString());
    }

    // -- Application onto a Vocab -------------------------------------------

    /// <summary>
    /// Overlay this lexicon onto an existing <see cref="Vocab"/>:
    /// for each surface in BOTH the lexicon AND the vocab, set POS class
    /// from the lexicon's first entry, set lemma from the first non-empty
    /// entry lemma, set gender from the first known entry gender.
    ///
    /// Surfaces in the lexicon but not in the vocab are ignored (the
    /// lexicon is a layer over the corpus, not a replacement  -  corpus
    /// frequency stats remain authoritative).
    ///
    /// Surfaces in the vocab but not in the lexicon keep their heuristic
    /// class; <see cref="ILanguage.PosOf"/> in the tagger handles those.
    ///
    /// Returns count of overridden entries.
    /// </summary>
    public int ApplyToVocab(Vocab.Vocab vocab, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(lang);
        int overridden = 0;
        foreach (var kv in _records)
        {
            var surface = kv.Key;
            var rec = kv.Value;
            // Only surfaces already present in the vocab are touched. The match is against the
            // lowercase lexicon key.
            if (!vocab.TryGetId(surface, out var id)) continue;
            if (rec.Entries.Count == 0) continue;
            var first = rec.Entries[0];
            var cls = first.OpClass();
            if (cls is null) continue;
            var op = cls.Value;

            // Guard against lexicon-side false positives: an Adjective entry
            // on a surface the language layer says is actually a Verb, or a
            // CommonNoun entry on a surface it says is an Adverb, is mistagged
            // and the language layer is right.
            if (op == OpClass.Adjective && lang.IsLikelyVerb(surface) && !lang.KeepAsAdjective(surface))
                op = OpClass.Verb;
            if (op == OpClass.CommonNoun && lang.IsLikelyAdverb(surface))
                op = OpClass.Adverb;

            // One count per vocab row whose class was set from the lexicon, whether or not the
            // class actually differed.
            vocab.SetClass(id, op);
            overridden++;
            var entryList = rec.Entries;
            // The verb-form flag is set from any entry, not just the first, and also from the
            // language heuristic. A surface whose first entry is a noun but which also has a verb
            // entry is still flagged.
            bool anyVerbOrAux = entryList.Any(e => e.OpClass() is OpClass.Verb or OpClass.Aux)
                                || lang.IsLikelyVerb(surface);
            vocab.SetVerbForm(id, anyVerbOrAux);
            // When no entry has a known gender, FirstOrDefault returns the enum's default value.
            var chosenGender = first.Gender != Gender.Unknown ? first.Gender
                             : entryList.Select(e => e.Gender).FirstOrDefault(g => g != Gender.Unknown);
            vocab.SetGender(id, chosenGender);
            // Lemma comes from the FIRST entry that carries a non-empty lemma
            // (entries[0] is usually the closed-class headword with lemma
            // empty; the verb/noun/adjective inflections come later).
            string chosenLemma = first.Lemma.Length > 0
                              ? first.Lemma
                              : entryList.Select(e => e.Lemma).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
            vocab.SetLemma(id, chosenLemma);
            // Stamp the seed FEATURE bits onto the vocab row, so the lexicon's
            // feature knowledge is merged with the tokenizer's.
            StampFeaturesOntoId(vocab, id, surface);
        }
        // Seed-lexicon features stamp EVERY vocab row. Same union path,
        // no-op when no lexicon entry matches the surface.
        StampFeaturesOntoVocab(vocab);

        // Lemmatize verb rows (and adjective rows the language layer thinks
        // are verbs) whose lemma is still empty or equal to the surface,
        // using the language-specific suffix rules.
        for (uint id = 0; id < vocab.Count; id++)
        {
            var cls = vocab.Class(id);
            var surface = vocab.Surface(id);
            // Adjective rows the language layer considers verbs are lemmatized here even when the
            // lexicon kept them as adjectives.
            if (cls != OpClass.Verb && !(cls == OpClass.Adjective && lang.IsLikelyVerb(surface))) continue;
            var existingLemma = vocab.Lemma(id);
            // A lemma equal to the surface is treated as unset, so it can still be replaced by a
            // suffix-rule lemma.
            if (existingLemma.Length > 0 && existingLemma != surface) continue;  // already lemma-tagged
            var lem = lang.LemmatizeVerb(surface,
                s => vocab.TryGetId(s, out _));
            if (lem is not null && lem != surface)
                vocab.SetLemma(id, lem);
        }

        // -- Single-sense Proper-noun pass --------------------------------
        // Any Unknown-class surface of at least three characters that the
        // vocab considers proper-noun-like is tagged ProperNoun.
        for (uint id = 0; id < vocab.Count; id++)
        {
            if (vocab.Class(id) != OpClass.Unknown) continue;
            var surface = vocab.Surface(id);
            // Surfaces shorter than three characters are never promoted, whatever IsProperNounLike
            // says.
            if (surface.Length < 3) continue;
            if (!vocab.IsProperNounLike(id)) continue;
            // This pass adds to the same count as the lexicon overrides, so the return value mixes
            // both.
            vocab.SetClass(id, OpClass.ProperNoun);
            overridden++;
        }

        return overridden;
    }

    // -- Line-level encode / decode -----------------------------------------

    private static LexiconRecord? ParseRecord(string line)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(line); }
        catch (JsonException) { return null; }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("surface", out var sEl) || sEl.ValueKind != JsonValueKind.String) return null;
            // Surfaces are trimmed and lowercased at parse time. This is what lets the
            // case-insensitive lookups lowercase only the query.
            var surface = sEl.GetString()!.Trim().ToLowerInvariant();
            if (surface.Length == 0) return null;
            var entries = new List<Entry>();
            if (root.TryGetProperty("entries", out var eEl) && eEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var ent in eEl.EnumerateArray())
                {
                    if (ent.ValueKind != JsonValueKind.Object) continue;
                    var senses = new List<Sense>();
                    if (ent.TryGetProperty("senses", out var sensesEl) && sensesEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var se in sensesEl.EnumerateArray())
                        {
                            if (se.ValueKind != JsonValueKind.Object) continue;
                            // The id stays 0 when it is absent or not a number. TryGetByte also
                            // leaves it 0 when the number is out of 0–255 range or not an integer,
                            // for example 300 or 1.5.
                            byte id = 0;
                            if (se.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                                idEl.TryGetByte(out id);
                            senses.Add(new Sense(id, GetStr(se, "gloss")));
                        }
                    }
                    var pos = GetStr(ent, "pos");
                    var lemma = GetStr(ent, "lemma");
                    var gender = ParseGender(GetStrOrNull(ent, "gender"));
                    var degree = ParseDegree(GetStrOrNull(ent, "degree"));
                    var attrs = new List<string>();
                    if (ent.TryGetProperty("attributes", out var attrsEl) && attrsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var a in attrsEl.EnumerateArray())
                            if (a.ValueKind == JsonValueKind.String) attrs.Add(a.GetString()!);
                    }
                    var polarity = ParsePolarity(GetStrOrNull(ent, "polarity"));
                    // Only a literal JSON true counts. A value such as the string "true" or the
                    // number 1 reads as false.
                    bool gradable = ent.TryGetProperty("gradable", out var gradableEl) && gradableEl.ValueKind == JsonValueKind.True;

                    LexFeature features = LexFeature.None;
                    string? kindBucket = null;
                    if (ent.TryGetProperty("features", out var featsEl) && featsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var f in featsEl.EnumerateArray())
                        {
                            if (f.ValueKind == JsonValueKind.String)
                            {
                                features |= LexFeatureTag.Parse(f.GetString(), out var bucket);
                                // When several tags carry a kind bucket, the last one in the array
                                // wins.
                                if (bucket is not null) kindBucket = bucket;
                            }
                        }
                    }

                    entries.Add(new Entry
                    {
                        Pos = pos,
                        Lemma = lemma,
                        Gender = gender,
                        Senses = senses,
                        Degree = degree,
                        Attributes = attrs,
                        Polarity = polarity,
                        Gradable = gradable,
                        Features = features,
                        KindBucket = kindBucket,
                    });
                }
            }
            return new LexiconRecord { Surface = surface, Entries = entries };
        }
    }

    private static string GetStr(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return string.Empty;
        return v.GetString()!;
    }

    /// <summary>
    /// Like <see cref="GetStr"/> but returns null instead of an empty string
    /// when the property is absent or not a JSON string, so the parsers can
    /// map it to their unknown/none value.
    /// </summary>
    private static string? GetStrOrNull(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString()!;
    }

    private static Gender ParseGender(string? s)
    {
        if (s is null) return Gender.Unknown;
        // Gender is matched case-insensitively and accepts several spellings. Degree and polarity
        // below are matched exactly and only in lowercase.
        return s.ToLowerInvariant() switch
        {
            "male" or "masculine" or "m"      => Gender.Masculine,
            "female" or "feminine" or "f"     => Gender.Feminine,
            "inanimate" or "neuter" or "neutral" or "n" => Gender.Neuter,
            _                                 => Gender.Unknown,
        };
    }

    private static Degree ParseDegree(string? s) => s switch
    {
        "positive" => Degree.Positive,
        "comparative" => Degree.Comparative,
        "superlative" => Degree.Superlative,
        _ => Degree.Unknown,
    };

    private static Polarity ParsePolarity(string? s) => s switch
    {
        "more" => Polarity.More,
        "less" => Polarity.Less,
        _ => Polarity.None,
    };

    private static string SerializeRecord(LexiconRecord rec)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        sb.Append("\"surface\":").Append(JsonString(rec.Surface));
        sb.Append(",\"entries\":[");
        for (int e = 0; e < rec.Entries.Count; e++)
        {
            if (e > 0) sb.Append(',');
            var ent = rec.Entries[e];
            sb.Append('{');
            sb.Append("\"pos\":").Append(JsonString(ent.Pos));
            if (ent.Lemma.Length > 0) sb.Append(",\"lemma\":").Append(JsonString(ent.Lemma));
            // The written names are among the spellings ParseGender accepts, so a saved file loads
            // back to the same gender. Unknown is omitted, and it reads back as Unknown.
            string? genderStr = ent.Gender switch { Gender.Masculine => "male", Gender.Feminine => "female", Gender.Neuter => "neutral", _ => null };
            if (genderStr is not null) sb.Append(",\"gender\":").Append(JsonString(genderStr));
            string? degreeStr = ent.Degree switch { Degree.Positive => "positive", Degree.Comparative => "comparative", Degree.Superlative => "superlative", _ => null };
            if (degreeStr is not null) sb.Append(",\"degree\":").Append(JsonString(degreeStr));
            if (ent.Attributes.Count > 0)
            {
                sb.Append(",\"attributes\":[");
                for (int a = 0; a < ent.Attributes.Count; a++) { if (a > 0) sb.Append(','); sb.Append(JsonString(ent.Attributes[a])); }
                sb.Append(']');
            }
            if (ent.Polarity != Polarity.None)
                sb.Append(",\"polarity\":").Append(JsonString(ent.Polarity == Polarity.More ? "more" : "less"));
            if (ent.Gradable) sb.Append(",\"gradable\":true");
            // Feature bits live in one bitflag (serialized here, parsed in
            // ParseRecord through LexFeatureTag.Parse). Records that lack
            // "features" load as LexFeature.None with KindBucket=null.
            var featTags = LexFeatureTag.ToTags(ent.Features, ent.KindBucket).ToList();
            if (featTags.Count > 0)
            {
                sb.Append(",\"features\":[");
                for (int f = 0; f < featTags.Count; f++) { if (f > 0) sb.Append(','); sb.Append(JsonString(featTags[f])); }
                sb.Append(']');
            }
            // Senses with an empty list are omitted from the output. An entry without a "senses"
            // property parses back to an empty list, so the round trip holds.
            if (ent.Senses.Count > 0)
            {
                sb.Append(",\"senses\":[");
                for (int s = 0; s < ent.Senses.Count; s++)
                {
                    if (s > 0) sb.Append(',');
                    var sense = ent.Senses[s];
                    sb.Append("{\"id\":").Append(sense.Id).Append(",\"gloss\":").Append(JsonString(sense.Gloss)).Append('}');
                }
                sb.Append(']');
            }
            sb.Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// This is a hand-written JSON string encoder. Only the quote, the backslash and control
    /// characters below 0x20 are escaped, and everything else, including non-ASCII text, is written
    /// as is.
    /// </summary>
    private static string JsonString(string s)
    {
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }
}
