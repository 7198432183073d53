using System.Diagnostics;
using System.Text;

namespace Brabevex.Engine.Tracing;

/// <summary>
/// An opt-in in-pipeline trace collector. Threading one through records a
/// bounded breadcrumb of what the engine did for a turn — compose milestones,
/// substrate routing, beam width, verbalizer modes — so a wrong or empty
/// answer can be diagnosed from the trail. Null tracers are inert.
///
/// <para>
/// Honors both the env var <c>BRABEVEX_TRACE</c> (any non-empty value other
/// than "0") and a per-instance flag. Environment-gated entries are echoed to
/// stderr as they're recorded; programmatic echo is opt-in via the
/// constructor so tests stay silent by default.
/// </para>
/// </summary>
public sealed class Tracer
{
    /// <summary>
    /// Stopwatch ticks are always 100 ns, so dividing Elapsed.Ticks by 10 gives microseconds for
    /// every stamp taken from this clock.
    /// </summary>
    private readonly Stopwatch _watch;
    private readonly Queue<TraceEntry> _entries;
    private readonly int _cap;
    private readonly bool _echoStderr;
    private readonly Action<TraceEntry>? _onEntry;
    private List<ITraceListener>? _listeners;

    /// <summary>
    /// Fresh tracer with the default capacity and stderr echo enabled iff
    /// <c>BRABEVEX_TRACE</c> is set non-empty.
    /// </summary>
    public Tracer() : this(200, ShouldEchoFromEnv(), null) { }

    /// <param name="capacity">
    /// Maximum number of entries to keep. The tracer drops the OLDEST entry
    /// when this is exceeded so a runaway answer can't grow memory.
    /// </param>
    /// <param name="echoStderr">If true, every recorded entry is also written to stderr.</param>
    /// <param name="onEntry">Optional callback invoked once per recorded entry — used by tests to capture without parsing the list.</param>
    public Tracer(int capacity, bool echoStderr, Action<TraceEntry>? onEntry = null)
    {
        // Capacity zero is the null-tracer sentinel, and every mutating method checks it before
        // doing anything. A negative capacity never passes that check, so Record always dequeues
        // before it enqueues and keeps at most one entry.
        _cap = capacity;
        _watch = Stopwatch.StartNew();
        // The initial queue size is clamped to 0..256, so a negative capacity cannot make the
        // constructor throw here and a large capacity does not preallocate a large buffer up
        // front.
        _entries = new Queue<TraceEntry>(Math.Min(Math.Max(capacity, 0), 256));
        _echoStderr = echoStderr;
        _onEntry = onEntry;
    }

    /// <summary>
    /// A zero-capacity tracer that drops every entry — the fallback for
    /// callers that don't ask for a trace, so they pay nothing.
    /// </summary>
    public static Tracer Null() => new(0, false, null);

    /// <summary>True iff this tracer was constructed with capacity zero (the <see cref="Null"/> sentinel).</summary>
    public bool IsNull => _cap == 0;

    /// <summary>
    /// Inference records passed to <see cref="RecordInference"/>, in record order.
    /// </summary>
    private readonly List<InferenceRecord> _inferences = new();

    /// <summary>
    /// Inference records this tracer has seen, in record order. Empty when
    /// the sentinel is <see cref="IsNull"/> or the active path recorded no
    /// parametric move. A UI affordance reads this list to surface each
    /// move's claim + evidence + missing links + composer actions without
    /// re-running the reasoner.
    /// </summary>
    public IReadOnlyList<InferenceRecord> Inferences => _inferences;

    /// <summary>
    /// Records one parametric-move inference. The structured record is
    /// kept on the tracer's <see cref="Inferences"/> list and ALSO folded
    /// into a trace entry via <see cref="InferenceRecord.Describe"/>, so
    /// the bounded text trail and any subscribed listeners both see one
    /// line per move. Null tracer no-ops.
    /// </summary>
    public void RecordInference(InferenceRecord inference)
    {
        // The null check comes after the sentinel check, so a null tracer accepts a null record
        // without throwing.
        if (_cap == 0) return;
        ArgumentNullException.ThrowIfNull(inference);
        _inferences.Add(inference);
        // Describe() result must be non-null, because Record throws on a null message.
        Record(TraceKind.Inference, inference.Describe());
    }

    /// <summary>
    /// Subscribes <paramref name="listener"/> to receive every entry as it
    /// is recorded. Listeners are notified after the entry is enqueued and
    /// after the per-instance callback. Null tracers do not invoke listeners.
    /// </summary>
    public void AddListener(ITraceListener listener)
    {
        if (_cap == 0) return;
        ArgumentNullException.ThrowIfNull(listener);
        lock (_listenerGate)
        {
            _listeners ??= new List<ITraceListener>(2);
            _listeners.Add(listener);
        }
    }

    /// <summary>Unsubscribes <paramref name="listener"/> if present; quiet no-op otherwise.</summary>
    public void RemoveListener(ITraceListener listener)
    {
        if (_cap == 0 || listener is null) return;
        lock (_listenerGate)
        {
            _listeners?.Remove(listener);
        }
    }

    /// <summary>
    /// One lock guards adding, removing and snapshotting listeners. The list may be changed from
    /// another thread while a dispatch is in progress.
    /// </summary>
    private readonly object _listenerGate = new();

    /// <summary>
    /// Records one event. Drops the oldest entry first when the bounded
    /// queue is full so memory is bounded regardless of how chatty the
    /// composer becomes. No-op on a null tracer. <paramref name="message"/>
    /// MUST be non-null — callers with a nullable source-of-truth coalesce
    /// to a sentinel themselves so the recorded shape stays immutable.
    /// </summary>
    /// <remarks>
    /// This is the terse developer-breadcrumb overload (kind + message) and
    /// leaves <c>Stage</c> / <c>UserMessage</c> null.
    /// </remarks>
    public void Record(TraceKind kind, string message)
        => Record(kind, message, stage: null, userMessage: null);

    /// <summary>
    /// Records one event with optional structured-trace metadata
    /// (<paramref name="stage"/> + <paramref name="userMessage"/>). The
    /// metadata lets a transparency view group the trail by stage and show a
    /// plain-English line per entry. Null <paramref name="stage"/> /
    /// <paramref name="userMessage"/> keep the entry on the terse breadcrumb
    /// path. No-op on a null tracer.
    /// </summary>
    public void Record(TraceKind kind, string message, string? stage, string? userMessage)
    {
        if (_cap == 0) return;
        ArgumentNullException.ThrowIfNull(message);
        var elapsed = _watch.Elapsed.Ticks / 10;
        var entry = new TraceEntry((ulong)elapsed, kind, message, stage, userMessage);
        // The stderr echo runs before the entry is queued, so it still prints an entry that is
        // evicted right away.
        if (_echoStderr) WriteStderr(entry);
        // The oldest entry is evicted before the new one is added. With capacity 3 and entries A,
        // B, C, recording D leaves B, C, D.
        if (_entries.Count >= _cap) _entries.Dequeue();
        _entries.Enqueue(entry);
        // The order is fixed: queue, then the per-instance callback, then listeners, as the
        // AddListener docs describe. An exception from the callback stops the listeners from being
        // notified.
        _onEntry?.Invoke(entry);
        DispatchListeners(entry);
    }

    /// <summary>
    /// Records one event the person might want to see — the "WHY"
    /// affordance reads these. Same ring-buffer + env-echo path as
    /// <see cref="Record(TraceKind, string)"/>; <paramref name="userMessage"/>
    /// is a complete plain-English sentence and is required, while the
    /// developer-oriented <paramref name="message"/> is optional and defaults
    /// to the same sentence. No-op on a null tracer.
    /// </summary>
    /// <param name="kind">Event class — the UI's consumer filter.</param>
    /// <param name="userMessage">
    /// PLAIN-ENGLISH version of the fact for the person asking WHY; never null.
    /// </param>
    /// <param name="message">Optional developer-oriented detail line; null reuses <paramref name="userMessage"/>.</param>
    /// <param name="stage">
    /// Optional pipeline stage (e.g. "retrieve.windows") the transparency
    /// flow groups entries under. Entries without one still render.
    /// </param>
    public void User(TraceKind kind, string userMessage, string? message = null, string? stage = null)
    {
        // UI-visible entries route through the same Record() path so they
        // share the ring buffer, the env-gated echo, and the optional
        // onEntry callback — there is exactly one place a tracer state
        // changes. For an entry with no developer message, the developer
        // trail reuses the user sentence.
        ArgumentNullException.ThrowIfNull(userMessage);
        // When message is null the two strings are identical, so Render and the stderr echo leave
        // out the redundant user line.
        Record(kind, message ?? userMessage, stage, userMessage);
    }

    /// <summary>
    /// Records entry into a named pipeline stage — the START edge of the
    /// structured trace, marked by the "stage enter:" prefix.
    /// <paramref name="stageId"/> is the pipeline stage id the transparency
    /// flow keys grouping off. Close with <see cref="StageHit"/> or
    /// <see cref="StageMiss"/>. No-op on a null tracer.
    /// </summary>
    /// <param name="stageId">Pipeline stage id (e.g. <c>retrieve.windows</c>, <c>sentence.plan</c>). Must be non-empty.</param>
    /// <param name="detail">Optional developer detail appended after the milestone wording.</param>
    /// <param name="userMessage">Optional plain-English sentence for the transparency listing.</param>
    public void StageEnter(string stageId, string? detail = null, string? userMessage = null)
    {
        // Stage ids are checked even on a null tracer, so a bad id fails in tests that never
        // enable tracing.
        ArgumentException.ThrowIfNullOrEmpty(stageId);
        var message = detail is null ? $"stage enter: {stageId}" : $"stage enter: {stageId}: {detail}";
        Record(TraceKind.Orchestration, message, stageId, userMessage);
    }

    /// <summary>
    /// Records a stage HIT — fired at the natural end of a stage (paired with
    /// a preceding <see cref="StageEnter"/>). <paramref name="stageId"/> is
    /// the pipeline stage id the transparency flow keys grouping off. No-op
    /// on a null tracer.
    /// </summary>
    /// <param name="stageId">Pipeline stage id. Must be non-empty.</param>
    /// <param name="detail">Optional developer detail appended after the milestone wording.</param>
    /// <param name="userMessage">
    /// Optional plain-English sentence — the fact the stage asserted, the way
    /// a person reads it.
    /// </param>
    public void StageHit(string stageId, string? detail = null, string? userMessage = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stageId);
        var message = detail is null ? $"stage hit: {stageId}" : $"stage hit: {stageId}: {detail}";
        Record(TraceKind.Orchestration, message, stageId, userMessage);
    }

    /// <summary>
    /// The MISS edge of <see cref="StageEnter"/> — fires when a stage
    /// declines, e.g. because a guard broke or a guarded sub-step came up
    /// empty. When the caller can phrase a plain-English reason ("no pages
    /// had enough words"), it lands in the trace alongside the miss.
    /// No-op on a null tracer.
    /// </summary>
    /// <param name="stageId">Pipeline stage id that broke. Must be non-empty.</param>
    /// <param name="detail">Optional developer detail naming the guard that fired.</param>
    /// <param name="userMessage">Optional plain-English sentence that makes the miss intelligible.</param>
    public void StageMiss(string stageId, string? detail = null, string? userMessage = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stageId);
        var message = detail is null ? $"stage miss: {stageId}" : $"stage miss: {stageId}: {detail}";
        Record(TraceKind.Orchestration, message, stageId, userMessage);
    }

    /// <summary>
    /// Clears the in-memory queue AND the inference list. Subscribed
    /// listeners are NOT removed, the next <see cref="Record(TraceKind, string)"/> still
    /// stamps relative to the existing clock anchor — to re-zero stamps for
    /// a fresh turn, call <see cref="ResetClock"/> right after.
    /// <see cref="BeginTurn"/> uses both calls so a turn always starts from a
    /// clean ring buffer and ElapsedUs starts at zero.
    /// </summary>
    public void Clear()
    {
        if (_cap == 0) return;
        _entries.Clear();
        _inferences.Clear();
    }

    /// <summary>
    /// Re-zeroes the clock anchor used to stamp future
    /// <see cref="TraceEntry.ElapsedUs"/> values, so a fresh answer reads
    /// elapsed≈0ms instead of inheriting whatever the previous turn left behind.
    /// </summary>
    public void ResetClock()
    {
        if (_cap == 0) return;
        _watch.Restart();
    }

    /// <summary>
    /// Begins a new recorded turn: clears the in-memory ring buffer, restamps
    /// the clock to zero, and emits a one-line "turn start" entry. Call it
    /// once before the answer pipeline runs so the trace shows only the
    /// current turn's events and ElapsedUs reads as "since THIS prompt".
    /// Pass the prompt text when one exists so the trace opens with WHICH
    /// prompt triggered the turn; null is fine (the trail still starts at zero).
    /// </summary>
    public void BeginTurn(string? promptPreview = null)
    {
        if (_cap == 0) return;
        // Clear runs before ResetClock so the turn-start entry is the first in the queue and is
        // stamped near zero. Listeners are kept across turns.
        Clear();
        ResetClock();
        // A whitespace-only preview counts as no prompt. The preview is quoted verbatim and is not
        // escaped.
        var detail = string.IsNullOrWhiteSpace(promptPreview)
            ? "turn start"
            : $"turn start: prompt=\"{promptPreview}\"";
        Record(
            TraceKind.Orchestration,
            detail,
            stage: "turn",
            userMessage: "Thinking…");
    }

    /// <summary>
    /// Closes a recorded turn so the UI can show how the turn ended. The
    /// answered path records "turn end: answered"; the no-answer path records
    /// "turn end: empty" with a plain-English sentence for the person. Pair
    /// with <see cref="BeginTurn"/>.
    /// </summary>
    public void EndTurn(bool answered, string? detail = null)
    {
        if (_cap == 0) return;
        var message = answered
            ? (detail is null ? "turn end: answered" : $"turn end: answered: {detail}")
            : (detail is null ? "turn end: empty" : $"turn end: empty: {detail}");
        // An answered turn has no user sentence, so the UI shows nothing extra for it. Only the
        // empty path explains itself to the person.
        Record(
            TraceKind.Orchestration,
            message,
            stage: "turn",
            userMessage: answered
                ? null
                : "I could not find an answer.");
    }

    /// <summary>Recorded entries, oldest first. Empty when the tracer is null or nothing was recorded.</summary>
    public IEnumerable<TraceEntry> Entries => _entries;

    /// <summary>Number of entries currently held (bounded by <c>capacity</c>).</summary>
    public int Count => _entries.Count;

    /// <summary>True when no entries have been recorded.</summary>
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>Elapsed microseconds since the tracer was constructed or its clock was last reset.</summary>
    public ulong ElapsedUs => (ulong)(_watch.Elapsed.Ticks / 10L);

    /// <summary>
    /// Renders the trace as a multi-line string suitable for dumping to a
    /// terminal or a panel. Each line begins with the elapsed-μs stamp and
    /// the kind tag, one line per event.
    /// </summary>
    public string Render()
    {
        var sb = new StringBuilder();
        foreach (var entry in _entries)
        {
            // The stamp is padded to 7 digits and the tag to 10 characters, so columns line up up
            // to 9,999,999 μs, about 10 s. Longer stamps and tags push the line wider without
            // being cut.
            sb.Append('+').Append(entry.ElapsedUs.ToString().PadLeft(7)).Append("μs [")
              .Append(entry.Kind.Tag().PadRight(10)).Append(']');
            if (!string.IsNullOrEmpty(entry.Stage))
            {
                sb.Append(' ').Append(entry.Stage);
            }
            sb.Append(' ').Append(entry.Message);
            // The user line is appended only when it adds something: it must be non-empty and
            // differ ordinally from Message.
            if (!string.IsNullOrEmpty(entry.UserMessage) &&
                !string.Equals(entry.UserMessage, entry.Message, StringComparison.Ordinal))
            {
                sb.Append(" | user: ").Append(entry.UserMessage);
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private void DispatchListeners(TraceEntry entry)
    {
        List<ITraceListener>? snapshot;
        lock (_listenerGate)
        {
            if (_listeners is null || _listeners.Count == 0) return;
            // Listeners are called on a copy taken under the lock, outside it. A listener can then
            // add or remove listeners, including itself, without a collection-modified exception,
            // and a slow listener does not hold the gate.
            snapshot = new List<ITraceListener>(_listeners);
        }
        foreach (var listener in snapshot)
            listener.OnTrace(entry);
    }

    private static void WriteStderr(TraceEntry entry)
    {
        // Stderr shape mirrors the rendered trace so a tail-of-stderr
        // console log and a WHY-modal panel read the same.
        var stage = string.IsNullOrEmpty(entry.Stage) ? string.Empty : " " + entry.Stage;
        // Each line has the same fields as Render without the padding, so stderr and the rendered
        // trace read alike.
        Console.Error.WriteLine($"[trace +{entry.ElapsedUs}μs {entry.Kind.Tag()}{stage}] {entry.Message}");
        if (!string.IsNullOrEmpty(entry.UserMessage) &&
            !string.Equals(entry.UserMessage, entry.Message, StringComparison.Ordinal))
        {
            Console.Error.WriteLine($"[trace +{entry.ElapsedUs}μs user{stage}] {entry.UserMessage}");
        }
    }

    /// <summary>True iff <c>BRABEVEX_TRACE</c> is set to a non-empty, non-"0" value.</summary>
    public static bool ShouldEchoFromEnv()
    {
        var raw = Environment.GetEnvironmentVariable("BRABEVEX_TRACE");
        // Only the exact string "0" disables the echo. "false", " 0" or "00" all enable it.
        return raw is { Length: > 0 } && raw is not "0";
    }
}
