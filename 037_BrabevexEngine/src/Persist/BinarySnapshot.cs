using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.CodeGraph;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Persist;

/// <summary>
/// Compact binary snapshot of the live substrate: vocab, entities, and
/// articles with their full multi-tier sequence tables + triples, followed
/// by the optional stores. Tokens are u32 and strings are length-prefixed
/// UTF-8 rather than JSON arrays.
///
/// From v4 on, every distinct string referenced by article triples and
/// grammar records (verbs, surfaces, modifiers, source URLs) is interned
/// into a string table ahead of the article block, and references are
/// written as i32 indices.
///
/// Layout:
///   header:    [4 byte magic "TLOS"] [u16 version] [u16 ingest epoch]
///   vocab:     [i32 count] x N { surface, display, class, gender, verb flag,
///              lemma, case counts, features, kind bucket }
///   entities:  [i32 count] x N { [u32 canonical][i32 aliases_len][u32...] }
///   strings:   [i32 count] x N { [i32 len][bytes] }
///   sources:   [i32 count] x N { [u8 kind][i32 url_idx][u64 fetched_at] }
///   articles:  [i32 count] then per article:
///              [u32 id][i32 src_len][bytes src][u32 subj][f32 quality]
///              [i32 sentence_count][lead tokens][n-gram tables x5 + sentence-initial]
///              [i32 triples_count] then per triple:
///                [u8 relation][i32 sent_idx][i32 introducer_idx][i32 verb_idx]
///                [subject entity][u8 obj_present][object entity if present]
///                [i32 mods_count] then [i32 mod_idx] x N
///   then compounds, grammar triples, preferences, n-grams, seen sources,
///   fact strengths, senses, code graph, bridge, tools, tool specs,
///   public n-grams, quantities, and the constituent grammar.
/// </summary>
public static class BinarySnapshot
{
    // Each format change appends or extends a section; the reader gates
    // every section on the file's version.
    public const ushort CurrentVersion = 30;
    /// <summary>
    /// Files from version 1 up to CurrentVersion load. Each section's reader supplies defaults for
    /// fields its version lacks.
    /// </summary>
    private const ushort MinSupportedVersion = 1;

    /// <summary>
    /// Ingest epoch this engine build runs on — the compat header
    /// (<c>BrainCompat</c>) stamp, recorded in the manifest at write
    /// and asserted at read. Bump it when the BUILD changes: the
    /// grammar's structural contract, a scorer-time normalization
    /// that invalidates reference baselines, or the auto-scorer's
    /// reference-key derivation (a summary-token count, not langue).
    /// NOT bumped for plain ingest-content additions — a strict
    /// superset of articles keeps the epoch, so brains merge /split
    /// without a forced regeneration. Epoch 1 was the 4.2 rename
    /// (the retired "langue" namespace); epoch 2 the treebank-
    /// pipeline build.
    /// </summary>
    public const ushort IngestEpoch = 2;

    private static ReadOnlySpan<byte> Magic => "TLOS"u8;

    /// <summary>
    /// Write the live substrate to <paramref name="stream"/>. Compounds,
    /// grammar triples, preferences, and n-grams are optional so
    /// callers that haven't been wired up write empty sections — the
    /// reader handles both shapes.
    /// </summary>
    public static void Write(
        Stream stream,
        Vocab.Vocab vocab,
        EntityStore entities,
        ArticleStore articles,
        CompoundStore? compounds = null,
        GrammarTriples.Store? grammar = null,
        SensePreferenceStore? preferences = null,
        NgramOracle? ngrams = null,
        SeenSources? seen = null,
        FactStrengthStore? strengths = null,
        Brabevex.Engine.Substrate.CodeGraph.Store? code = null,
        Brabevex.Engine.Substrate.Bridge.Store? bridge = null,
        Brabevex.Engine.Substrate.Tools.ToolRegistry? tools = null,
        Brabevex.Engine.Substrate.Tools.ToolSpecStore? toolSpecs = null,
        Brabevex.Engine.Substrate.QuantityStore? quantities = null,
        Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar? constituentGrammar = null,
        ushort ingestEpoch = IngestEpoch)
    {
        // Only the stream and the first three stores are required. Every other store defaults to
        // an empty instance when written.
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);

        // leaveOpen keeps the caller's stream usable after the writer is disposed. The caller owns
        // the stream.
        using var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);

        // The header is magic, then version, then ingest epoch, 8 bytes in all, and Read checks it
        // in that order.
        w.Write(Magic);
        w.Write(CurrentVersion);
        // Header compat stamp: the ingest epoch (Reserved pre-v30).
        w.Write(ingestEpoch);

        var compoundsToWrite = compounds ?? new CompoundStore();
        // A null grammar store is replaced before collection so that CollectTables and
        // WriteGrammarTriples both walk the same (possibly empty) store.
        var grammarToWrite = grammar ?? new GrammarTriples.Store();
        // String table: collect every string the file references
        // into a single writer-side interning structure, write the
        // table first, then refer by index from the article and
        // grammar-triple sections. The dominant verb strings
        // ("asked_her", "invited", etc.) repeat across thousands of
        // triples; lifting them out of inline bytes shrinks the file
        // and makes serialization allocate far less.
        var (strings, sources) = CollectTables(articles, grammarToWrite);

        // Meta first so the reader knows what's coming.
        WriteVocab(w, vocab);
        WriteEntities(w, entities);
        // Order matters here. The string table precedes the source table because source rows carry
        // URL indices into it, and both precede the articles and grammar triples that reference
        // them. The reader consumes them in this same order.
        WriteStringTable(w, strings);
        WriteSourceTable(w, sources, strings);
        // Article triples write string indices, so the article block must come after the string
        // table is on disk.
        WriteArticles(w, articles, strings);
        WriteCompounds(w, compoundsToWrite);
        // Grammar records use both tables: strings for text fields, sources for provenance
        // indices.
        WriteGrammarTriples(w, grammarToWrite, strings, sources);
        WritePreferences(w, preferences ?? new SensePreferenceStore());
        // The same oracle is written twice: WriteNgrams stores its raw counts here, and
        // WritePublicNgrams later stores its public counts. Both sections come from one instance.
        WriteNgrams(w, ngrams ?? new NgramOracle());
        WriteSeenSources(w, seen ?? new SeenSources());
        WriteFactStrengths(w, strengths ?? new FactStrengthStore());
        // Senses appended after feedbackStrengths: a v8 reader stops
        // cleanly at feedbackStrengths' end, a v9 reader applies them.
        WriteSenses(w, vocab);
        // Code-graph facts appended after senses: v8/v9 readers stop
        // at senses' end, v10 readers read this section.
        WriteCodeGraph(w, code ?? new Brabevex.Engine.Substrate.CodeGraph.Store());
        // NL↔code bridge edges appended after the code graph (v11):
        // v8–v10 readers stop at the code graph's end, v11 readers
        // read this section.
        WriteBridge(w, bridge ?? new Brabevex.Engine.Substrate.Bridge.Store());
        // Tool registry appended after the bridge (v12): older
        // readers stop at the bridge's end, v12+ readers read this
        // section to restore the CodeAction tool surface.
        WriteTools(w, tools ?? new Brabevex.Engine.Substrate.Tools.ToolRegistry());
        // Tool verification specs appended after the tool registry (v13).
        WriteToolSpecs(w, toolSpecs ?? new Brabevex.Engine.Substrate.Tools.ToolSpecStore());
        // v16+ — English n-gram sections appended after the tool specs.
        // Pre-v16 readers stop at the tool-spec section's end and never
        // see the n-gram sections.
        WritePublicNgrams(w, ngrams ?? new NgramOracle());
        // Typed-quantity store appended after the English n-grams (v23).
        // Older readers stop at the n-gram end and never see this.
        WriteQuantities(w, quantities ?? new QuantityStore());
        // Induced constituent grammar appended last (v26). Older readers
        // stop at the quantity end; a present-flag guards the optional member.
        WriteConstituentGrammar(w, constituentGrammar);
    }

    /// <summary>
    /// The public projection of a brain: ONLY Wikipedia-derived learned
    /// language — vocab, compounds, KIND senses, the v5–v8 learned-
    /// language namespaces, the English n-gram oracle, and the seen-source
    /// dedup manifest.
    ///
    /// Deliberately OMITTED: episodic articles and grammar triples, the
    /// entity store, preferences, fact strengths, and the code graph —
    /// exactly what <see cref="Ingestion.Log.BrainCompat.LanguageFacts"/>
    /// treats as user/session-local. A public unit therefore contains no
    /// captured dialogue and none of the <c>c6d585e</c>-banned
    /// <c>(PERSON, visited, capital)</c> contamination class.
    /// <c>SeenSources.Digest</c> is tied to episodic state, so it travels
    /// as empty — on load the public unit's dedup manifest is empty while
    /// its ingested articles persist, which is the privacy boundary working
    /// as designed (re-ingesting a known source is idempotent, not
    /// corrupting).
    /// </summary>
    public static void WriteLanguageBrain(
        Stream stream,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        NgramOracle ngrams,
        SeenSources seen)
        => Write(stream, vocab,
            new EntityStore(), new ArticleStore(), compounds, null, null,
            ngrams, seen, null, null, null, null, null, null, null);

    /// <summary>
    /// Write the shareable episodic unit: the public language core (as
    /// <see cref="WriteLanguageBrain"/>) PLUS the public projection of the
    /// episodic knowledge — the entity store's public projection, and
    /// English grammar triples filtered to public sources.
    ///
    /// What stays local still: dialogue / terminal / self-taught grammar
    /// triples, all code / test grammar, fact strengths, preferences,
    /// seen-sources, and the raw (non-spaceless) n-gram sections.
    /// </summary>
    public static void WritePublicUnit(
        Stream stream,
        Vocab.Vocab vocab,
        EntityStore entities,
        CompoundStore compounds,
        GrammarTriples.Store grammar,
        NgramOracle ngrams)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(ngrams);

        // Keep only the grammar triples whose provenance is a public source.
        var publicGrammar = new GrammarTriples.Store();
        // Records without provenance are dropped, as are those whose source kind is not classed as
        // Public.
        foreach (var rec in grammar.Records)
        {
            var src = rec.Provenance;
            if (src is not null
                && Brabevex.Engine.Substrate.SourceKindExtensions.PrivacyClass(src.Kind)
                    == SourceClass.Public)
            {
                publicGrammar.LoadRecord(rec);
            }
        }
        // Entities are projected separately from articles. Articles are never shipped by this
        // method.
        var publicEntities = entities.PublicProjection();

        // Episodic ARTICLES stay local: the unit ships the public entity
        // projection and just the public grammar triples.
        Write(stream, vocab, publicEntities, new ArticleStore(),
            compounds, publicGrammar, null,
            ngrams.PublicProjection(), seen: null);
    }

    public static Snapshot Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // leaveOpen leaves ownership of the stream with the caller.
        using var r = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);

        Span<byte> magic = stackalloc byte[4];
        // Read may return fewer than 4 bytes on a short stream, and that case is also rejected as
        // a bad header.
        if (r.Read(magic) != 4 || !magic.SequenceEqual(Magic))
            throw new InvalidDataException("Not a Brabevex snapshot (bad magic header).");

        ushort version = r.ReadUInt16();
        // Header compat stamp (ingest epoch; Reserved pre-v30).
        ushort ingestEpoch = r.ReadUInt16();
        // Both header fields are read before this check because the header is a fixed 8 bytes
        // regardless of version.
        if (version < MinSupportedVersion || version > CurrentVersion)
            throw new InvalidDataException(
                $"Unsupported snapshot version {version}; " +
                $"reader handles {MinSupportedVersion}-{CurrentVersion}.");

        var vocab = ReadVocab(r, version);
        var entities = ReadEntities(r);
        // v4+ snapshots have string and source tables between entities
        // and articles; older files inline their strings, so those
        // reader paths take strings == null and read inline.
        string[]? strings = null;
        Brabevex.Engine.Substrate.Source[]? sources = null;
        // String and source tables exist only from v4 on. Before that, strings and sources stay
        // null, and every downstream reader falls back to inline strings.
        if (version >= 4)
        {
            strings = ReadStringTable(r);
            sources = ReadSourceTable(r, strings);
        }
        var articles = ReadArticles(r, strings);
        // Compounds (v2+); guard against truncated files.
        var compounds = version >= 2 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadCompounds(r)
            : new CompoundStore();
        var grammarStore = version >= 3 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadGrammarTriples(r, strings, sources, version)
            : new GrammarTriples.Store();
        var preferences = version >= 5 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadPreferences(r)
            : new SensePreferenceStore();
        var ngrams = version >= 6 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadNgrams(r)
            : new NgramOracle();

        var seen = version >= 7 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadSeenSources(r)
            : new SeenSources();

        var strengths = version >= 8 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadFactStrengths(r, version)
            : new FactStrengthStore();

        // Code-graph facts — empty for snapshots without the section.
        var code = new Brabevex.Engine.Substrate.CodeGraph.Store();
        // Bridge edges (v11) — empty for snapshots that predate the
        // annotation catalogue.
        var bridge = new Brabevex.Engine.Substrate.Bridge.Store();
        // Registered tools (v12) — empty for snapshots that predate
        // the tool registry section.
        var tools = new Brabevex.Engine.Substrate.Tools.ToolRegistry();
        // Tool verification specs (v13) — empty for snapshots that
        // predate the spec section.
        var toolSpecs = new Brabevex.Engine.Substrate.Tools.ToolSpecStore();
        // v13+ carry senses ahead of the code-side sections; v10–v12
        // read only the code-side sections; v9 reads senses alone.
        if (version >= 13)
        {
            // Each optional section is read only if bytes remain, so a file that ends after any
            // complete section still loads, with the missing stores left empty.
            if (r.BaseStream.Position < r.BaseStream.Length)
                ApplySenses(r, vocab);
            if (r.BaseStream.Position < r.BaseStream.Length)
                code = ReadCodeGraph(r);
            if (r.BaseStream.Position < r.BaseStream.Length)
                bridge = ReadBridge(r);
            if (r.BaseStream.Position < r.BaseStream.Length)
                tools = ReadTools(r, version);
            if (r.BaseStream.Position < r.BaseStream.Length)
                toolSpecs = ReadToolSpecs(r);
        }
        else if (version >= 10)
        {
            // In v10–v12 files, code graph and bridge come directly after fact strengths. Tools
            // were added at v11 and specs at v12, hence the extra version gates below.
            if (version >= 10 && r.BaseStream.Position < r.BaseStream.Length)
                code = ReadCodeGraph(r);
            if (version >= 10 && r.BaseStream.Position < r.BaseStream.Length)
                bridge = ReadBridge(r);
            // v11 tools section and v12 toolSpecs section (optional — earlier
            // v11/v12 snapshots lack them).
            if (version >= 11 && r.BaseStream.Position < r.BaseStream.Length)
                tools = ReadTools(r, version);
            if (version >= 12 && r.BaseStream.Position < r.BaseStream.Length)
                toolSpecs = ReadToolSpecs(r);
        }
        else if (version >= 9 && r.BaseStream.Position < r.BaseStream.Length)
        {
            ApplySenses(r, vocab);
        }

        // v16+ English n-gram sections — optional, so pre-v16
        // snapshots restore without public counts.
        if (version >= 16 && r.BaseStream.Position < r.BaseStream.Length)
            ReadPublicNgrams(r, ngrams);
        // Typed-quantity store (v23) — optional, so pre-v23 snapshots
        // restore with an empty store (no quantities, comparisons skip).
        var quantities = version >= 23 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadQuantities(r)
            : new QuantityStore();

        // Induced constituent grammar (v26) — optional, so pre-v26 snapshots
        // restore with `null` (`Proj_Const` untrained, falls to `Proj_Flat`).
        var constituentGrammar = version >= 26 && r.BaseStream.Position < r.BaseStream.Length
            ? ReadConstituentGrammar(r)
            : null;

        // F-QL4g: a snapshot is itself a finalized language state, so
        // every article it carries counts as folded. Without this, the
        // first fold_public after a load would re-record the legacy
        // replay batch the snapshot was built from — double-counting
        // exactly what F-QL4g dedups. Done at deserialize time so no
        // downstream reader has to remember to mark.
        ngrams.MarkFolded(articles.All.Select(a => a.Id));

        return new Snapshot(
            vocab, entities, articles, compounds, grammarStore, preferences,
            ngrams, seen, strengths, code, bridge, tools, toolSpecs, quantities,
            constituentGrammar, ingestEpoch);
    }

    private static void WriteConstituentGrammar(
        BinaryWriter w, Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar? grammar)
    {
        // A presence byte precedes the grammar, so a null grammar costs one byte and reloads as
        // null.
        if (grammar is null) { w.Write(false); return; }
        w.Write(true);
        Brabevex.Engine.Grammar.Induction.GrammarPersistence.Serialize(w, grammar);
    }

    private static Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar?
        ReadConstituentGrammar(BinaryReader r)
    {
        if (!r.ReadBoolean()) return null;
        return Brabevex.Engine.Grammar.Induction.GrammarPersistence.Deserialize(r);
    }

    // ── v13: tool-verification specs (GapKind -> spec + run counters) ────

    private static void WriteToolSpecs(BinaryWriter w, Brabevex.Engine.Substrate.Tools.ToolSpecStore store)
    {
        var all = store.All;
        w.Write(all.Count);
        foreach (var spec in all)
        {
            WriteUtf8(w, spec.GapKind);
            WriteUtf8(w, spec.Subject);
            WriteUtf8(w, spec.DesiredEffect);
            w.Write(spec.PatternRefs.Count);
            foreach (var p in spec.PatternRefs) WriteUtf8(w, p);
            w.Write(spec.Hits);
        }
    }

    private static Brabevex.Engine.Substrate.Tools.ToolSpecStore ReadToolSpecs(BinaryReader r)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative tool-spec count {count}.");
        // The count is checked against the remaining bytes before the list is preallocated with
        // it.
        EnsureAvailable(r, count, "Tool-spec count");
        var specs = new List<Brabevex.Engine.Substrate.Tools.ToolSpec>(count);
        for (int i = 0; i < count; i++)
        {
            var gapKind = ReadUtf8(r);
            var subject = ReadUtf8(r);
            var effect = ReadUtf8(r);
            var refCount = r.ReadInt32();
            if (refCount < 0) throw new InvalidDataException($"Negative tool-spec pattern-ref count {refCount}.");
            EnsureAvailable(r, refCount, "Tool-spec pattern-ref count");
            var refs = new List<string>(refCount);
            for (int j = 0; j < refCount; j++) refs.Add(ReadUtf8(r));
            var hits = r.ReadInt32();
            specs.Add(new Brabevex.Engine.Substrate.Tools.ToolSpec(gapKind, subject, effect, refs, hits));
        }
        var store = new Brabevex.Engine.Substrate.Tools.ToolSpecStore();
        store.Load(specs);
        return store;
    }

    // ── v12: registered tools ─────────────────────────────────────────

    private static void WriteTools(
        BinaryWriter w, Brabevex.Engine.Substrate.Tools.ToolRegistry registry)
    {
        w.Write(registry.Count);
        foreach (var e in registry.Entries)
        {
            WriteUtf8(w, e.ToolId);
            WriteUtf8(w, e.DisplayName);
            w.Write((byte)e.HandlerKind);
            WriteUtf8(w, e.Contract.ArgsSchema);
            w.Write(e.Contract.ReadOnly);
            // A null symbol is stored as an empty string and reloads as null, so an empty symbol
            // and a missing symbol are indistinguishable on disk.
            WriteUtf8(w, e.CodeSymbol ?? string.Empty);
            // Verification state (v15+).
            w.Write(e.Verification?.LastTestPassUnix ?? 0UL);
            WriteUtf8(w, e.Verification?.CommitHash ?? string.Empty);
            w.Write((byte)e.SourceKind);
        }
    }

    private static Brabevex.Engine.Substrate.Tools.ToolRegistry ReadTools(
        BinaryReader r, ushort version)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative tools count {count}.");
        EnsureAvailable(r, count, "Tools count");
        var entries = new List<Brabevex.Engine.Substrate.Tools.ToolEntry>(count);
        for (int i = 0; i < count; i++)
        {
            var toolId   = ReadUtf8(r);
            var display  = ReadUtf8(r);
            var kind     = (Brabevex.Engine.Substrate.Tools.ToolHandlerKind)r.ReadByte();
            var schema   = ReadUtf8(r);
            var readOnly = r.ReadBoolean();
            var symbol   = ReadUtf8(r);
            var lastTestPassUnix = r.ReadUInt64();
            var commitHash       = ReadUtf8(r);
            var srcKind          = (Brabevex.Engine.Substrate.Tools.ToolSourceKind)r.ReadByte();
            // v14–v16 wrote a retired per-tool risk byte after SourceKind; read
            // and discard it. v17+ do not write it.
            if (version >= 14 && version < 17 && r.BaseStream.Position < r.BaseStream.Length)
                r.ReadByte();

            entries.Add(new Brabevex.Engine.Substrate.Tools.ToolEntry
            {
                ToolId      = toolId,
                DisplayName = display,
                HandlerKind = kind,
                Contract    = new Brabevex.Engine.Substrate.Tools.ToolContract
                {
                    ArgsSchema = schema,
                    ReadOnly   = readOnly
                },
                CodeSymbol  = symbol.Length == 0 ? null : symbol,
                Verification = lastTestPassUnix == 0 && commitHash.Length == 0 ? null
                    : new Brabevex.Engine.Substrate.Tools.ToolVerification
                    {
                        LastTestPassUnix = lastTestPassUnix,
                        CommitHash       = commitHash.Length == 0 ? null : commitHash
                    },
                SourceKind  = srcKind
            });
        }

        var registry = new Brabevex.Engine.Substrate.Tools.ToolRegistry();
        registry.Load(entries);
        return registry;
    }

    // ── v11: NL↔code bridge edges ─────────────────────────────────────

    private static void WriteBridge(BinaryWriter w, Brabevex.Engine.Substrate.Bridge.Store store)
    {
        w.Write(store.Count);
        foreach (var e in store.Edges)
        {
            WriteUtf8(w, e.NlConcept);
            // Null code symbols and tool ids become empty strings, and ReadBridge turns those back
            // into null. SourceUrl is stored as empty but stays empty on read.
            WriteUtf8(w, e.CodeSymbol ?? string.Empty);
            WriteUtf8(w, e.ToolId ?? string.Empty);
            w.Write((byte)e.SourceKind);
            WriteUtf8(w, e.SourceUrl ?? string.Empty);
        }
    }

    private static Brabevex.Engine.Substrate.Bridge.Store ReadBridge(BinaryReader r)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative bridge count {count}.");
        EnsureAvailable(r, count, "Bridge count");
        var edges = new List<Brabevex.Engine.Substrate.Bridge.BridgeEdge>(count);
        for (int i = 0; i < count; i++)
        {
            var nl   = ReadUtf8(r);
            var sym  = ReadUtf8(r);
            var tool = ReadUtf8(r);
            edges.Add(new Brabevex.Engine.Substrate.Bridge.BridgeEdge
            {
                NlConcept  = nl,
                CodeSymbol = sym.Length == 0 ? null : sym,
                ToolId     = tool.Length == 0 ? null : tool,
                SourceKind = (Brabevex.Engine.Substrate.Bridge.BridgeSourceKind)r.ReadByte(),
                SourceUrl  = ReadUtf8(r)
            });
        }

        var store = new Brabevex.Engine.Substrate.Bridge.Store();
        store.Load(edges);
        return store;
    }

    // ── Code-semantics layer: code facts ──────────────────────────────

    private static void WriteCodeGraph(BinaryWriter w, Brabevex.Engine.Substrate.CodeGraph.Store store)
    {
        w.Write(store.Count);
        foreach (var f in store.Facts)
        {
            WriteUtf8(w, f.Subject);
            w.Write((byte)f.Relation);
            WriteUtf8(w, f.Object);
            WriteUtf8(w, f.SourceFile);
            w.Write(f.StartLine);
            w.Write(f.EndLine);
            w.Write((byte)f.SourceKind);
            w.Write(f.ContentHash);
        }
    }

    private static Brabevex.Engine.Substrate.CodeGraph.Store ReadCodeGraph(BinaryReader r)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative code-graph count {count}.");
        EnsureAvailable(r, count, "Code-graph count");
        var facts = new List<Brabevex.Engine.Substrate.CodeGraph.CodeFact>(count);
        for (int i = 0; i < count; i++)
        {
            facts.Add(new Brabevex.Engine.Substrate.CodeGraph.CodeFact
            {
                Subject    = ReadUtf8(r),
                Relation   = (Brabevex.Engine.Substrate.CodeGraph.CodeRelation)r.ReadByte(),
                Object     = ReadUtf8(r),
                SourceFile = ReadUtf8(r),
                StartLine  = r.ReadInt32(),
                EndLine    = r.ReadInt32(),
                SourceKind = (Brabevex.Engine.Substrate.CodeGraph.CodeSourceKind)r.ReadByte(),
                ContentHash = r.ReadUInt64()
            });
        }

        var store = new Brabevex.Engine.Substrate.CodeGraph.Store();
        store.Load(facts);
        return store;
    }

    // ── v5: per-(surface, sense) preference history ───────────────────

    private static void WritePreferences(BinaryWriter w, SensePreferenceStore store)
    {
        // The rows are materialised once so that the written count matches the number of rows that
        // follow.
        var rows = store.All().ToList();
        w.Write(rows.Count);
        foreach (var (surface, sense, picks, rejects) in rows)
        {
            WriteUtf8(w, surface);
            WriteUtf8(w, sense);
            w.Write(picks);
            w.Write(rejects);
        }
    }

    private static SensePreferenceStore ReadPreferences(BinaryReader r)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative preference count {count}.");
        var store = new SensePreferenceStore();
        for (int i = 0; i < count; i++)
        {
            var surface = ReadUtf8(r);
            var sense = ReadUtf8(r);
            var picks = r.ReadInt32();
            var rejects = r.ReadInt32();
            store.Load(surface, sense, picks, rejects);
        }
        return store;
    }

    // ── v6: n-gram counter state ───────────────────────────────────────

    private static void WriteNgrams(BinaryWriter w, NgramOracle oracle)
    {
        w.Write(oracle.TotalTokens);
        w.Write(oracle.Unigrams.Count);
        foreach (var (tid, c) in oracle.Unigrams) { w.Write(tid); w.Write(c); }
        w.Write(oracle.Bigrams.Count);
        foreach (var (k, c) in oracle.Bigrams) { w.Write(k.First); w.Write(k.Next); w.Write(c); }
        w.Write(oracle.Trigrams.Count);
        foreach (var (k, c) in oracle.Trigrams) { w.Write(k.A); w.Write(k.B); w.Write(k.C); w.Write(c); }
    }

    private static NgramOracle ReadNgrams(BinaryReader r)
    {
        var total = r.ReadUInt64();

        var uniCount = r.ReadInt32();
        if (uniCount < 0) throw new InvalidDataException($"Negative unigram count {uniCount}.");
        EnsureAvailable(r, uniCount, "Unigram count");
        // The dictionary capacity comes from a count already bounded by the remaining stream
        // length. Duplicate keys on disk keep the last value.
        var uni = new Dictionary<uint, ulong>(uniCount);
        for (int i = 0; i < uniCount; i++) { var tid = r.ReadUInt32(); uni[tid] = r.ReadUInt64(); }

        var biCount = r.ReadInt32();
        if (biCount < 0) throw new InvalidDataException($"Negative bigram count {biCount}.");
        EnsureAvailable(r, biCount, "Bigram count");
        var bi = new Dictionary<(uint, uint), ulong>(biCount);
        for (int i = 0; i < biCount; i++)
        {
            var w1 = r.ReadUInt32(); var w2 = r.ReadUInt32();
            bi[(w1, w2)] = r.ReadUInt64();
        }

        var triCount = r.ReadInt32();
        if (triCount < 0) throw new InvalidDataException($"Negative trigram count {triCount}.");
        EnsureAvailable(r, triCount, "Trigram count");
        var tri = new Dictionary<(uint, uint, uint), ulong>(triCount);
        for (int i = 0; i < triCount; i++)
        {
            var w1 = r.ReadUInt32(); var w2 = r.ReadUInt32(); var w3 = r.ReadUInt32();
            tri[(w1, w2, w3)] = r.ReadUInt64();
        }

        var oracle = new NgramOracle();
        oracle.LoadCounts(uni, bi, tri, total);
        return oracle;
    }

    private static void WritePublicNgrams(BinaryWriter w, NgramOracle oracle)
    {
        w.Write(oracle.PublicTotalTokens);
        w.Write(oracle.PublicUnigrams.Count);
        foreach (var (tid, c) in oracle.PublicUnigrams) { w.Write(tid); w.Write(c); }
        w.Write(oracle.PublicBigrams.Count);
        foreach (var (k, c) in oracle.PublicBigrams) { w.Write(k.First); w.Write(k.Next); w.Write(c); }
        w.Write(oracle.PublicTrigrams.Count);
        foreach (var (k, c) in oracle.PublicTrigrams) { w.Write(k.A); w.Write(k.B); w.Write(k.C); w.Write(c); }
    }

    private static void ReadPublicNgrams(BinaryReader r, NgramOracle oracle)
    {
        var total = r.ReadUInt64();
        var uniCount = r.ReadInt32();
        if (uniCount < 0) throw new InvalidDataException($"Negative public unigram count {uniCount}.");
        EnsureAvailable(r, uniCount, "Public unigram count");
        // Duplicate n-gram keys overwrite one another here, so the last count read wins.
        var uni = new Dictionary<uint, ulong>(uniCount);
        for (int i = 0; i < uniCount; i++) { var tid = r.ReadUInt32(); uni[tid] = r.ReadUInt64(); }

        var biCount = r.ReadInt32();
        if (biCount < 0) throw new InvalidDataException($"Negative public bigram count {biCount}.");
        EnsureAvailable(r, biCount, "Public bigram count");
        var bi = new Dictionary<(uint, uint), ulong>(biCount);
        for (int i = 0; i < biCount; i++)
        {
            var w1 = r.ReadUInt32(); var w2 = r.ReadUInt32();
            bi[(w1, w2)] = r.ReadUInt64();
        }

        var triCount = r.ReadInt32();
        if (triCount < 0) throw new InvalidDataException($"Negative public trigram count {triCount}.");
        EnsureAvailable(r, triCount, "Public trigram count");
        var tri = new Dictionary<(uint, uint, uint), ulong>(triCount);
        for (int i = 0; i < triCount; i++)
        {
            var w1 = r.ReadUInt32(); var w2 = r.ReadUInt32(); var w3 = r.ReadUInt32();
            tri[(w1, w2, w3)] = r.ReadUInt64();
        }

        oracle.LoadPublicCounts(uni, bi, tri, total);
    }

    // ── v7: seen-source manifest (content-keyed dedup) ───────────────

    private static void WriteSeenSources(BinaryWriter w, SeenSources seen)
    {
        w.Write(seen.Count);
        foreach (var (id, digest) in seen.All)
        {
            WriteUtf8(w, id);
            w.Write(digest);
        }
    }

    private static SeenSources ReadSeenSources(BinaryReader r)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative seen-source count {count}.");
        var seen = new SeenSources();
        for (int i = 0; i < count; i++)
        {
            var id = ReadUtf8(r);
            var digest = r.ReadUInt64();
            seen.Load(id, digest);
        }
        return seen;
    }

    // ── v8: per-fact strengths ────────────────────────────────────────

    private static void WriteFactStrengths(BinaryWriter w, FactStrengthStore store)
    {
        w.Write(store.Count);
        foreach (var (key, entry) in store.All)
        {
            WriteUtf8(w, key);
            w.Write(entry.Strength);
            w.Write(entry.LastSeenUnix);
            w.Write((byte)entry.Class);
            w.Write(entry.Sources);  // v21
            w.Write((byte)entry.Level);            // v24
            WriteUtf8(w, entry.RetractCondition);  // v24
        }
    }

    private static FactStrengthStore ReadFactStrengths(BinaryReader r, ushort version)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative fact-strength count {count}.");
        var store = new FactStrengthStore();
        for (int i = 0; i < count; i++)
        {
            var key = ReadUtf8(r);
            var strength = r.ReadDouble();
            var lastSeen = r.ReadUInt64();
            var klass = (FactClass)r.ReadByte();
            // v21 added the persisted independent-source count; v20 and
            // earlier carry none, so they load as 0 sources.
            var sources = version >= 21 ? r.ReadInt32() : 0;
            // v24 added the generalization level + its retract condition
            // (law F); pre-v24 facts load as Unknown with no condition.
            var level = GeneralizationLevel.Unknown;
            var retractCond = string.Empty;
            // The level byte and the retract string appear together, and only for v24+ rows. Older
            // rows get Unknown and an empty condition.
            if (version >= 24) { level = (GeneralizationLevel)r.ReadByte(); retractCond = ReadUtf8(r); }
            store.Load(key, strength, lastSeen, klass, sources, level, retractCond);
        }
        return store;
    }

    // ── v23: typed quantity store ─────────────────────────────────────

    private static void WriteQuantities(BinaryWriter w, QuantityStore store)
    {
        // The list is materialised so that the subject count written first agrees with the rows
        // enumerated after it.
        var subjects = store.All.ToList();
        w.Write(subjects.Count);
        foreach (var (subject, entries) in subjects)
        {
            WriteUtf8(w, subject);
            w.Write(entries.Count);
            foreach (var e in entries)
            {
                w.Write(e.Length);
                w.Write(e.Time);
                w.Write(e.Mass);
                w.Write(e.Value);
                WriteUtf8(w, e.Unit);
                w.Write(e.SiValue);
                WriteUtf8(w, e.Source);
                w.Write(e.Reliability);
                w.Write(e.SentenceCount);
            }
        }
    }

    private static QuantityStore ReadQuantities(BinaryReader r)
    {
        var subjectCount = r.ReadInt32();
        if (subjectCount < 0) throw new InvalidDataException($"Negative quantity-subject count {subjectCount}.");
        var store = new QuantityStore();
        for (int i = 0; i < subjectCount; i++)
        {
            var subject = ReadUtf8(r);
            var entryCount = r.ReadInt32();
            if (entryCount < 0) throw new InvalidDataException($"Negative quantity-entry count {entryCount}.");
            EnsureAvailable(r, entryCount, "Quantity-entry count");
            var entries = new List<QuantityStore.Entry>(entryCount);
            for (int j = 0; j < entryCount; j++)
            {
                var length = r.ReadInt32();
                var time = r.ReadInt32();
                var mass = r.ReadInt32();
                var value = r.ReadDouble();
                var unit = ReadUtf8(r);
                var siValue = r.ReadDouble();
                var source = ReadUtf8(r);
                var reliability = r.ReadByte();
                var sentCount = r.ReadInt32();
                entries.Add(new QuantityStore.Entry(length, time, mass, value, unit, siValue, source, reliability, sentCount));
            }
            store.Load(subject, entries);
        }
        return store;
    }

    // ── v9: periphery sense cluster centroids ─────────────────────────

    private static void WriteSenses(BinaryWriter w, Vocab.Vocab vocab)
    {
        var surfaces = new List<uint>();
        // Only tokens that have at least one sense are listed, each prefixed with its token id, so
        // tokens without senses cost nothing.
        for (uint tid = 0; tid < vocab.Count; tid++)
            if (vocab.Senses(tid).Count > 0) surfaces.Add(tid);
        w.Write(surfaces.Count);
        foreach (var tid in surfaces)
        {
            w.Write(tid);
            var senses = vocab.Senses(tid);
            w.Write(senses.Count);
            foreach (var sense in senses)
            {
                w.Write(sense.Id);
                WriteUtf8(w, sense.Label);
                w.Write(sense.CentroidKeyed.Count);
                foreach (var kw in sense.CentroidKeyed)
                {
                    w.Write(kw.SurfaceId);
                    w.Write(kw.Weight);
                }
            }
        }
    }

    private static void ApplySenses(BinaryReader r, Vocab.Vocab vocab)
    {
        var surfaceCount = r.ReadInt32();
        if (surfaceCount < 0) throw new InvalidDataException($"Negative sense surface count {surfaceCount}.");
        for (int i = 0; i < surfaceCount; i++)
        {
            var tid = r.ReadUInt32();
            var senseCount = r.ReadInt32();
            if (senseCount < 0) throw new InvalidDataException($"Negative sense count {senseCount}.");
            EnsureAvailable(r, senseCount, "Sense count");
            var senses = new List<Brabevex.Engine.Tokens.Sense>(senseCount);
            for (int s = 0; s < senseCount; s++)
            {
                var id = r.ReadByte();
                var label = ReadUtf8(r);
                var pairCount = r.ReadInt32();
                if (pairCount < 0) throw new InvalidDataException($"Negative sense centroid count {pairCount}.");
                var sense = new Brabevex.Engine.Tokens.Sense(id, label);
                for (int k = 0; k < pairCount; k++)
                {
                    var sid = r.ReadUInt32();
                    var weight = r.ReadSingle();
                    sense.CentroidKeyed.Add(new Brabevex.Engine.Tokens.KeyedWeight(sid, weight));
                }
                senses.Add(sense);
            }
            // Sense rows for a token id beyond the loaded vocab are read, so the stream stays
            // aligned, and then dropped.
            if (tid < vocab.Count)
                vocab.SetSenses(tid, senses);
        }
    }

    // ── String and source tables ──────────────────────────────────────

    // Writer-side interning structures. Named outside the methods so
    // CollectTables and the section writers can share the types.
    private sealed class StringTable
    {
        private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
        private readonly List<string> _strings = new();

        /// <summary>Collected strings in index order (count = Strings.Count).</summary>
        public IReadOnlyList<string> Strings => _strings;

        public int Add(string s)
        {
            // Interning uses ordinal comparison, so strings that differ only in case or culture
            // get separate indices. Repeats return the first index.
            if (_index.TryGetValue(s, out var existing)) return existing;
            var idx = _strings.Count;
            _strings.Add(s);
            _index[s] = idx;
            return idx;
        }

        // Indexed by strings already Add()'d during collection. The
        // reader doesn't use this; it reads strings linearly.
        public int IndexOf(string s) => _index[s];
    }

    private sealed class SourceTable
    {
        /// <summary>
        /// Sources are deduplicated by their own equality, and the first occurrence fixes the
        /// on-disk index.
        /// </summary>
        private readonly Dictionary<Brabevex.Engine.Substrate.Source, int> _index = new();
        private readonly List<Brabevex.Engine.Substrate.Source> _sources = new();

        public IReadOnlyList<Brabevex.Engine.Substrate.Source> Sources => _sources;

        public int Add(Brabevex.Engine.Substrate.Source s)
        {
            if (_index.TryGetValue(s, out var existing)) return existing;
            var idx = _sources.Count;
            _sources.Add(s);
            _index[s] = idx;
            return idx;
        }

        public int IndexOf(Brabevex.Engine.Substrate.Source s) => _index[s];
    }

    /// <summary>
    /// Walk articles + grammar triples once, interning all string
    /// references into a fresh table and every provenance into a
    /// source table. The order in <c>StringTable.Strings</c> is the
    /// on-disk order; readers materialize a flat <c>string[]</c> in
    /// that order.
    /// </summary>
    private static (StringTable Strings, SourceTable Sources) CollectTables(ArticleStore articles, GrammarTriples.Store grammar)
    {
        var t = new StringTable();
        var sources = new SourceTable();
        foreach (var article in articles.All)
        {
            foreach (var triple in article.Triples)
            {
                if (triple.SubordIntroducer is not null)
                    t.Add(triple.SubordIntroducer);
                // Every string that WriteTriple later looks up with IndexOf must be added here, or
                // writing fails with KeyNotFoundException.
                t.Add(triple.Verb);
                t.Add(triple.Subject.Surface);
                if (triple.Object is not null) t.Add(triple.Object.Surface);
                foreach (var m in triple.Modifiers) t.Add(m);
            }
        }
        foreach (var rec in grammar.Records)
        {
            t.Add(rec.Subj.Surface);
            t.Add(rec.Verb);
            if (rec.Obj is not null) t.Add(rec.Obj.Surface);
            // Empty modifier, introducer, retract and coordination strings are interned as well.
            // WriteGrammarTriples calls IndexOf on these fields unconditionally, and IndexOf
            // throws KeyNotFoundException for any string that was never added.
            t.Add(rec.ModifiersJoined);
            t.Add(rec.SubordIntroducer);
            t.Add(rec.RetractCondition);   // v24 generalization condition
            t.Add(rec.Coordination);       // v25 cross-causal-type link
            if (rec.Provenance is not null)
            {
                // The URL is interned alongside the source so that WriteSourceTable can resolve it
                // by index.
                t.Add(rec.Provenance.Url);
                sources.Add(rec.Provenance);
            }
        }
        return (t, sources);
    }

    private static void WriteStringTable(BinaryWriter w, StringTable t)
    {
        w.Write(t.Strings.Count);
        foreach (var s in t.Strings) WriteUtf8(w, s);
    }

    private static string[] ReadStringTable(BinaryReader r)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative string table count {count}.");
        EnsureAvailable(r, count, "String table count");
        var arr = new string[count];
        for (int i = 0; i < count; i++) arr[i] = ReadUtf8(r);
        return arr;
    }

    private static void WriteSourceTable(BinaryWriter w, SourceTable t, StringTable strings)
    {
        w.Write(t.Sources.Count);
        foreach (var src in t.Sources)
        {
            w.Write(Brabevex.Engine.Substrate.SourceKindExtensions.ToByte(src.Kind));
            // Every source URL was interned in CollectTables, so this lookup cannot miss for
            // sources drawn from the same grammar store.
            w.Write(strings.IndexOf(src.Url));
            w.Write(src.FetchedAt);
        }
    }

    private static Brabevex.Engine.Substrate.Source[] ReadSourceTable(BinaryReader r, string[] strings)
    {
        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException($"Negative source table count {count}.");
        EnsureAvailable(r, count, "Source table count");
        var arr = new Brabevex.Engine.Substrate.Source[count];
        for (int i = 0; i < count; i++)
        {
            var kindByte = r.ReadByte();
            // Unknown kind bytes are rejected here rather than mapped to a default kind.
            var kind = Brabevex.Engine.Substrate.SourceKindExtensions.FromByte(kindByte)
                ?? throw new InvalidDataException($"Unknown source kind byte {kindByte} in source table.");
            var url = TableString(strings, r.ReadInt32());
            var fetchedAt = r.ReadUInt64();
            arr[i] = new Brabevex.Engine.Substrate.Source(kind, url, fetchedAt);
        }
        return arr;
    }

    /// <summary>
    /// Read a string either from the inline format (length-prefix
    /// + bytes) or from a string-table back-reference. When
    /// <paramref name="strings"/> is null the legacy path is used.
    /// </summary>
    private static string ReadStr(BinaryReader r, string[]? strings)
    {
        // A null table means a pre-v4 file, where strings are stored inline.
        if (strings is null) return ReadUtf8(r);
        return TableString(strings, r.ReadInt32());
    }

    private static string TableString(string[] strings, int idx)
    {
        // A table index must lie in [0, Length). Sentinels such as -1 are handled by the callers
        // before reaching this method.
        if (idx < 0 || idx >= strings.Length)
            throw new InvalidDataException(
                $"String table index {idx} out of range " +
                $"(table has {strings.Length}).");
        return strings[idx];
    }

    // ── Compounds ──────────────────────────────────────────────────────

    private static void WriteCompounds(BinaryWriter w, CompoundStore store)
    {
        w.Write(store.Count);
        foreach (var e in store.All)
        {
            WriteUtf8(w, e.Display);
            w.Write((byte)e.Source);
            w.Write(e.SurfaceId);
        }
    }

    private static CompoundStore ReadCompounds(BinaryReader r)
    {
        var count = r.ReadInt32();
        var store = new CompoundStore();
        for (int i = 0; i < count; i++)
        {
            var display = ReadUtf8(r);
            var source = (CompoundSource)r.ReadByte();
            var surfaceId = r.ReadUInt32();
            store.Add(new CompoundEntry(display, source, surfaceId));
        }
        return store;
    }

    // ── Grammar triples ────────────────────────────────────────────────

    private static void WriteGrammarTriples(BinaryWriter w, GrammarTriples.Store store, StringTable strings, SourceTable sources)
    {
        w.Write(store.Records.Count);
        foreach (var rec in store.Records)
        {
            WriteGrammarEntityRef(w, rec.Subj, strings);
            w.Write((byte)rec.Relation);
            w.Write(strings.IndexOf(rec.Verb));
            if (rec.Obj is null)
                w.Write((byte)0);
            else
            {
                w.Write((byte)1);
                WriteGrammarEntityRef(w, rec.Obj, strings);
            }
            w.Write(strings.IndexOf(rec.ModifiersJoined));
            // The article id and sentence index are written as raw numbers and are not resolved
            // against the article store.
            w.Write(rec.ArticleId);
            w.Write(rec.SentenceIdx);
            // -1 stands for a record without provenance. The reader treats any negative index as
            // null, so real source indices must stay non-negative.
            w.Write(rec.Provenance is null ? -1 : sources.IndexOf(rec.Provenance));
            w.Write((byte)rec.Tense);  // v18: aspect (Unknown for legacy rows)
            w.Write(rec.ObjectIndefinite);  // v19: "a/an X" vs "the X"/proper
            // v20: subordinating / coordinating interclausal introducer
            // ("" = none).
            w.Write(strings.IndexOf(rec.SubordIntroducer));
            w.Write((byte)rec.Level);        // v24: generalization level (law F)
            w.Write(strings.IndexOf(rec.RetractCondition));  // v24: "" when not derived
            w.Write(strings.IndexOf(rec.Coordination));      // v25: "" when none
            // v27: first-person cue-memory span vs declarative fact (default Unknown).
            w.Write((byte)rec.CueVoice);
            // v28: definite-subject existential guard (Q4c); false on older rows.
            w.Write(rec.ObjectDefinite);
            // v30: epistemic-hedge flag ("I think X"); false on rows lacking
            // the marker.
            w.Write(rec.Hedged);
        }
    }

    private static GrammarTriples.Store ReadGrammarTriples(BinaryReader r, string[]? strings, Brabevex.Engine.Substrate.Source[]? sources, ushort version)
    {
        var count = r.ReadInt32();
        var store = new GrammarTriples.Store();
        for (int i = 0; i < count; i++)
        {
            var subj = ReadGrammarEntityRef(r, strings);
            var relByte = r.ReadByte();
            // Relation bytes above the highest known TripleRelation are rejected rather than cast
            // to an undefined enum value.
            if (relByte > (byte)TripleRelation.HonorStructure)
                throw new InvalidDataException($"Bad grammar triple relation byte {relByte}.");
            var rel = (TripleRelation)relByte;
            var verb = ReadStr(r, strings);
            // Any non-zero byte means an object reference follows, mirroring the writer's 0/1
            // flag.
            GrammarTriples.EntityRef? obj = r.ReadByte() != 0
                ? ReadGrammarEntityRef(r, strings)
                : null;
            var mods = ReadStr(r, strings);
            var articleId = r.ReadUInt32();
            var sentIdx = r.ReadUInt32();
            Brabevex.Engine.Substrate.Source? src;
            // v4+ files refer to provenance through the source table. Older files carry a presence
            // byte followed by an inline kind, URL and fetch time.
            if (sources is not null)
            {
                var idx = r.ReadInt32();
                // A negative index is the writer's "no provenance" marker (-1), so only the upper
                // bound is rejected here. A negative value then maps to null below rather than
                // throwing.
                if (idx >= sources.Length)
                    throw new InvalidDataException($"Source table index {idx} out of range " +
                        $"(table has {sources.Length}).");
                // An index of -1 from the writer means no provenance, so the record gets null
                // here.
                src = idx < 0 ? null : sources[idx];
            }
            else
            {
                src = null;
                // Only a presence byte of exactly 1 reads an inline source; any other value means
                // no provenance.
                if (r.ReadByte() == 1)
                {
                    var kindByte = r.ReadByte();
                    // This applies the same rule to inline sources: an unrecognised kind byte is
                    // an error, not a fallback.
                    var kind = Brabevex.Engine.Substrate.SourceKindExtensions.FromByte(kindByte)
                        ?? throw new InvalidDataException($"Unknown source kind byte {kindByte} in grammar triple.");
                    var srcUrl = ReadUtf8(r);
                    var fetchedAt = r.ReadUInt64();
                    src = new Brabevex.Engine.Substrate.Source(kind, srcUrl, fetchedAt);
                }
            }
            // v18: aspect byte; v19: definite-object flag; v20: subordinator.
            // All default for older rows.
            var tense = Brabevex.Engine.Substrate.FactTense.Unknown;
            if (version >= 18)
            {
                var tenseByte = r.ReadByte();
                // Values above Habitual are out of range for FactTense and are rejected.
                if (tenseByte > (byte)Brabevex.Engine.Substrate.FactTense.NonPast)
                    throw new InvalidDataException($"Bad grammar triple tense byte {tenseByte}.");
                tense = (Brabevex.Engine.Substrate.FactTense)tenseByte;
            }
            // The && short-circuit means the boolean is consumed only for v19+ rows. Older rows
            // leave the stream untouched and default to false.
            var objDef = version >= 19 && r.ReadBoolean();
            // Introducers are read only from v20 on. Earlier rows get an empty string, which
            // matches the writer's "none".
            var subordIntroducer = version >= 20 ? ReadStr(r, strings) : string.Empty;
            var genLevel = Brabevex.Engine.Substrate.GeneralizationLevel.Unknown;
            var retractCond = string.Empty;
            if (version >= 24)
            {
                var lvlByte = r.ReadByte();
                // Values above Habitual lie outside GeneralizationLevel and are rejected.
                if (lvlByte > (byte)Brabevex.Engine.Substrate.GeneralizationLevel.Universal)
                    throw new InvalidDataException($"Bad grammar triple generalization-level byte {lvlByte}.");
                genLevel = (Brabevex.Engine.Substrate.GeneralizationLevel)lvlByte;
                // The retract condition is read only with the level byte, keeping the v24 pair
                // aligned with the writer.
                retractCond = ReadStr(r, strings);
            }
            // Coordination first appears at v25. Older rows use an empty string, which is also the
            // writer's "none" value.
            var coord = version >= 25 ? ReadStr(r, strings) : string.Empty;
            var cueVoice = Brabevex.Engine.Substrate.ClauseVoice.Unknown;
            if (version >= 27)
            {
                var voiceByte = r.ReadByte();
                // Values above FirstPerson lie outside ClauseVoice and are rejected.
                if (voiceByte > (byte)Brabevex.Engine.Substrate.ClauseVoice.Passive)
                    throw new InvalidDataException($"Bad grammar triple cue-voice byte {voiceByte}.");
                cueVoice = (Brabevex.Engine.Substrate.ClauseVoice)voiceByte;
            }
            // v28 definite-subject guard (Q4c); absent on older rows ⇒ false.
            var subjDef = version >= 28 && r.ReadBoolean();
            // v30 epistemic-hedge flag; absent on older rows ⇒ false.
            var hedged = version >= 30 && r.ReadBoolean();
            store.LoadRecord(new GrammarTriples.Record(subj, rel, verb, obj, mods, articleId, sentIdx, src, tense, objDef, subordIntroducer, genLevel, retractCond, coord, cueVoice, subjDef, hedged));
        }
        return store;
    }

    private static void WriteGrammarEntityRef(BinaryWriter w, GrammarTriples.EntityRef e, StringTable strings)
    {
        if (e.EntityId is { } eid)
        {
            w.Write((byte)1);
            w.Write(eid.Value);
        }
        else
        {
            w.Write((byte)0);
        }
        w.Write(strings.IndexOf(e.Surface));
        w.Write(e.SenseId);
    }

    private static GrammarTriples.EntityRef ReadGrammarEntityRef(BinaryReader r, string[]? strings)
    {
        // Only a flag byte of exactly 1 carries an entity id; any other value yields null and
        // reads no id bytes.
        EntityId? eid = r.ReadByte() == 1 ? new EntityId(r.ReadUInt32()) : null;
        var surface = ReadStr(r, strings);
        var sense = r.ReadByte();
        return new GrammarTriples.EntityRef(eid, surface, sense);
    }

    private static void WriteVocab(BinaryWriter w, Vocab.Vocab vocab)
    {
        w.Write(vocab.Count);
        // Rows are written in token-id order, 0 to Count-1. Token ids stored elsewhere in the file
        // refer to these positions.
        for (uint tid = 0; tid < vocab.Count; tid++)
        {
            WriteUtf8(w, vocab.Surface(tid));
            WriteUtf8(w, vocab.Display(tid));
            w.Write((byte)vocab.Class(tid));
            w.Write((byte)vocab.GenderOf(tid));
            w.Write((byte)(vocab.IsVerbForm(tid) ? 1 : 0));
            WriteUtf8(w, vocab.Lemma(tid));
            w.Write(vocab.TitleCount(tid));
            w.Write(vocab.LowerCount(tid));
            // v29: lexicon feature bits + KIND-probe bucket label ("" = none).
            w.Write((uint)vocab.Features(tid));
            WriteUtf8(w, vocab.KindBucket(tid) ?? string.Empty);
        }
    }

    private static Vocab.Vocab ReadVocab(BinaryReader r, ushort version)
    {
        var count = r.ReadInt32();
        var vocab = new Vocab.Vocab();
        for (int i = 0; i < count; i++)
        {
            var surface = ReadUtf8(r);
            var display = ReadUtf8(r);
            var cls = (OpClass)r.ReadByte();
            var gender = (Gender)r.ReadByte();
            var isVerb = r.ReadByte() != 0;
            var lemma = ReadUtf8(r);
            var titleCount = r.ReadUInt32();
            var lowerCount = r.ReadUInt32();
            // v29 lexicon feature bits + KIND-probe bucket; absent on older rows.
            var features = Brabevex.Engine.Lexicon.LexFeature.None;
            string? kindBucket = null;
            if (version >= 29)
            {
                features = (Brabevex.Engine.Lexicon.LexFeature)r.ReadUInt32();
                var kb = ReadUtf8(r);
                // An empty bucket on disk stands for null, mirroring the writer's `??
                // string.Empty`.
                if (kb.Length > 0) kindBucket = kb;
            }

            // Rows are interned in file order. Token ids used by later sections assume this order
            // matches the writer's.
            var tid = vocab.InternWithDisplay(surface, display);
            vocab.SetClass(tid, cls);
            vocab.SetGender(tid, gender);
            vocab.SetVerbForm(tid, isVerb);
            vocab.SetLemma(tid, lemma);
            vocab.SetRawCaseCounts(tid, titleCount, lowerCount);
            // The setters are called only for non-default values, so pre-v29 rows and rows without
            // features leave the vocab defaults in place.
            if (features != Brabevex.Engine.Lexicon.LexFeature.None) vocab.SetFeatures(tid, features);
            if (kindBucket is not null) vocab.SetKindBucket(tid, kindBucket);
        }
        return vocab;
    }

    private static void WriteEntities(BinaryWriter w, EntityStore store)
    {
        w.Write(store.Count);
        foreach (var ent in store.All)
        {
            w.Write(ent.Canonical.Raw);
            w.Write(ent.Aliases.Count);
            foreach (var a in ent.Aliases) w.Write(a.Raw);
        }
    }

    private static EntityStore ReadEntities(BinaryReader r)
    {
        var count = r.ReadInt32();
        var store = new EntityStore();
        for (int i = 0; i < count; i++)
        {
            var canon = new TokenId(r.ReadUInt32());
            var aliasCount = r.ReadInt32();
            // The entity is registered before its aliases so that they attach to its id. An alias
            // equal to the canonical token is skipped because the canonical token is already
            // registered.
            var entId = store.Register(canon);
            for (int j = 0; j < aliasCount; j++)
            {
                var alias = new TokenId(r.ReadUInt32());
                if (alias != canon) store.AddAlias(entId, alias);
            }
        }
        return store;
    }

    private static void WriteArticles(BinaryWriter w, ArticleStore store, StringTable strings)
    {
        w.Write(store.Count);
        foreach (var article in store.All)
        {
            w.Write(article.Id);
            WriteUtf8(w, article.Source);
            w.Write(article.Subject.Raw);
            w.Write(article.Quality);
            w.Write(article.SentenceCount);
            w.Write(article.LeadTokens.Count);
            foreach (var t in article.LeadTokens) w.Write(t.Raw);

            var g = article.Graph;
            w.Write(g.Unigrams.Count);
            foreach (var (tid, c) in g.Unigrams) { w.Write(tid.Raw); w.Write(c); }
            w.Write(g.Bigrams.Count);
            foreach (var (b, c) in g.Bigrams) { w.Write(b.Item1.Raw); w.Write(b.Item2.Raw); w.Write(c); }
            w.Write(g.Trigrams.Count);
            foreach (var (tri, c) in g.Trigrams) { w.Write(tri.Item1.Raw); w.Write(tri.Item2.Raw); w.Write(tri.Item3.Raw); w.Write(c); }
            w.Write(g.FourGrams.Count);
            foreach (var (q, c) in g.FourGrams) { w.Write(q.Item1.Raw); w.Write(q.Item2.Raw); w.Write(q.Item3.Raw); w.Write(q.Item4.Raw); w.Write(c); }
            w.Write(g.FiveGrams.Count);
            foreach (var (q5, c) in g.FiveGrams) { w.Write(q5.Item1.Raw); w.Write(q5.Item2.Raw); w.Write(q5.Item3.Raw); w.Write(q5.Item4.Raw); w.Write(q5.Item5.Raw); w.Write(c); }
            w.Write(g.SentenceInitial.Count);
            foreach (var (tid, c) in g.SentenceInitial) { w.Write(tid.Raw); w.Write(c); }

            w.Write(article.Triples.Count);
            foreach (var triple in article.Triples) WriteTriple(w, triple, strings);
        }
    }

    private static ArticleStore ReadArticles(BinaryReader r, string[]? strings)
    {
        var count = r.ReadInt32();
        var store = new ArticleStore();
        for (int i = 0; i < count; i++)
        {
            var id = r.ReadUInt32();
            var src = ReadUtf8(r);
            var subj = new TokenId(r.ReadUInt32());
            var quality = r.ReadSingle();
            var sentCount = r.ReadInt32();
            var leadCount = r.ReadInt32();
            EnsureAvailable(r, leadCount, "Lead token count");
            // The lead-token array is sized from a count that EnsureAvailable has already checked
            // against the remaining bytes.
            var lead = new TokenId[leadCount];
            for (int j = 0; j < leadCount; j++) lead[j] = new TokenId(r.ReadUInt32());

            var article = new Article
            {
                Id = id,
                Source = src,
                Subject = subj,
                LeadTokens = lead,
            };
            article.Quality = quality;
            article.SentenceCount = sentCount;

            var g = article.Graph;
            var unigramCount = r.ReadInt32();
            for (int j = 0; j < unigramCount; j++)
            {
                var k = new TokenId(r.ReadUInt32());
                var v = r.ReadUInt32();
                // The indexer assigns rather than adds, so a repeated key keeps its last count
                // instead of throwing.
                g.Unigrams[k] = v;
            }
            var bigramCount = r.ReadInt32();
            for (int j = 0; j < bigramCount; j++)
            {
                var w1 = new TokenId(r.ReadUInt32());
                var w2 = new TokenId(r.ReadUInt32());
                var v = r.ReadUInt32();
                g.Bigrams[(w1, w2)] = v;
            }
            var trigramCount = r.ReadInt32();
            for (int j = 0; j < trigramCount; j++)
            {
                var w1 = new TokenId(r.ReadUInt32());
                var w2 = new TokenId(r.ReadUInt32());
                var w3 = new TokenId(r.ReadUInt32());
                var v = r.ReadUInt32();
                g.Trigrams[(w1, w2, w3)] = v;
            }
            var fourGramCount = r.ReadInt32();
            for (int j = 0; j < fourGramCount; j++)
            {
                var w1 = new TokenId(r.ReadUInt32());
                var w2 = new TokenId(r.ReadUInt32());
                var w3 = new TokenId(r.ReadUInt32());
                var w4 = new TokenId(r.ReadUInt32());
                var v = r.ReadUInt32();
                g.FourGrams[(w1, w2, w3, w4)] = v;
            }
            var fiveGramCount = r.ReadInt32();
            for (int j = 0; j < fiveGramCount; j++)
            {
                var f1 = new TokenId(r.ReadUInt32());
                var f2 = new TokenId(r.ReadUInt32());
                var f3 = new TokenId(r.ReadUInt32());
                var f4 = new TokenId(r.ReadUInt32());
                var f5 = new TokenId(r.ReadUInt32());
                var v = r.ReadUInt32();
                g.FiveGrams[(f1, f2, f3, f4, f5)] = v;
            }
            var sisCount = r.ReadInt32();
            for (int j = 0; j < sisCount; j++)
            {
                var k = new TokenId(r.ReadUInt32());
                var v = r.ReadUInt32();
                g.SentenceInitial[k] = v;
            }

            var tripleCount = r.ReadInt32();
            for (int j = 0; j < tripleCount; j++)
                article.Triples.Add(ReadTriple(r, strings));

            store.Add(article);
        }
        return store;
    }

    private static void WriteTriple(BinaryWriter w, Triple triple, StringTable strings)
    {
        w.Write((byte)triple.Relation);
        w.Write(triple.SentenceIndex);
        // -1 marks a missing introducer, which keeps null distinct from an empty introducer
        // string. The reader maps any negative index back to null.
        w.Write(triple.SubordIntroducer is null ? -1 : strings.IndexOf(triple.SubordIntroducer));
        w.Write(strings.IndexOf(triple.Verb));
        // The subject and object are written after the verb index, matching the field order in
        // ReadTriple.
        WriteTripleEntity(w, triple.Subject, strings);
        if (triple.Object is null)
        {
            w.Write((byte)0);
        }
        else
        {
            w.Write((byte)1);
            WriteTripleEntity(w, triple.Object, strings);
        }
        w.Write(triple.Modifiers.Count);
        foreach (var m in triple.Modifiers) w.Write(strings.IndexOf(m));
    }

    private static Triple ReadTriple(BinaryReader r, string[]? strings)
    {
        var relation = (TripleRelation)r.ReadByte();
        var sentIdx = r.ReadInt32();
        string? introducer;
        if (strings is null)
        {
            var len = r.ReadInt32();
            // In the inline (pre-v4) layout, a negative length is the null-introducer marker, not
            // a corrupt string. That is why this path does not go through ReadUtf8.
            if (len < 0) introducer = null;
            else
            {
                EnsureAvailable(r, len, "Introducer length");
                // The length was checked against the remaining bytes, so ReadBytes returns the
                // full string.
                var bytes = r.ReadBytes(len);
                introducer = System.Text.Encoding.UTF8.GetString(bytes);
            }
        }
        else
        {
            var idx = r.ReadInt32();
            // This mirrors the writer's -1 sentinel: a negative index means no introducer, and a
            // non-negative one must fall inside the table.
            introducer = idx < 0 ? null : TableString(strings, idx);
        }
        var verb = ReadStr(r, strings);
        var subj = ReadTripleEntity(r, strings);
        // A non-zero presence byte means an object entity follows. A zero byte means there is
        // none.
        TripleEntity? obj = r.ReadByte() != 0 ? ReadTripleEntity(r, strings) : null;
        var modCount = r.ReadInt32();
        EnsureAvailable(r, modCount, "Modifier count");
        var mods = new string[modCount];
        for (int j = 0; j < modCount; j++) mods[j] = ReadStr(r, strings);

        return new Triple
        {
            Subject = subj,
            Relation = relation,
            Verb = verb,
            Object = obj,
            Modifiers = mods,
            SentenceIndex = sentIdx,
            SubordIntroducer = introducer,
        };
    }

    private static void WriteTripleEntity(BinaryWriter w, TripleEntity e, StringTable strings)
    {
        w.Write(strings.IndexOf(e.Surface));
        // A missing cluster index is written as -1. Any negative cluster read back becomes null.
        w.Write(e.ClusterIdx ?? -1);
        // An absent entity id is written as 0, and the reader turns 0 back into null. An EntityId
        // whose value is 0 therefore reloads as "no entity".
        w.Write(e.EntityId?.Value ?? 0);
        w.Write(e.SenseId);
    }

    private static TripleEntity ReadTripleEntity(BinaryReader r, string[]? strings)
    {
        var surface = ReadStr(r, strings);
        var cluster = r.ReadInt32();
        var ent = r.ReadUInt32();
        var sense = r.ReadByte();
        // This reverses the sentinels from WriteTripleEntity: cluster < 0 means null, and entity 0
        // means null.
        return new TripleEntity(surface,
            cluster >= 0 ? cluster : null,
            ent != 0 ? new EntityId(ent) : null,
            sense);
    }

    private static void WriteUtf8(BinaryWriter w, string s)
    {
        // The prefix is the UTF-8 byte count, not the character count: "é" writes a length of 2.
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    private static string ReadUtf8(BinaryReader r)
    {
        var len = r.ReadInt32();
        // A zero length returns early, so an empty string costs only its 4-byte length prefix.
        if (len == 0) return string.Empty;
        EnsureAvailable(r, len, "String length");
        // The length was bounded above, so the byte count read here matches the prefix.
        var bytes = r.ReadBytes(len);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    // Every counted element and every string byte occupies at least one
    // byte of the stream, so a count beyond what is left cannot be real.
    private static void EnsureAvailable(BinaryReader r, long count, string what)
    {
        // Each element or string byte takes at least one byte of stream. For example, with 10
        // bytes left, a count of 11 throws before any list of that size is allocated.
        var remaining = r.BaseStream.Length - r.BaseStream.Position;
        if (count > remaining)
            throw new InvalidDataException(
                $"{what} {count} exceeds the {remaining} bytes left in the snapshot.");
    }
}
