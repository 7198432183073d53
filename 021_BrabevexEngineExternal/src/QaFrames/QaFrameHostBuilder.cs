using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.QaFrames;

namespace Brabevex.Engine.External.QaFrames;

/// <summary>
/// Host-side wiring for the Q-A frame layer: the concrete <see cref="AFrameInducer"/>
/// (this DLL — the evolving frame language is External-bounded)
/// plus the embedded default specimen pack. C15d-4 — host reads / products set
/// <see cref="QaFrameHostBuilder.ProductAssembleEnabled"/> <see langword="false"/> so frame
/// induction stays OFF; the env check is opt-in experiments only.
/// <para><b>Embedded pack format.</b> An embedded specimen resource is one JSON object per
/// line, in this shape:</para>
/// <list type="bullet">
/// <item><description><c>{"type":"turns","turns":[{"u":"…","a":"…"},…],"sourceClass":"authored","source":"…"}</c>
/// — an ordered exchange; a turn carrying both <c>u</c> and <c>a</c> is one pair, and a
/// user-only turn pairs with the next assistant-only turn. Optional
/// <c>sourceClass</c>/<c>source_class</c> and boolean <c>canned</c> set <see cref="QaSpecimenSourceClass"/>
/// on every turn (A13b); consolidated human+feed packs MUST declare classes explicitly.</description></item>
/// </list>
/// <para>Lines that fail to parse as JSON, are not objects, or lack the turns shape are skipped
/// (forward compatible). Blank lines are ignored; any other <c>type</c> line is skipped.</para>
/// </summary>
public static class QaFrameHostBuilder
{
    /// <summary>The embedded default specimen pack resource name (logical manifest name).</summary>
    public const string DefaultPackResourceName =
        "Brabevex.Engine.External.QaFrames.default-qa-specimens.jsonl";

    /// <summary>
    /// Default <c>SpecimenId</c> prefix for pair specimens loaded from <see cref="DefaultPackResourceName"/>.
    /// Each loaded pair receives <c>{prefix}#pair{n}</c> (ordinal) within that pack file.
    /// </summary>
    public const string DefaultPackSourcePrefix = "default-pack";

    /// <summary>
    /// Opt-in experiment switch name (C15d-4). The live read host does NOT construct /
    /// assemble on this flag — it is read only by <see cref="ResolveProductAssembleEnabled"/>
    /// when no explicit value is passed.
    /// </summary>
    public const string AssembleLiveEnvVar = "BRABEVEX_QA_ASSEMBLE_LIVE";

    /// <summary>
    /// Single product constant (C15d-4): frame induction is OFF in products until a replay
    /// gate opens. <see langword="false"/> = do NOT construct the inducer, hook <c>OnTurn</c>
    /// to assemble, or fold the embedded default pack.
    /// </summary>
    public const bool ProductAssembleEnabled = false;

    /// <summary>
    /// <see langword="true"/> when <see cref="AssembleLiveEnvVar"/> is set (non-null,
    /// non-empty). Diagnostics / experiments only — <see cref="ProductAssembleEnabled"/>
    /// remains the product policy until a replay gate flips it.
    /// </summary>
    public static bool AssembleLiveEnvEnabled()
    {
        // Any non-empty value turns the switch on, including "0" or "false".
        var raw = Environment.GetEnvironmentVariable(AssembleLiveEnvVar);
        return !string.IsNullOrEmpty(raw);
    }

    /// <summary>
    /// Resolves the effective C15d assemble flag. When <paramref name="assembleEnabled"/> is
    /// <see langword="null"/> (default), resolves to <see cref="AssembleLiveEnvEnabled"/>.
    /// </summary>
    public static bool ResolveProductAssembleEnabled(bool? assembleEnabled = null) =>
        assembleEnabled ?? AssembleLiveEnvEnabled();

    /// <summary>
    /// The C15d-4 product mount builder (call-site alias of <see cref="CreateDefault"/>):
    /// induction/assemble stay OFF by default. Equivalent to
    /// <see cref="CreateDefault"/>.
    /// </summary>
    public static QaFrameSubstrate CreateProductMount(
        ILanguage language,
        bool? assembleEnabled = null) =>
        CreateDefault(language, assembleEnabled: assembleEnabled ?? ProductAssembleEnabled);

    /// <summary>
    /// Explicit passes / experiments only (<paramref name="assembleEnabled"/> forced
    /// <see langword="true"/>). Construct + assemble ON — never used by the read host.
    /// </summary>
    public static QaFrameSubstrate CreateLiveProductMount(ILanguage language) =>
        CreateProductMount(language, assembleEnabled: true);

    /// <summary>
    /// Constructs a <see cref="QaFrameSubstrate"/> wired with its default inducer, then folds
    /// the embedded default pack into it behind the deterministic boundary (a bad pack line is
    /// counted/skipped, never thrown — the induced stage is advisory). Then rebuilds the
    /// coordinate graph ONCE so the fresh host has cross-pair edges (build is lazy AND
    /// sentence-triggered — a backlog ingest without this rebuild leaves
    /// <c>IsGraphBuilt</c> false and distill content-unreachable).
    /// <para><paramref name="assembleEnabled"/> defaults to <see langword="false"/> (C15d-4).
    /// The C15d live read host MUST construct with this default, leaving C15b assemble /
    /// promote / paragraph frames OFF. Pass <see langword="true"/> only for explicit
    /// experiments — <see cref="ResolveProductAssembleEnabled"/> falls back to the env var
    /// when no explicit value is given.</para>
    /// <para><paramref name="language"/> is a call-site-injected dependency — this is one of the
    /// static façade's bootstrap/wiring points documented at
    /// <see cref="Brabevex.Engine.Language.LanguageTexts"/>, so the production call sites pass
    /// <c>LanguageTexts.Current</c>.</para>
    /// </summary>
    public static QaFrameSubstrate CreateDefault(
        ILanguage language,
        bool assembleEnabled = false)
    {
        // The substrate is built with a null inducer and null options, so it relies on its own
        // defaults.
        ArgumentNullException.ThrowIfNull(language);
        var substrate = new QaFrameSubstrate(
            language,
            isKnownWord: null,
            induceOptions: null,
            assembleEnabled: assembleEnabled);
        // The pack is loaded even when assembleEnabled is false; the flag is handed to the
        // substrate and does not gate this step.
        LoadDefaultPack(substrate);
        return substrate;
    }

    /// <summary>
    /// Loads the embedded default specimen pack into <paramref name="substrate"/> via
    /// <see cref="QaFrameSubstrate.IngestPair"/>. Returns the count of pairs actually ingested
    /// (accepted). Lines that are not valid pair shapes are skipped without throwing.
    /// <para>Source ids: each pair line is <c>{prefix}#pair{n}</c> where <c>{prefix}</c> is
    /// <see cref="DefaultPackSourcePrefix"/> and <c>{n}</c> is the zero-based pair index
    /// within this call (duplicates dedupe away inside <c>QaSpecimenStore</c>).</para>
    /// <para>Ends with <c>RebuildGraph(force: false)</c> (C15d-3e fold site) so a FRESH host is
    /// graph-built + distill-reachable; warm hosts that already built are cheap no-op rebuilds.</para>
    /// </summary>
    public static int LoadDefaultPack(QaFrameSubstrate substrate)
    {
        ArgumentNullException.ThrowIfNull(substrate);
        // LoadTurnsPack leaves the stream open, so this using is what closes the resource stream.
        using var stream = OpenDefaultPackStream();
        var accepted = LoadTurnsPack(substrate, stream, DefaultPackSourcePrefix);
        // C15d-3e: fold sites RETURN; caller must rebuild before graph-coupled composition
        // (IsGraphBuilt is sentence-triggered, NOT pair-count triggered). Default (unforced)
        // rebuild — a fresh host has no ClearCachedBuildData snapshot so this is a REAL build,
        // not a warm no-op; graph IS guaranteed built after this returns.
        substrate.RebuildGraph();
        // The count is of pairs the substrate accepted, so it can be lower than the number of
        // pairs in the file.
        return accepted;
    }

    /// <summary>
    /// Reads a JSONL turns pack from <paramref name="stream"/> into
    /// <paramref name="substrate"/> with a deterministic <c>SpecimenId</c> source prefix
    /// per pair: <c>{prefix}#pair{n}</c>. The stream is left open.
    /// </summary>
    public static int LoadTurnsPack(
        QaFrameSubstrate substrate,
        Stream stream,
        string sourcePrefix)
    {
        ArgumentNullException.ThrowIfNull(substrate);
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentException.ThrowIfNullOrEmpty(sourcePrefix);

        var accepted = 0;
        var index = 0;
        // leaveOpen keeps the caller's stream usable after the reader is disposed. bufferSize -1
        // selects the default size, and a null encoding falls back to UTF-8 unless a byte-order
        // mark says otherwise.
        using var reader = new StreamReader(stream, encoding: null, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        string? raw;
        while ((raw = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            JsonDocument doc;
            // One malformed line is skipped rather than failing the whole pack.
            try { doc = JsonDocument.Parse(raw); }
            catch (JsonException) { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                if (!root.TryGetProperty("type", out var typeEl) ||
                    typeEl.ValueKind != JsonValueKind.String ||
                    !string.Equals(typeEl.GetString(), "turns", StringComparison.Ordinal))
                    continue;
                if (!root.TryGetProperty("turns", out var turnsEl) || turnsEl.ValueKind != JsonValueKind.Array)
                    continue;
                // The source class is resolved once per line and applied to every pair on that
                // line.
                var sourceClass = ResolveSourceClass(root);

                // A pending user turn lives only within one line; it is never carried into the
                // next JSON object.
                string? pendingUser = null;
                foreach (var turn in turnsEl.EnumerateArray())
                {
                    if (turn.ValueKind != JsonValueKind.Object) continue;
                    string? u = null, a = null;
                    if (turn.TryGetProperty("u", out var uEl) && uEl.ValueKind == JsonValueKind.String)
                        u = uEl.GetString();
                    if (turn.TryGetProperty("a", out var aEl) && aEl.ValueKind == JsonValueKind.String)
                        a = aEl.GetString();

                    if (!string.IsNullOrWhiteSpace(u) && !string.IsNullOrWhiteSpace(a))
                    {
                        // The index advances whether or not the pair is accepted, so ids stay
                        // fixed by position in the file. For example, the third pair is always
                        // "#pair2", even if an earlier pair was rejected.
                        if (substrate.IngestPair(u!, a!, $"{sourcePrefix}#pair{index++}", sourceClass)) accepted++;
                        pendingUser = null;
                    }
                    else if (!string.IsNullOrWhiteSpace(u))
                    {
                        // User-only turn: carry forward context with the next assistant turn.
                        pendingUser = u;
                    }
                    else if (!string.IsNullOrWhiteSpace(a) && pendingUser is not null)
                    {
                        // An assistant-only turn with no pending user turn is dropped. A second
                        // user-only turn replaces the first, so only the last question before an
                        // answer is paired.
                        if (substrate.IngestPair(pendingUser, a!, $"{sourcePrefix}#pair{index++}", sourceClass)) accepted++;
                        pendingUser = null;
                    }
                }
            }
        }
        return accepted;
    }

    /// <summary>
    /// Opens the embedded default pack stream (UTF-8). Disposing closes the manifest stream;
    /// callers own the stream lifetime.
    /// </summary>
    public static Stream OpenDefaultPackStream()
    {
        var asm = typeof(QaFrameHostBuilder).Assembly;
        var stream = asm.GetManifestResourceStream(DefaultPackResourceName);
        if (stream is not null) return stream;

        // Defensive fallback: resource id may be mangled by csproj glob paths.
        var alt = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("default-qa-specimens.jsonl", StringComparison.Ordinal));
        if (alt is null)
            throw new InvalidOperationException(
                $"Default QA specimen pack embedded resource is missing (expected {DefaultPackResourceName}).");
        return asm.GetManifestResourceStream(alt)
            ?? throw new InvalidOperationException($"Failed to open embedded resource '{alt}'.");
    }

    private static QaSpecimenSourceClass ResolveSourceClass(JsonElement root)
    {
        string? raw = null;
        if (root.TryGetProperty("sourceClass", out var scEl) && scEl.ValueKind == JsonValueKind.String)
            raw = scEl.GetString();
        else if (root.TryGetProperty("source_class", out var scEl2) && scEl2.ValueKind == JsonValueKind.String)
            raw = scEl2.GetString();
        // IsDefined rejects numeric strings such as "42", which TryParse would otherwise accept as
        // an undefined enum value.
        if (!string.IsNullOrWhiteSpace(raw) &&
            Enum.TryParse<QaSpecimenSourceClass>(raw, ignoreCase: true, out var parsed) &&
            Enum.IsDefined(parsed))
            return parsed;

        // An explicit, valid class wins over canned; canned is consulted only when no valid class
        // is declared.
        if (root.TryGetProperty("canned", out var cannedEl) && cannedEl.ValueKind == JsonValueKind.True)
            return QaSpecimenSourceClass.Canned;

        // Missing declaration: default to human; consolidated packs MUST declare.
        return QaSpecimenSourceClass.Human;
    }
}
