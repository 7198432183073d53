/*
 * Holds the engine's tier-2 stores in memory and persists them as one encrypted file. The
 * constructor either decrypts and reads an existing snapshot or builds empty stores. Flush
 * serializes every store through BinarySnapshot, seals the bytes with AesGcmCrypto and overwrites
 * the file. Changes are detected in two ways: the mutators here set a dirty flag, and Flush also
 * compares a signature of counts against the last load or write. That second check means edits
 * made directly through the exposed stores still get written if they change a count.
 */
using System;
using System.IO;
using System.Linq;
using Brabevex.Engine.Grammar;
using Brabevex.Engine.Persist;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate
{
    /// <summary>
    /// Tier-2 store persisted as a single AES-256-GCM sealed binary snapshot. The snapshot is
    /// loaded on construction and written back on flush only when the store has changed.
    /// </summary>
    public sealed class EncryptedTier2Store : ITier2Store, IDisposable
    {
        /// <summary>
        /// Epoch written into snapshots. A store created without a file starts here, while a loaded
        /// store keeps the epoch its snapshot recorded until MarkIngestEpochCurrent is called.
        /// </summary>
        public const int CurrentIngestEpoch = 2;

        private readonly string _path;
        /// <summary>
        /// The caller's array is held by reference and used both to decrypt at load and to encrypt
        /// on every Flush.
        /// </summary>
        private readonly byte[] _key;

        private readonly Brabevex.Engine.Vocab.Vocab _vocab;
        private readonly EntityStore _entities;
        private readonly ArticleStore _articles;
        private readonly CompoundStore _compounds;
        private readonly GrammarTriples.Store _grammar;
        private readonly SensePreferenceStore _preferences;
        private readonly NgramOracle _ngrams;
        private readonly SeenSources _seen;
        private readonly FactStrengthStore _strengths;
        private readonly Substrate.CodeGraph.Store _code;
        private readonly Bridge.Store _bridge;
        private readonly Tools.ToolRegistry _tools;
        private readonly Tools.ToolSpecStore _toolSpecs;
        private readonly QuantityStore _quantities;
        /// <summary>
        /// This is the only store field that is not readonly. It stays null for a new store until
        /// MergeConstituentGrammar receives a non-empty grammar.
        /// </summary>
        private Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar? _constituentGrammar;
        private bool _disposed;

        /// <summary>
        /// When true, Flush writes unconditionally. When false, Flush falls back to comparing
        /// signatures.
        /// </summary>
        private bool _dirty;
        private int _loadedIngestEpoch;
        /// <summary>
        /// These are counts, the total article triples and the preferences version, recorded after
        /// load and after each write. Quantities and the constituent grammar are not included, so
        /// changes to them reach disk only through _dirty.
        /// </summary>
        private (int vocab, int entities, int articles, int compounds, int grammar, long triples, ulong prefsVersion, int ngrams, int seen, int strengths, int code, int bridge, int tools, int toolSpecs) _loadedSignature;

        public int LoadedIngestEpoch => _loadedIngestEpoch;

        /// <summary>
        /// Marks the store dirty so the next Flush writes the new epoch even if no store content
        /// changed.
        /// </summary>
        public void MarkIngestEpochCurrent()
        {
            _loadedIngestEpoch = CurrentIngestEpoch;
            _dirty = true;
        }

        public EncryptedTier2Store(string path, byte[] key)
        {
            ArgumentException.ThrowIfNullOrEmpty(path);
            if (key == null) throw new ArgumentNullException(nameof(key));
            // AesGcm itself would also accept 16- or 24-byte keys; this check pins the store to
            // 32-byte keys.
            if (key.Length != 32) throw new ArgumentException("Key must be 32 bytes (AES-256-GCM).", nameof(key));

            _path = path;
            _key = key;

            if (File.Exists(path))
            {
                var sealedBlob = File.ReadAllBytes(path);
                // A wrong key or an altered file makes Decrypt throw, so construction fails
                // instead of falling back to an empty store.
                var plain = AesGcmCrypto.Decrypt(sealedBlob, _key);
                using (var ms = new MemoryStream(plain))
                {
                    var snapshot = BinarySnapshot.Read(ms);
                    _vocab = snapshot.Vocab;
                    _entities = snapshot.Entities;
                    _articles = snapshot.Articles;
                    _compounds = snapshot.Compounds;
                    _grammar = snapshot.Grammar;
                    _preferences = snapshot.Preferences;
                    _ngrams = snapshot.Ngrams;
                    _seen = snapshot.Seen;
                    _strengths = snapshot.Strengths;
                    _code = snapshot.Code;
                    _bridge = snapshot.Bridge;
                    _tools = snapshot.Tools;
                    _toolSpecs = snapshot.ToolSpecs;
                    _quantities = snapshot.Quantities;
                    _constituentGrammar = snapshot.ConstituentGrammar;
                    _loadedIngestEpoch = snapshot.IngestEpoch;
                }
            }
            else
            {
                _vocab = new Brabevex.Engine.Vocab.Vocab();
                _entities = new EntityStore();
                _articles = new ArticleStore();
                _compounds = new CompoundStore();
                _grammar = new GrammarTriples.Store();
                _preferences = new SensePreferenceStore();
                _ngrams = new NgramOracle();
                _seen = new SeenSources();
                _strengths = new FactStrengthStore();
                _code = new Substrate.CodeGraph.Store();
                _bridge = new Bridge.Store();
                _tools = new Tools.ToolRegistry();
                _toolSpecs = new Tools.ToolSpecStore();
                _quantities = new QuantityStore();
                _loadedIngestEpoch = CurrentIngestEpoch;
            }
            // The signature is taken after either branch, so an untouched store counts as
            // unchanged. Flushing a brand-new, unmodified store therefore writes nothing and
            // creates no file.
            _loadedSignature = Signature();
        }

        private (int vocab, int entities, int articles, int compounds, int grammar, long triples, ulong prefsVersion, int ngrams, int seen, int strengths, int code, int bridge, int tools, int toolSpecs) Signature()
        {
            // Triples are summed across all articles, so adding a triple to an existing article
            // changes the signature even though the article count stays the same.
            long triples = 0;
            foreach (var art in _articles.All) triples += art.Triples.Count;
            return (_vocab.Count, _entities.Count, _articles.Count, _compounds.Count, _grammar.Records.Count, triples, _preferences.Version, _ngrams.Unigrams.Count, _seen.Count, _strengths.Count, _code.Count, _bridge.Count, _tools.Count, _toolSpecs.Count);
        }

        public Brabevex.Engine.Vocab.Vocab Vocab => _vocab;
        public ArticleStore Articles => _articles;
        public EntityStore Entities => _entities;
        public CompoundStore Compounds => _compounds;
        public GrammarTriples.Store Grammar => _grammar;
        public SensePreferenceStore SensePreferences => _preferences;
        public NgramOracle Ngrams => _ngrams;
        public SeenSources SeenSources => _seen;
        public FactStrengthStore FactStrengths => _strengths;
        public Substrate.CodeGraph.Store Code => _code;
        public Bridge.Store Bridge => _bridge;
        public Tools.ToolRegistry Tools => _tools;
        public Tools.ToolSpecStore ToolSpecs => _toolSpecs;
        public QuantityStore Quantities => _quantities;
        /// <summary>The accreted ground-constituent grammar (multi-corpus), or null.</summary>
        public Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar? ConstituentGrammar => _constituentGrammar;

        /// <summary>Accumulate a fitted grammar into the store's grammar (additive merge with
        /// weight accrual) and mark dirty. Repeated ingests = repetition = the weight.</summary>
        public void MergeConstituentGrammar(Brabevex.Engine.Grammar.Induction.InducedConstituentGrammar grammar)
        {
            if (grammar == null) throw new ArgumentNullException(nameof(grammar));
            // An empty grammar is ignored and leaves the dirty flag as it was.
            if (grammar.Rules.Count == 0) return;
            // The first non-empty grammar is stored as given; each later one is combined into it
            // through GrammarPersistence.Merge.
            _constituentGrammar = _constituentGrammar == null
                ? grammar
                : Brabevex.Engine.Grammar.Induction.GrammarPersistence.Merge(_constituentGrammar, grammar);
            _dirty = true;
        }

        public void AddArticle(Article article)
        {
            if (article == null) throw new ArgumentNullException(nameof(article));
            _articles.Add(article);
            _dirty = true;
        }

        /// <summary>
        /// This is an estimate from fixed per-item costs, not the snapshot's real size. Example:
        /// 1000 vocab entries plus one article with 10 triples and 5 unigrams gives 64000 + 1200 +
        /// 160 = 65360.
        /// </summary>
        public long ApproximateSizeBytes()
        {
            long total = 0;
            total += _vocab.Count * 64L;
            foreach (var article in _articles.All)
            {
                total += article.Triples.Count * 120L;
                total += article.Graph.Unigrams.Count * 32L;
                total += article.Graph.Bigrams.Count * 32L;
                total += article.Graph.Trigrams.Count * 32L;
            }
            return total;
        }

        public void MarkDirty() => _dirty = true;

        public void Flush()
        {
            // The write is skipped only when the store is not dirty and all fourteen signature
            // fields match the recorded signature.
            if (!_dirty)
            {
                var sig = Signature();
                var load = _loadedSignature;
                if (sig.vocab == load.vocab && sig.entities == load.entities && sig.articles == load.articles && sig.compounds == load.compounds && sig.grammar == load.grammar && sig.triples == load.triples && sig.prefsVersion == load.prefsVersion && sig.ngrams == load.ngrams && sig.seen == load.seen && sig.strengths == load.strengths && sig.code == load.code && sig.bridge == load.bridge && sig.tools == load.tools && sig.toolSpecs == load.toolSpecs)
                {
                    return;
                }
            }

            var ms = new MemoryStream();
            try
            {
                // The epoch is narrowed to ushort for the snapshot.
                Persist.BinarySnapshot.Write(ms, _vocab, _entities, _articles, _compounds, _grammar, _preferences, _ngrams, _seen, _strengths, _code, _bridge, _tools, _toolSpecs, _quantities, _constituentGrammar, (ushort)_loadedIngestEpoch);
                var plaintext = ms.ToArray();
                // Each Flush uses a fresh random nonce, so writing identical data twice produces
                // different files.
                var sealedBlob = AesGcmCrypto.Encrypt(plaintext, _key);
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The dirty flag and the signature are reset only after the file write returns, so
                // a failed write leaves the changes still pending.
                File.WriteAllBytes(_path, sealedBlob);
                _dirty = false;
                _loadedSignature = Signature();
            }
            finally
            {
                ms?.Dispose();
            }
        }

        /// <summary>
        /// Writes the PUBLIC slice of this working set — vocabulary, entities, compounds,
        /// grammar, and the ngram oracle only; never articles, seen sources, or the
        /// sense-preference store.
        /// </summary>
        public void WritePublicUnit(System.IO.Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // No AesGcmCrypto sealing is applied here, and the dirty state and signature are left
            // untouched.
            Persist.BinarySnapshot.WritePublicUnit(stream, _vocab, _entities, _compounds, _grammar, _ngrams);
        }

        /// <summary>Drops the working set (articles) and persists the store.</summary>
        public void DropWorkingSet()
        {
            // The store is marked dirty before flushing, so the write happens even if the article
            // list was already empty.
            _articles.Clear();
            _dirty = true;
            Flush();
        }

        public void Dispose()
        {
            // Repeat calls return early. If Flush throws, _disposed stays false, so a later
            // Dispose tries the write again.
            if (_disposed) return;
            Flush();
            _disposed = true;
        }
    }
}
