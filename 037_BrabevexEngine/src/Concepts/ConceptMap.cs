/*
 * Keeps a two-way index between concepts and their surface strings. Add registers each entry's
 * preferred surface as a language-agnostic binding and each listed surface under its own language,
 * and TryResolve walks a language-preference chain to turn a surface back into an id. A map comes
 * either from the embedded JSONL resources, read in ordinal name order and then frozen, or from a
 * single string via Parse, which leaves it unfrozen. Each line is parsed and validated into a
 * ConceptEntry before Add indexes it. A malformed line, a duplicate id or a conflicting surface
 * stops the whole load with an exception.
 */
using System.Reflection;

namespace Brabevex.Engine.Concepts;

/// <summary>
/// In-process <see cref="IConceptMap"/> built from embedded JSONL resources
/// under <c>Concepts/data/*.jsonl</c>. Each line is one concept; multiple
/// lines per file are fine, and the loader merges all files.
///
/// <para>
/// Resource layout (per line):
/// <code>
/// {"slug":"eat","preferred":"eat","kind":"common",
///  "surfaces":[
///    {"s":"eat","lang":"en"},
///    {"s":"manger","lang":"fr"},
///    {"s":"essen","lang":"de"}
///  ]}
/// </code>
/// Multiple surfaces may share an id; lookups are case-insensitive and
/// language-tolerant (without a matching <c>lang</c>, a lang-agnostic binding
/// or a single binding for the surface still resolves).
/// </para>
/// </summary>
public sealed class ConceptMap : IConceptMap
{
    /// <summary>
    /// Shared instance that is frozen from creation, so any Add on it throws; its Count is 0 and
    /// every lookup misses.
    /// </summary>
    public static ConceptMap Empty { get; } = CreateFrozenEmpty();

    /// <summary>
    /// ExecutionAndPublication lets LoadBundled run at most once, even when first access is
    /// concurrent; if the factory throws, Lazy caches that exception and every later Pilot access
    /// rethrows it.
    /// </summary>
    private static readonly System.Lazy<ConceptMap> PilotLazy = new(LoadBundled, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Process-wide pilot map loaded from embedded <c>Concepts/data/*.jsonl</c>.</summary>
    public static ConceptMap Pilot => PilotLazy.Value;

    // Maps surface form (lower-cased, trimmed) → map of (lang → ConceptId).
    private readonly Dictionary<string, Dictionary<string, ConceptId>> _bySurface
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Primary index of entries by id; Add throws on a second entry with the same id.
    /// </summary>
    private readonly Dictionary<ConceptId, ConceptEntry> _byId = new();
    /// <summary>
    /// One-way flag: nothing in the class clears it, and only Add checks it.
    /// </summary>
    private bool _frozen;

    /// <summary>
    /// Counts concepts, not surfaces; a concept with three surface forms adds 1.
    /// </summary>
    public int Count => _byId.Count;

    /// <summary>Disable further mutation.</summary>
    public void Freeze() => _frozen = true;

    /// <summary>
    /// Validation runs before any index is touched, then the id is claimed, then the preferred
    /// surface is bound under the empty language key so it resolves for any language, and then each
    /// listed form is bound under its own normalised language.
    /// </summary>
    public void Add(ConceptEntry entry)
    {
        if (_frozen)
            throw new InvalidOperationException("Concept map is frozen and cannot accept new entries.");
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.Id.IsNone) throw new ArgumentException("Concept entry must have a non-empty id.", nameof(entry));
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.PreferredSurface);
        ArgumentNullException.ThrowIfNull(entry.Surfaces);

        if (!_byId.TryAdd(entry.Id, entry))
            throw new InvalidOperationException($"Concept {entry.Id} is already registered.");

        // Because the preferred surface is bound with no language, two concepts cannot share a
        // preferred surface: the second Add throws in RegisterSurface.
        var pref = NormalizeSurface(entry.PreferredSurface);
        RegisterSurface(pref, lang: null, entry.Id);

        foreach (var form in entry.Surfaces)
        {
            ArgumentNullException.ThrowIfNull(form);
            ArgumentException.ThrowIfNullOrWhiteSpace(form.Surface);
            RegisterSurface(NormalizeSurface(form.Surface), form.Lang, entry.Id);
        }
    }

    public bool TryResolve(string surface, string? lang, out ConceptId id)
    {
        id = ConceptId.None;
        if (string.IsNullOrWhiteSpace(surface)) return false;
        // The query is normalised the same way surfaces were registered, so ' Manger' matches
        // 'manger'.
        var s = NormalizeSurface(surface);
        if (!_bySurface.TryGetValue(s, out var byLang) || byLang.Count == 0) return false;

        // 1. Try exact-language match first.
        var normLang = NormalizeLang(lang);
        // Example: 'manger' bound only under 'fr' and queried with lang 'de' misses here and at
        // the empty key, but step 3 returns it as the surface's sole binding; a surface bound
        // under 'en' to one concept and under 'de' to another, queried with no lang, reaches step
        // 4 and returns false.
        if (normLang.Length > 0 && byLang.TryGetValue(normLang, out id))
            return true;
        // 2. Fall back to lang-agnostic registration (proper nouns, ISO codes).
        if (byLang.TryGetValue(string.Empty, out id))
            return true;
        // 3. Otherwise a single binding for the surface — return it.
        if (byLang.Count == 1)
        {
            // The loop only takes the single value of a one-entry dictionary.
            foreach (var v in byLang.Values) { id = v; return true; }
        }
        // 4. Ambiguous — caller must disambiguate by language.
        id = ConceptId.None;
        return false;
    }

    public bool TryGet(ConceptId id, out ConceptEntry entry)
    {
        // Add rejects None, so it can never be a key and short-circuits to a miss; on any miss the
        // out entry is null.
        if (id.IsNone) { entry = null!; return false; }
        return _byId.TryGetValue(id, out entry!);
    }

    public IReadOnlyList<SurfaceForm> SurfacesOf(ConceptId id)
    {
        // Unknown ids give an empty list rather than null; the preferred surface is not included
        // unless the entry also lists it among its forms.
        if (!TryGet(id, out var entry)) return Array.Empty<SurfaceForm>();
        return entry.Surfaces;
    }

    /// <summary>
    /// Returns null for None or an unregistered id.
    /// </summary>
    public string? PreferredKey(ConceptId id)
        => TryGet(id, out var entry) ? entry.PreferredSurface : null;

    // --- bundled loader ----------------------------------------------------

    /// <summary>
    /// Load every <c>Concepts/data/*.jsonl</c> embedded resource into a new <see cref="ConceptMap"/>.
    /// The returned map is frozen; do not mutate.
    /// </summary>
    public static ConceptMap LoadBundled()
    {
        // Only manifest names containing '.Concepts.data.' and ending in '.jsonl' are read, in
        // ordinal order, so the load order, and therefore which file reports a duplicate, is the
        // same on every run.
        var asm = typeof(ConceptMap).Assembly;
        var map = new ConceptMap();
        var loaded = false;
        foreach (var name in asm.GetManifestResourceNames()
                                  .Where(n => n.Contains(".Concepts.data.", StringComparison.Ordinal)
                                           && n.EndsWith(".jsonl", StringComparison.Ordinal))
                                  .OrderBy(n => n, StringComparer.Ordinal))
        {
            using var stream = asm.GetManifestResourceStream(name);
            // A listed name with no stream is skipped and does not count toward loaded.
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            LoadJsonlInto(map, text);
            loaded = true;
        }
        // At least one resource must load; an assembly without any throws instead of returning an
        // empty map.
        if (!loaded)
            throw new InvalidOperationException("No Concepts/data/*.jsonl embedded resources found.");
        // Frozen only after every resource is in, so Add is blocked from here on.
        map.Freeze();
        return map;
    }

    /// <summary>Parse a single JSONL string into a fresh <see cref="ConceptMap"/>. Used by tests.</summary>
    public static ConceptMap Parse(string jsonl)
    {
        ArgumentNullException.ThrowIfNull(jsonl);
        var map = new ConceptMap();
        // Unlike LoadBundled, the result stays unfrozen and callers may keep adding entries.
        LoadJsonlInto(map, jsonl);
        return map;
    }

    private static void LoadJsonlInto(ConceptMap map, string jsonl)
    {
        using var reader = new StringReader(jsonl);
        string? line;
        // Counted per string and before skipping, so a reported number matches the physical line
        // in that resource even when blank or '#' lines come before it.
        var lineNo = 0;
        while ((line = reader.ReadLine()) is not null)
        {
            lineNo++;
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            // Parse errors are wrapped with the line number; exceptions from Add, such as a
            // duplicate id or surface conflict, propagate without one.
            if (!TryParseEntry(trimmed, out var entry, out var error))
                throw new InvalidOperationException($"Concept map line {lineNo}: {error}");
            map.Add(entry);
        }
    }

    /// <summary>
    /// Checks run in a fixed order (object root, slug, preferred, kind, surfaces, slug characters),
    /// and the first failure sets error and returns false.
    /// </summary>
    private static bool TryParseEntry(string line, out ConceptEntry entry, out string error)
    {
        entry = null!;
        error = string.Empty;
        System.Text.Json.JsonDocument doc;
        try
        {
            doc = System.Text.Json.JsonDocument.Parse(line, default(System.Text.Json.JsonDocumentOptions));
        }
        catch (System.Text.Json.JsonException jex)
        {
            error = "JSON parse failed: " + jex.Message;
            return false;
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                entry = null!; error = "root must be a JSON object."; return false;
            }

            if (!TryGetString(root, "slug", out var slug) || slug.Length == 0)
            {
                entry = null!; error = "missing string 'slug'."; return false;
            }
            // A whitespace-only value passes this length check and is then rejected by Add.
            if (!TryGetString(root, "preferred", out var pref) || pref.Length == 0)
            {
                entry = null!; error = "missing string 'preferred'."; return false;
            }
            var kind = ConceptKind.Common;
            // A missing or non-string kind leaves Common; 'named_entity' or 'namedentity' in any
            // case gives NamedEntity; an empty string or 'common' keeps Common; any other text
            // fails the line.
            if (root.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var kv = kindEl.GetString() ?? string.Empty;
                if (string.Equals(kv, "named_entity", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kv, "namedentity", StringComparison.OrdinalIgnoreCase))
                    kind = ConceptKind.NamedEntity;
                else if (kv.Length > 0 && !string.Equals(kv, "common", StringComparison.OrdinalIgnoreCase))
                {
                    entry = null!; error = $"unknown kind '{kv}' (expected common|named_entity)."; return false;
                }
            }

            var surfaces = new List<SurfaceForm>();
            // Without a surfaces property the list stays empty, and the concept is reachable only
            // through its preferred surface.
            if (root.TryGetProperty("surfaces", out var sEl))
            {
                if (sEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    entry = null!; error = "'surfaces' must be an array."; return false;
                }
                foreach (var item in sEl.EnumerateArray())
                {
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        entry = null!; error = "each surface must be an object."; return false;
                    }
                    if (!TryGetString(item, "s", out var s) || s.Length == 0)
                    {
                        entry = null!; error = "surface object missing string 's'."; return false;
                    }
                    string? lang = null;
                    // Empty lang or display strings become null, so an empty lang binds as
                    // language-agnostic.
                    if (TryGetString(item, "lang", out var l) && l.Length > 0) lang = l;
                    string? display = null;
                    if (TryGetString(item, "display", out var d) && d.Length > 0) display = d;
                    surfaces.Add(new SurfaceForm(s, lang, display));
                }
            }

            ConceptId id;
            // ConceptId.Of trims and lowercases, so ' Eat ' becomes 'eat', while 'eat now' fails
            // and its exception message becomes the error.
            try { id = ConceptId.Of(slug); }
            catch (ArgumentException ex) { entry = null!; error = ex.Message; return false; }

            entry = new ConceptEntry(id, pref, surfaces, kind);
            return true;
        }
    }

    /// <summary>
    /// Returns false when the property is absent or is not a JSON string, so a null or numeric slug
    /// is reported as missing.
    /// </summary>
    private static bool TryGetString(System.Text.Json.JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(name, out var el)) return false;
        if (el.ValueKind != System.Text.Json.JsonValueKind.String) return false;
        value = el.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// The per-surface language table is created on first use. Binding the same surface and
    /// language to the same id again is a no-op, so a listed form may repeat the preferred surface
    /// without error.
    /// </summary>
    private void RegisterSurface(string surface, string? lang, ConceptId id)
    {
        if (!_bySurface.TryGetValue(surface, out var byLang))
        {
            byLang = new Dictionary<string, ConceptId>(StringComparer.Ordinal);
            _bySurface[surface] = byLang;
        }
        var key = NormalizeLang(lang);
        // If a different concept already claims this surface+lang pair, that
        // is a real conflict — refuse rather than silently overwrite.
        if (byLang.TryGetValue(key, out var existing) && existing != id)
            throw new InvalidOperationException(
                $"Surface '{surface}' (lang='{key}') already maps to {existing}, not {id}.");
        byLang[key] = id;
    }

    /// <summary>
    /// Registration and TryResolve both go through these two methods, which is what lets a lookup
    /// match a stored key.
    /// </summary>
    private static string NormalizeSurface(string surface) => surface.Trim().ToLowerInvariant();
    private static string NormalizeLang(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return string.Empty;
        return lang.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Sets the field directly rather than calling Freeze; the effect is the same.
    /// </summary>
    private static ConceptMap CreateFrozenEmpty()
    {
        var m = new ConceptMap();
        m._frozen = true;
        return m;
    }
}
