using System;
using System.Collections;
using System.Collections.Generic;

namespace Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>
/// GM.T1 CS-3 — arena-backed in-memory grammar-triple store. Interned strings + fixed-width
/// rows replace object-per-fact retention of <see cref="Record"/> /
/// <see cref="Source"/> / <see cref="EntityRef"/> graphs; records are materialized on demand.
/// <para>
/// Single-threaded; not concurrent-read.
/// </para>
/// </summary>
public sealed class Store {
    /// <summary>Flag bits on <see cref="Row.Flags"/> — subject/object entity-id presence and
    /// per-triple copular/modality annotations.</summary>
    private const byte FlagSubjEntity = 1 << 0, FlagHasObj = 1 << 1, FlagObjEntity = 1 << 2,
        FlagObjIndefinite = 1 << 3, FlagCueVoiceKnown = 1 << 4, FlagCuePassive = 1 << 5,
        FlagObjDefinite = 1 << 6, FlagHedged = 1 << 7;

    private readonly RecordsView _view;

    public Store() => _view = new RecordsView(this);

    /// <summary>Packed fact rows in append order.</summary>
    private readonly List<Row> _rows = new();

    /// <summary>Index: subject entity key → row indices.</summary>
    private readonly Dictionary<string, List<uint>> _bySubj = new();

    /// <summary>Index: object entity key → row indices.</summary>
    private readonly Dictionary<string, List<uint>> _byObj = new();

    /// <summary>Index: verb text → row indices.</summary>
    private readonly Dictionary<string, List<uint>> _byVerb = new();

    /// <summary>Index: loose surface/alias key → row indices, for subjects whose lowercased surface
    /// differs from their entity key (entity-id index above is unchanged). BUG-62-FOLLOWUP-A.</summary>
    private readonly Dictionary<string, List<uint>> _bySubjSurface = new();

    /// <summary>Index: HEAD noun of a multi-token entity subject → row indices. Lets a bare "dog"
    /// find it even when the fact is keyed on "old dog" / "the old dog" (entity-id index above is
    /// unchanged). BUG-61-COREF-DEEPDIVE. Head = first or last word of the subject surface.</summary>
    private readonly Dictionary<string, List<uint>> _bySubjHead = new();

    /// <summary>Index: head noun of a multi-token <b>object</b> → row indices. Symmetric with
    /// <see cref="_bySubjHead"/>: CC.42 object-side bare-head fallback, so an object "the big
    /// bed" matches a bare "bed" query on the reverse/enumeration path. CC.45 Wave 4.</summary>
    private readonly Dictionary<string, List<uint>> _byObjHead = new();

    /// <summary>Set of (subjEntityKey|verb|objEntityKey|articleId|sentenceIdx) keys used to
    /// enforce the Option-A dedup invariant without allocating a Record for the lookup.</summary>
    private readonly HashSet<DedupKey> _seen = new();

    #region String / source interning

    /// <summary>Intern table: stringId → string.</summary>
    private readonly List<string> _strings = new();

    /// <summary>Lookup: string → stringId.</summary>
    private readonly Dictionary<string, int> _stringIds = new(StringComparer.Ordinal);

    /// <summary>Source intern table: sourceId → Source object.</summary>
    private readonly List<Source> _sources = new();

    /// <summary>Lookup: Source → sourceId (-1 = null/absent).</summary>
    private readonly Dictionary<Source, int> _sourceIds = new();

    #endregion

    /// <summary>All packed fact rows, in append order, exposed as materialized
    /// <see cref="Record"/>s. This is a read-only <b>view</b> — it does not allocate a List
    /// snapshot per access (the pre-CS-3 backing List&lt;Record&gt; did). Callers that need mutation
    /// (clear, remove, rewrite) call the typed entry points below.</summary>
    public IReadOnlyList<Record> Records => _view;

    /// <summary>Number of stored facts.</summary>
    public int Count => _rows.Count;

    /// <summary>True when the store holds no facts.</summary>
    public bool IsEmpty => _rows.Count == 0;

    // ---- read-only index access (verb-internal use only) ------------------------------------
    /// <summary>Read-only subject entity-key index (verb-internal only — callers use
    /// <see cref="Query"/>/<see cref="QueryCount"/>).</summary>
    public IReadOnlyDictionary<string, List<uint>> BySubj => _bySubj;

    /// <summary>Read-only object entity-key index (verb-internal only).</summary>
    public IReadOnlyDictionary<string, List<uint>> ByObj => _byObj;

    /// <summary>Read-only object-head index (verb-internal only).</summary>
    public IReadOnlyDictionary<string, List<uint>> ByObjHead => _byObjHead;

    /// <summary>Read-only verb-surface index (verb-internal only).</summary>
    public IReadOnlyDictionary<string, List<uint>> ByVerb => _byVerb;

    /// <summary>Records one triple; returns the new record id, or null if it is a duplicate of an
    /// existing (subj,verb,obj,article,sentence) fact (Option-A dedup). Matches the legacy Store's
    /// dedup-by-semantic-key contract.</summary>
    public uint? RecordFact(Triple t, uint articleId) =>
        RecordFactWithSource(t, articleId, null);

    /// <summary>
    /// <see cref="RecordFact(Triple, uint)"/> with full provenance (CC.28 Wave 5c): stores the
    /// source the substrate was built from (article/resume line) so it can later be retracted
    /// by name. <paramref name="provenance"/> null = untagged.
    /// </summary>
    public uint? RecordFactWithSource(Triple t, uint articleId, Source? provenance) {
        ArgumentNullException.ThrowIfNull(t);
        var subj = EntityRef.From(t.Subject);
        var obj = t.Object is null ? null : EntityRef.From(t.Object);
        var subjKey = subj.Key();
        var objKey = obj is null ? string.Empty : obj.Key();
        // The sentence index is cast from its signed form, so a negative index wraps to a large
        // uint; the same cast is used in Pack, so the key and the stored row agree.
        var key = new DedupKey(subjKey, t.Verb, objKey, articleId, (uint)t.SentenceIndex);
        // The key excludes modifiers, tense, level and provenance, so a second extraction of the
        // same fact with different annotations is dropped, and the first one stored wins.
        if (!_seen.Add(key)) return null;

        var rec = Pack(subj, t.Relation, t.Verb, obj, string.Join("|", t.Modifiers),
            articleId, (uint)t.SentenceIndex, provenance, t.Tense, t.ObjectIndefinite,
            t.SubordIntroducer ?? string.Empty, t.Level, t.RetractCondition ?? string.Empty,
            t.Coordination ?? string.Empty, t.CueVoice, t.ObjectDefinite, t.Hedged);
        var idx = Append(rec);
        AppendIndex(_bySubj, subjKey, idx);
        AppendSurfaceIndex(subj, idx);
        AppendHeadIndex(_bySubjHead, subj, idx);
        // An absent object leaves objKey empty, and the object indexes are skipped; an object
        // whose key comes out empty is also left out of them.
        if (objKey.Length > 0) { AppendIndex(_byObj, objKey, idx); AppendHeadIndex(_byObjHead, obj!, idx); }
        // The verb is interned first, so the index key and the row's verb column share one string
        // instance.
        AppendIndex(_byVerb, InternString(t.Verb), idx);
        return idx;
    }

    /// <summary>Append a fully-populated record (used by MergeFrom + the legacy Load path). Bypasses
    /// dedup-by-Triple-key — call only on records already known to be unique.</summary>
    public uint LoadRecord(Record rec) {
        ArgumentNullException.ThrowIfNull(rec);
        var subjKey = rec.Subj.Key();
        var objKey = rec.Obj is null ? string.Empty : rec.Obj.Key();
        var idx = Append(Pack(rec.Subj, rec.Relation, rec.Verb, rec.Obj,
            rec.ModifiersJoined, rec.ArticleId, rec.SentenceIdx, rec.Provenance, rec.Tense,
            rec.ObjectIndefinite, rec.SubordIntroducer, rec.Level, rec.RetractCondition,
            rec.Coordination, rec.CueVoice, rec.ObjectDefinite, rec.Hedged));
        AppendIndex(_bySubj, subjKey, idx);
        AppendSurfaceIndex(rec.Subj, idx);
        AppendHeadIndex(_bySubjHead, rec.Subj, idx);
        if (objKey.Length > 0) { AppendIndex(_byObj, objKey, idx); AppendHeadIndex(_byObjHead, rec.Obj!, idx); }
        AppendIndex(_byVerb, InternString(rec.Verb), idx);
        // LoadRecord adds its key to _seen after appending, so later RecordFact calls for the same
        // fact are rejected even though this call itself skips the check.
        _seen.Add(new DedupKey(subjKey, rec.Verb, objKey, rec.ArticleId, rec.SentenceIdx));
        return idx;
    }

    /// <summary>Add a row under its LOWERCASED surface-alias key, only when it
    /// differs from the entity-id key (BUG-62-FOLLOWUP-A — the loose tier the strict typed-entity
    /// lookup misses, e.g. apostrophe off, lost casing).</summary>
    private void AppendSurfaceIndex(EntityRef subj, uint row) {
        var alias = subj.Surface.Trim().ToLowerInvariant();
        if (alias.Length == 0) return;
        // When the lowercased surface already equals the entity key, the row is reachable via
        // _bySubj, so adding it here too would make QueryAllBySurface return it twice.
        if (string.Equals(subj.Key(), alias, StringComparison.Ordinal)) return;
        AppendIndex(_bySubjSurface, alias, row);
    }

    /// <summary>Additionally indexes a multi-token entity's HEAD word — its first word and (when
    /// distinct) its last word — so a bare common noun resolves a row keyed on "old dog" /
    /// "the old dog". Only when the surface really has 2+ tokens: a single-word alias adding a head
    /// is the entity-id index's job (BUG-61-COREF-DEEPDIVE).</summary>
    private static void AppendHeadIndex(Dictionary<string, List<uint>> index, EntityRef entity, uint row) {
        var alias = entity.Surface.Trim().ToLowerInvariant();
        var first = alias.IndexOf(' ');
        // For a single-token surface the word is the whole name, so no head entry is added; for
        // example "dog" adds nothing here.
        if (first < 0) return; // single-token: no head to add
        var head = alias[..first];
        // For "the old dog" the first word is "the" and the last is "dog", so both are indexed;
        // with two spaces in a row, the empty piece is skipped by the length checks below.
        var last = alias[(alias.LastIndexOf(' ') + 1)..];
        if (head.Length > 0) AppendIndex(index, head, row);
        // A surface such as "dog dog" would otherwise list the same row twice under one key.
        if (last.Length > 0 && !string.Equals(last, head, StringComparison.Ordinal)) AppendIndex(index, last, row);
    }

    #region Query (forward + reverse lookups)

    /// <summary>Returns records whose subject matches <paramref name="subjKey"/> (an entity-id key).</summary>
    public List<Record> Query(string subjKey, string? verbFilter = null)
        => QueryIndex(_bySubj, subjKey, verbFilter);

    /// <summary>BUG-62-FOLLOWUP-A — loose fallback: records whose subject SURFACE
    /// (lowercase/trimmed) matches; verbFilter compared case-insensitively. Consulted by
    /// Knowledge after the strict typed-entity <see cref="Query"/> misses.</summary>
    public List<Record> QueryBySurface(string surfaceLower, string? verbFilter = null)
        => QueryIndex(_bySubjSurface, surfaceLower, verbFilter);

    /// <summary>BUG-61-COREF-DEEPDIVE — facts about the ENTITY called <paramref name="surface"/>
    /// from both the strict entity-id index and the loose surface-alias index. A fact is only ever
    /// indexed under one of the two for a given key — the surface alias is skipped when it equals
    /// the entity-id key — so concatenating them is honest, not a double-count. The no-resolver twin
    /// of <see cref="Query"/>+<see cref="QueryBySurface"/>, used on the answer path.</summary>
    public List<Record> QueryAllBySurface(string surface, string? verbFilter = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Both lookups use the trimmed, lowercased key, so an entity key with capitals is only
        // found when it is stored in lowercase.
        var key = surface.Trim().ToLowerInvariant();
        var hits = QueryIndex(_bySubj, key, verbFilter);
        // The verb filter is applied to each half separately before the lists are joined;
        // entity-index hits come first.
        hits.AddRange(QueryIndex(_bySubjSurface, key, verbFilter));
        return hits;
    }

    /// <summary>Head-noun index query (forward) — BUG-61-COREF-DEEPDIVE secondary fallback. Surface
    /// remains primary at the Knowledge layer.</summary>
    public List<Record> QueryByHead(string headLower, string? verbFilter = null)
        => QueryIndex(_bySubjHead, headLower, verbFilter);

    /// <summary>Reverse query: records whose OBJECT matches <paramref name="objKey"/> (entity-id key).
    /// "Who/what X" lands here when X is a thing queried on its object side, so object-side fact
    /// sets are attached to the right entity rather than collapsed onto the subject.</summary>
    public List<Record> QueryReverse(string objKey, string? verbFilter = null)
        => QueryIndex(_byObj, objKey, verbFilter);

    /// <summary>CC.42/CC.45: reverse HEAD query — records whose object's first/last noun equals
    /// <paramref name="headLower"/>. Object-side mirror of <see cref="QueryByHead"/>; surface stays
    /// primary, head is the loose fallback.</summary>
    public List<Record> QueryReverseByHead(string headLower, string? verbFilter = null)
        => QueryIndex(_byObjHead, headLower, verbFilter);

    private List<Record> QueryIndex(Dictionary<string, List<uint>> index, string key, string? verbFilter)
    {
        var hits = new List<Record>();
        if (!index.TryGetValue(key, out var rows)) return hits;
        foreach (var rowIdx in rows)
        {
            // The verb filter matches case-insensitively against the stored verb, while index keys
            // themselves match exactly, so a different casing of the key misses.
            if (verbFilter is not null && !string.Equals(_strings[_rows[(int)rowIdx].Verb],
                verbFilter, StringComparison.OrdinalIgnoreCase))
                continue;
            hits.Add(Materialize((int)rowIdx));
        }
        return hits;
    }

    /// <summary>Counts records whose subject matches <paramref name="subjKey"/> (entity-id key)
    /// without materializing them — replaces <c>Records.Count(r =&gt; r.Subj.Key() == subjKey)</c>.</summary>
    public int QueryCount(string subjKey, string? verbFilter = null)
        => CountIndex(_bySubj, subjKey, verbFilter);

    /// <summary>Counts records whose OBJECT matches <paramref name="objKey"/> — the reverse sibling
    /// of <see cref="QueryReverse"/>, used for count validation.</summary>
    public int QueryReverseCount(string objKey, string? verbFilter = null)
        => CountIndex(_byObj, objKey, verbFilter);

    private int CountIndex(Dictionary<string, List<uint>> index, string key, string? verbFilter)
    {
        if (!index.TryGetValue(key, out var rows)) return 0;
        // With no verb filter the row list length is the answer, so no row is touched and no
        // string lookup happens.
        if (verbFilter is null) return rows.Count;
        var n = 0;
        foreach (var rowIdx in rows)
            if (string.Equals(_strings[_rows[(int)rowIdx].Verb], verbFilter, StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }
    #endregion

    #region MergeFrom (additive, dedup-by-key)

    /// <summary>Additively imports every record from <paramref name="other"/>, skipping any that
    /// would violate the Option-A invariant. Returns the number of records copied (dups + self are
    /// skipped, matching the legacy Store contract).</summary>
    public int MergeFrom(Store other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Merging a store into itself would enumerate the live view while LoadRecord appends to
        // the same rows, so the loop would never reach the end; returning 0 avoids that.
        if (ReferenceEquals(other, this)) return 0;
        var added = 0;
        foreach (var r in other.Records)
        {
            var subjKey = r.Subj.Key();
            var objKey = r.Obj is null ? string.Empty : r.Obj.Key();
            var key = new DedupKey(subjKey, r.Verb, objKey, r.ArticleId, r.SentenceIdx);
            // The key is checked here instead of inside LoadRecord because LoadRecord bypasses
            // dedup; a fact already seen in this store, or repeated within other, is counted as
            // skipped.
            if (_seen.Contains(key)) continue;
            LoadRecord(r); // LoadRecord adds to _seen
            added++;
        }
        return added;
    }

    #endregion

    #region PublicProjection (privacy-class filter)

    /// <summary>Returns a NEW Store containing only non-Private facts (Public + Examples) — the
    /// one place privacy is enforced.</summary>
    public Store PublicProjection()
    {
        var projection = new Store();
        foreach (var r in Records)
        {
            var prov = r.Provenance;
            // Records without provenance are treated as public and kept.
            if (prov is not null && prov.Kind.PrivacyClass() == SourceClass.Private) continue;
            // LoadRecord is used without dedup, which is sound only because each fact appears once
            // in this store.
            projection.LoadRecord(r);
        }
        return projection;
    }

    #endregion

    #region Clear / Remove / Rewrite

    /// <summary>Drops all stored records, indexes and intern tables.</summary>
    public void Clear()
    {
        _rows.Clear();
        _bySubj.Clear();
        _bySubjSurface.Clear();
        _bySubjHead.Clear();
        _byObjHead.Clear();
        _byObj.Clear();
        _byVerb.Clear();
        _seen.Clear();
        _strings.Clear();
        _stringIds.Clear();
        _sources.Clear();
        _sourceIds.Clear();
    }

    /// <summary>Removes every record for which <paramref name="predicate"/>(r) is true (which must
    /// materialize the record — use only off the hot path), rebuilding all indexes. Returns the
    /// removed records.</summary>
    public List<Record> RemoveRecords(Func<Record, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        var kept = new List<Record>(_rows.Count);
        var removed = new List<Record>();
        for (int i = 0; i < _rows.Count; i++)
        {
            var r = Materialize(i);
            if (predicate(r)) removed.Add(r);
            else kept.Add(r);
        }

        // Clear wipes the intern tables too, so row string ids and source ids from before the
        // rebuild are no longer valid; the kept records are already materialized, which is why
        // they can be reloaded afterwards.
        Clear();
        // Reloading reassigns row indices from 0 in kept order, so any row index a caller held
        // from before the removal may now point to a different fact.
        foreach (var r in kept) LoadRecord(r);
        return removed;
    }

    /// <summary>Value transform over every record (ResetDeclarativeTruth's verb-donor
    /// relabel): materialize each row, run <paramref name="transform"/>, rebuild indexes once at
    /// the end. Returns how many records actually changed (counted on Record-equality rather than
    /// reference).</summary>
    public int RewriteRecords(Func<Record, Record> transform)
    {
        ArgumentNullException.ThrowIfNull(transform);
        var rewritten = new List<Record>(_rows.Count);
        int changed = 0;
        for (int i = 0; i < _rows.Count; i++)
        {
            var before = Materialize(i);
            var after = transform(before);
            // The reference check first skips the Equals call when the transform hands back the
            // same object; a new but equal record is not counted as changed.
            if (!ReferenceEquals(after, before) && !after.Equals(before)) changed++;
            rewritten.Add(after);
        }
        // LoadRecord does not dedup, so a transform that maps two records onto the same key keeps
        // both rows, and _seen ends up holding that key once.
        Clear();
        foreach (var r in rewritten) LoadRecord(r);
        return changed;
    }

    #endregion

    /// <summary>Reconstitutes a <see cref="Record"/> snapshot for row <paramref name="i"/>.</summary>
    private Record Materialize(int i)
    {
        var row = _rows[i];
        // The flag bit decides whether an entity id is present; a raw value of 0 with the bit
        // clear means no entity, not entity 0.
        var subjEntity = (row.Flags & FlagSubjEntity) == 0 ? (EntityId?)null : new EntityId(row.SubjEntityRaw);
        var subj = new EntityRef(subjEntity, _strings[row.SubjSurface], row.SubjSense);

        EntityRef? obj = null;
        if ((row.Flags & FlagHasObj) != 0)
        {
            var oEnt = (row.Flags & FlagObjEntity) == 0 ? (EntityId?)null : new EntityId(row.ObjEntityRaw);
            obj = new EntityRef(oEnt, _strings[row.ObjSurface], row.ObjSense);
        }

        // A source index of -1 marks a fact with no provenance; real ids start at 0.
        var src = row.SourceIdx < 0 ? null : _sources[row.SourceIdx];
        return new Record(
            subj, row.Relation, _strings[row.Verb], obj,
            _strings[row.Modifiers],
            row.ArticleId, row.SentenceIdx, src, row.Tense,
            (row.Flags & FlagObjIndefinite) != 0,
            _strings[row.Subord],
            row.Level,
            _strings[row.RetractCond],
            _strings[row.Coordination],
            (row.Flags & FlagCueVoiceKnown) == 0 ? ClauseVoice.Unknown
                : ((row.Flags & FlagCuePassive) != 0 ? ClauseVoice.Passive : ClauseVoice.Active),
            (row.Flags & FlagObjDefinite) != 0,
            (row.Flags & FlagHedged) != 0);
    }

    /// <summary>Packs a record into a <see cref="Row"/>. String ids come from the intern table;
    /// source from the source intern table.</summary>
    private Row Pack(
        EntityRef subj, TripleRelation relation, string verb, EntityRef? obj,
        string modifiersJoined, uint articleId, uint sentenceIdx, Source? provenance,
        FactTense tense, bool objectIndefinite, string subordIntroducer, GeneralizationLevel level,
        string retractCondition, string coordination, ClauseVoice cueVoice,
        bool objectDefinite = false, bool hedged = false)
    {
        byte flags = 0;
        uint subjEntityRaw = 0;
        if (subj.EntityId is { } se) { flags |= FlagSubjEntity; subjEntityRaw = se.Value; }
        if (objectIndefinite) flags |= FlagObjIndefinite;
        if (objectDefinite) flags |= FlagObjDefinite;
        if (hedged) flags |= FlagHedged;
        // Voice needs two bits: the first says voice is known, and the second says passive rather
        // than active. Unknown leaves both clear.
        if (cueVoice != ClauseVoice.Unknown) { flags |= FlagCueVoiceKnown; if (cueVoice == ClauseVoice.Passive) flags |= FlagCuePassive; }

        // With no object these columns stay 0, and string id 0 is whatever was interned first, so
        // readers must check FlagHasObj before using them.
        int objSurface = 0;
        uint objEntityRaw = 0;
        byte objSense = 0;
        if (obj is not null)
        {
            flags |= FlagHasObj;
            // Object strings are interned before the subject surface, because the subject is only
            // interned when the Row is built below; so id order follows call order, not field
            // order.
            objSurface = InternStringId(obj.Surface);
            objSense = obj.SenseId;
            if (obj.EntityId is { } oe) { flags |= FlagObjEntity; objEntityRaw = oe.Value; }
        }

        return new Row(
            InternStringId(subj.Surface),
            subjEntityRaw,
            subj.SenseId,
            relation,
            InternStringId(verb),
            objSurface,
            objEntityRaw,
            objSense,
            InternStringId(modifiersJoined),
            articleId,
            sentenceIdx,
            provenance is null ? -1 : InternSourceId(provenance),
            flags,
            tense,
            InternStringId(subordIntroducer ?? string.Empty),
            level,
            InternStringId(retractCondition ?? string.Empty),
            InternStringId(coordination ?? string.Empty));
    }

    private uint Append(Row row)
    {
        // A row's index is its position in _rows; every index list stores these positions, so rows
        // can only be appended, and removal goes through a full rebuild.
        var idx = (uint)_rows.Count;
        _rows.Add(row);
        return idx;
    }

    private int InternStringId(string s)
    {
        // The lookup is ordinal, so strings that differ only in case get separate ids.
        if (_stringIds.TryGetValue(s, out var id)) return id;
        id = _strings.Count;
        _strings.Add(s);
        _stringIds[s] = id;
        return id;
    }

    private string InternString(string s) => _strings[InternStringId(s)];

    private int InternSourceId(Source src)
    {
        // Sources are compared by their own equality, so equal Source values share one id.
        if (_sourceIds.TryGetValue(src, out var id)) return id;
        id = _sources.Count;
        _sources.Add(src);
        _sourceIds[src] = id;
        return id;
    }

    private static void AppendIndex(Dictionary<string, List<uint>> idx, string key, uint row)
    {
        if (!idx.TryGetValue(key, out var list)) { list = new List<uint>(); idx[key] = list; }
        list.Add(row);
    }

    /// <summary>A fixed-width packed fact row. The surface/verb/modifier strings are interned via the
    /// store's string table; absent columns (subject entity, object entity, object) are flagged
    /// off in the flags byte and their value columns left at 0.</summary>
    private readonly record struct Row(
        int SubjSurface,
        uint SubjEntityRaw,
        byte SubjSense,
        TripleRelation Relation,
        int Verb,
        int ObjSurface,
        uint ObjEntityRaw,
        byte ObjSense,
        int Modifiers,
        uint ArticleId,
        uint SentenceIdx,
        int SourceIdx,
        byte Flags,
        FactTense Tense,
        int Subord,
        GeneralizationLevel Level,
        int RetractCond,
        int Coordination);

    /// <summary>Cheap (subjKey|verb|objKey|article|sentence) dedup key — easier than a Record-typed
    /// Set because Record.Equals keeps Modifiers / Level / etc. which differ across extraction runs.
    /// Option-A invariant: a fact may only be recorded once per (subj,verb,obj,
    /// article,sentence).</summary>
    private readonly record struct DedupKey(string SubjKey, string Verb, string ObjKey, uint ArticleId, uint SentenceIdx);

    /// <summary>Read-only Record view over the store's packed rows. Materializes one Record snapshot
    /// per element access and NEVER copies the row list. The view is live: it
    /// reflects later appends/rewrites.</summary>
    private sealed class RecordsView : IReadOnlyList<Record>
    {
        private readonly Store _store;
        public RecordsView(Store store) => _store = store;

        /// <summary>
        /// Each access builds a new Record, so reading the same index twice yields two separate but
        /// equal snapshots.
        /// </summary>
        public Record this[int index] => _store.Materialize(index);

        public int Count => _store._rows.Count;

        public IEnumerator<Record> GetEnumerator()
        {
            // The count is re-read on every step, so rows appended while enumerating are also
            // yielded.
            for (int i = 0; i < _store._rows.Count; i++)
                yield return _store.Materialize(i);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
