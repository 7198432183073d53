/*
 * Collects user/agent question-answer pairs and abstracts each answer into a structure. It induces
 * answer-frame types from those structures and builds a graph from each prompt's classified
 * question type to the frame its answer was assigned. Induction is lazy: ingesting or rebuilding
 * sets a dirty flag, and every reader of frames, edges or induction results calls EnsureInduced
 * first. EnsureInduced re-abstracts all specimens, reinduces, refills the frame dictionary and
 * re-observes the graph from scratch. Edge statistics changed by demotion, reinforcement or
 * grounded wins are copied into an overlay list that is merged back after each rebuild, so this
 * feedback outlives later ingests.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// <b>D9:</b> §64 residue откликов → AFrame induction → AnsweredBy graph.
/// Shadow-first: селекция диагностируется, live-plan не меняется.
/// </summary>
public sealed class QaFrameSubstrate {
    private readonly Brabevex.Engine.Language.ILanguage _language;
    private readonly Func<string, bool> _isKnownWord;
    private readonly QaSpecimenStore _specimens = new();
    private readonly AnsweredByGraph _graph = new();
    private readonly AFrameInducer.Options _induceOptions;
    private AFrameInductionResult? _induction;
    private List<AnsweredByEdge>? _edgeStatsOverlay;
    /// <summary>
    /// Starts true so the first read induces even when no specimen has been ingested yet.
    /// </summary>
    private bool _dirty = true;

    public QaFrameSubstrate(
        Brabevex.Engine.Language.ILanguage language,
        Func<string, bool>? isKnownWord = null,
        AFrameInducer.Options? induceOptions = null,
        bool assembleEnabled = false) {
        ArgumentNullException.ThrowIfNull(language);
        _language = language;
        // Without a predicate, classification treats every word as known.
        _isKnownWord = isKnownWord ?? (_ => true);
        _induceOptions = induceOptions ?? new AFrameInducer.Options(2, 256);
        AssembleEnabled = assembleEnabled;
    }

    /// <summary>D10: true → live-assemble; false → shadow.</summary>
    public bool AssembleEnabled { get; set; }

    public QaSpecimenStore Specimens => _specimens;

    public AnsweredByGraph Graph => _graph;

    public bool IsShadowMode => !AssembleEnabled;

    public bool IngestPair(
        string user,
        string agent,
        string source,
        bool canned = false,
        bool modelDistill = false)
    {
        // modelDistill takes precedence over canned; for example canned=true with
        // modelDistill=true yields ModelDistill, and both false yields Human.
        var cls = modelDistill
            ? QaSpecimenSourceClass.ModelDistill
            : canned ? QaSpecimenSourceClass.Canned : QaSpecimenSourceClass.Human;
        return IngestPair(user, agent, source, cls);
    }

    public bool IngestPair(
        string user,
        string agent,
        string source,
        QaSpecimenSourceClass sourceClass) {
        // A blank or whitespace-only side is rejected before any specimen is built, so the cached
        // induction stays valid.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(agent))
            return false;
        var specimen = QaPairSpecimen.Create(user.Trim(), agent.Trim(), sourceClass, source);
        // When the store refuses the specimen, the dirty flag is left as it was and the cached
        // induction is kept.
        if (!_specimens.TryAdd(specimen))
            return false;
        // Only marks induction stale; the expensive rebuild waits for the next read.
        _dirty = true;
        return true;
    }

    public int SpecimenCount => _specimens.Count;

    public int EdgeCount {
        get {
            EnsureInduced();
            return _graph.EdgeCount;
        }
    }

    public AFrameInductionResult LastInduction {
        get {
            EnsureInduced();
            // EnsureInduced has just assigned the field, so the null-forgiving access cannot see
            // null here.
            return _induction!;
        }
    }

    public IReadOnlyCollection<AFrameType> FrameTypes {
        get {
            EnsureInduced();
            // Holds the induced types, any seeds loaded during induction, and seeds that
            // ResolveFrame added lazily since then.
            return _typesById.Values;
        }
    }

    public void RebuildGraph(bool modelDistillDefault = false) {
        // The argument is discarded; the call only forces a full re-induction.
        _ = modelDistillDefault;
        _dirty = true;
        EnsureInduced();
    }

    public QaFrameSelection SelectForPrompt(
        string userPrompt,
        Brabevex.Engine.Tracing.Tracer? tracer = null) {
        ArgumentNullException.ThrowIfNull(userPrompt);
        // The graph and frame dictionary must reflect current specimens before a frame is resolved
        // against them.
        EnsureInduced();

        var cls = QTypeClusterer.ClassifyProduction(_language, _isKnownWord, userPrompt);
        var (frameId, frame, fromSeed) = ResolveFrame(
            cls.QType,
            cls.BootstrapFamily);

        // HasMatch is simply whether a frame id resolved, so a seed fallback also counts as a
        // match; FromSeed is what separates the two tiers.
        var selection = new QaFrameSelection(
            cls.QType,
            cls.Plan,
            cls.PlanDescribe,
            frameId,
            frame,
            frameId is not null,
            fromSeed,
            AssembleEnabled,
            cls.BootstrapFamily);

        // The trace line is tagged live or shadow from the selection's snapshot of
        // AssembleEnabled.
        var kind = selection.AssembleEnabled ? "live" : "shadow";
        tracer?.Record(
            Brabevex.Engine.Tracing.TraceKind.QaFrameResolved,
            $"qa-frame {kind} qtype={selection.QType} " +
            $"aframe={selection.AFrameId ?? "∅"} " +
            $"match={selection.HasMatch} " +
            $"seed={selection.FromSeed} " +
            $"assemble={selection.AssembleEnabled} " +
            $"plan={selection.PlanDescribe ?? "-"}");

        return selection;
    }

    /// <summary>
    /// <b>Tier-1:</b> точный AFrame для qType; иначе <b>Tier-0</b> — засевной фрейм из
    /// <see cref="DefaultAFrameSeeds.ForBootstrapQType"/>.
    /// </summary>
    private (string? AFrameId, AFrameType? Frame, bool FromSeed) ResolveFrame(
        string qType,
        string? bootstrapFamily = null) {
        // When the graph names a frame id absent from the dictionary, the id is still returned
        // with a null frame and FromSeed false.
        var gid = _graph.SelectBest(qType);
        if (gid is not null) {
            _typesById.TryGetValue(gid, out var frameFromGraph);
            return (gid, frameFromGraph, false);
        }

        // An explicit family wins; otherwise the qType is passed on only if it is a bootstrap id,
        // and any other qType falls back to "unknown".
        var seed = DefaultAFrameSeeds.ForBootstrapQType(
            bootstrapFamily ?? (CoarseQType.IsBootstrapId(qType) ? qType : "unknown"));
        // The seed is cached on first use so FrameTypes lists it afterwards; an entry already
        // stored under that id is returned instead of the fresh seed.
        if (!_typesById.TryGetValue(seed.Id, out var seedType)) {
            _typesById.TryAdd(seed.Id, seed);
            seedType = seed;
        }
        return (seedType.Id, seedType, true);
    }

    /// <summary>
    /// Cleared and refilled by every induction, so lazily cached seeds vanish until they are
    /// resolved again.
    /// </summary>
    private readonly Dictionary<string, AFrameType> _typesById = new(StringComparer.Ordinal);

    /// <summary>D11: hard-evidence demotion после того, как A62/A63 назвали empty-component.</summary>
    public void DemoteEdge(string qType, string aFrameId, int amount = 1) {
        // Inducing first keeps a pending rebuild from wiping the demotion; the overlay snapshot
        // then carries it through later rebuilds.
        EnsureInduced();
        _graph.Demote(qType, aFrameId, amount);
        CaptureEdgeStatsOverlay();
    }

    public bool ApplyHonestyDemotion(EmptySlotDemotionSignal signal, int amount = 1) {
        EnsureInduced();
        var applied = HonestyDemotion.Apply(_graph, signal, amount);
        // The overlay is refreshed only when the helper reports that the demotion took effect.
        if (applied)
            CaptureEdgeStatsOverlay();
        return applied;
    }

    public bool ApplyHonestyDemotion(EmptySlotHonestyResult result, int amount = 1) {
        ArgumentNullException.ThrowIfNull(result);
        return ApplyHonestyDemotion(result.DemotionSignal, amount);
    }

    /// <summary>
    /// <b>D11:</b> позитивное подкрепление ребра qType → aFrameId (LiveWin).
    /// </summary>
    public void ReinforceEdge(string qType, string aFrameId, int amount = 1) {
        EnsureInduced();
        // Reinforcement is recorded under the LiveWin source class, apart from ingested specimen
        // classes.
        _graph.Reinforce(qType, aFrameId, amount, QaSpecimenSourceClass.LiveWin);
        CaptureEdgeStatsOverlay();
    }

    public bool ApplyGroundedWin(
        EmptySlotHonestyResult honestyResult,
        string? qType = null,
        string? aFrameId = null,
        int amount = 1) {
        ArgumentNullException.ThrowIfNull(honestyResult);
        EnsureInduced();
        var applied = GroundedWin.Apply(
            _graph,
            honestyResult,
            qType,
            aFrameId,
            amount);
        if (applied)
            CaptureEdgeStatsOverlay();
        return applied;
    }

    public bool ApplyGroundedWin(
        string qType,
        string aFrameId,
        bool isGrounded,
        EmptySlotDemotionSignal? honestySignal = null,
        int amount = 1) {
        EnsureInduced();
        var applied = GroundedWin.Apply(
            _graph, qType, aFrameId, isGrounded, honestySignal, amount);
        if (applied)
            CaptureEdgeStatsOverlay();
        return applied;
    }

    /// <summary>
    /// <b>D11:</b> обратная связь после live-assemble.
    /// <paramref name="groundedUnits"/> — то, что должно было попасть в ответ.
    /// </summary>
    public AssembleHonestyFeedback.Result ApplyAfterAssemble(
        AFrameType frame,
        string qType,
        string aFrameId,
        IReadOnlyList<string> groundedUnits,
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Tracing.Tracer? tracer = null,
        int amount = 1) {
        // Hands over the substrate itself rather than just its graph.
        return AssembleHonestyFeedback.Apply(
            this, frame, qType, aFrameId, groundedUnits, language, tracer, amount);
    }

    public AssembleHonestyFeedback.Result ApplyAfterAssemble(
        QaFrameSelection selection,
        IReadOnlyList<string> groundedUnits,
        Brabevex.Engine.Language.ILanguage language,
        Brabevex.Engine.Tracing.Tracer? tracer = null,
        int amount = 1)
        => AssembleHonestyFeedback.TryApply(
            this, selection, groundedUnits, language, tracer, amount);

    /// <summary>D11 carry-over: снимок рёбер.</summary>
    public IReadOnlyList<AnsweredByEdge> ExportEdgeStats() {
        EnsureInduced();
        return _graph.ExportStats();
    }

    /// <summary>Overlay рёбер до будущих ingest — следующий induce их подхватит.</summary>
    public void LoadEdgeStats(IEnumerable<AnsweredByEdge> edges) {
        ArgumentNullException.ThrowIfNull(edges);
        // Null entries and edges lacking a qType or frame signature are dropped before they can
        // reach MergeStats.
        _edgeStatsOverlay = edges
            .Where(e => e is not null &&
                        !string.IsNullOrEmpty(e.QType) &&
                        !string.IsNullOrEmpty(e.AFrameSignature))
            .Select(e => e!)
            .ToList();
        // Если уже induced без (или с другими) stats — применить сразу.
        if (!_dirty && _induction is not null)
            ApplyEdgeStatsOverlay();
    }

    public void LoadEdgeStatsFrom(AnsweredByEdgeStatsStore store) {
        ArgumentNullException.ThrowIfNull(store);
        LoadEdgeStats(store.All);
    }

    public void PersistEdgeStatsTo(AnsweredByEdgeStatsStore store) {
        ArgumentNullException.ThrowIfNull(store);
        // The store receives a fresh post-induction snapshot, and the same snapshot becomes the
        // overlay so persisted and in-memory stats agree after the next rebuild.
        store.Replace(ExportEdgeStats());
        CaptureEdgeStatsOverlay();
    }

    /// <summary>
    /// <b>D10 Minimal Plan Executor:</b> выполнить список движений А-Фрейма по его слотам.
    /// </summary>
    public AFramePlanExecution ExecuteMoves(
        AFrameType frame,
        IReadOnlyList<string> groundedUnits,
        AFrameMoveRequest? request = null,
        Brabevex.Engine.Tracing.Tracer? tracer = null) {
        // Uses the substrate's own language, unlike ApplyAfterAssemble, which takes one from the
        // caller.
        return AFrameMoveExecutor.Execute(frame, groundedUnits, _language, request, tracer);
    }

    /// <summary>Абстрагировать структуру одного ответа.</summary>
    public AnswerStructure AbstractAnswer(string agentAnswer) {
        return AnswerStructureAbstractor.Abstract(_language, agentAnswer);
    }

    public IReadOnlyList<QaInductionRow> DumpInductionRows() {
        EnsureInduced();
        var rows = new List<QaInductionRow>(_specimens.Count);
        var structures = AbstractAll();
        // Specimens, structures and assignments are paired by index, relying on induction
        // returning one assignment per structure in specimen order.
        var sigs = _induction!.Assignments;
        for (var i = 0; i < _specimens.All.Count; i++) {
            var spec = _specimens.All[i];
            // Classification is recomputed for every row; nothing from induction is reused for it.
            var cls = QTypeClusterer.ClassifyProduction(_language, _isKnownWord, spec.UserText);
            var st = structures[i];
            // A specimen the inducer left unassigned reports its own structure signature instead.
            var fid = sigs[i] ?? st.Signature;
            var coarse = AFrameInducer.CoarseSignature(AFrameInducer.Coarsen(st));
            rows.Add(new QaInductionRow(
                spec.ProvenanceTag,
                spec.UserText,
                cls.QType,
                cls.PlanDescribe,
                fid,
                coarse,
                st.Slots.Count,
                st.SentenceCount));
        }
        return rows;
    }

    private void EnsureInduced() {
        if (!_dirty && _induction is not null)
            return;

        var structures = AbstractAll();
        // Every specimen is re-abstracted and reinduced; no result of the previous induction is
        // kept.
        _induction = AFrameInducer.Induce(structures, _induceOptions);
        _typesById.Clear();
        foreach (var t in _induction.AllTypes)
            _typesById[t.Id] = t;

        // Seeds are loaded when there is nothing to induce from or when no induced type was
        // promoted.
        if (_specimens.Count == 0 || _induction.PromotedTypes.Count == 0) {
            DefaultAFrameSeeds.LoadInto(_typesById);
        }

        // The graph is rebuilt only from current assignments; earlier feedback returns solely
        // through the overlay.
        _graph.Clear();
        for (var i = 0; i < _specimens.All.Count; i++) {
            var fid = _induction.Assignments[i];
            // A specimen without an assigned frame contributes no edge.
            if (fid is null)
                continue;
            var spec = _specimens.All[i];
            var cls = QTypeClusterer.ClassifyProduction(
                _language, _isKnownWord, spec.UserText);
            _graph.Observe(cls.QType, fid, spec.SourceClass);
        }

        // Merged after the observations so loaded or feedback stats sit on top of the freshly
        // counted edges.
        ApplyEdgeStatsOverlay();
        // Cleared last, so an exception earlier in the rebuild leaves the flag set and the next
        // read retries.
        _dirty = false;
    }

    private void CaptureEdgeStatsOverlay() {
        // Materialised into a list so later graph rebuilds can merge it back.
        _edgeStatsOverlay = _graph.ExportStats().ToList();
    }

    private void ApplyEdgeStatsOverlay() {
        // With no overlay loaded or captured, the graph keeps its pure observation counts.
        if (_edgeStatsOverlay is null || _edgeStatsOverlay.Count == 0)
            return;
        _graph.MergeStats(_edgeStatsOverlay);
    }

    private List<AnswerStructure> AbstractAll() {
        var out_ = new List<AnswerStructure>(_specimens.Count);
        foreach (var spec in _specimens.All) {
            // Предвычисленный структурный отпечаток используется как есть,
            // минуя runtime-абстракцию.
            var preparsed = spec.PreparsedStructure;
            out_.Add(preparsed ?? AnswerStructureAbstractor.Abstract(_language, spec.AnswerText));
        }
        return out_;
    }
}
