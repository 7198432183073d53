using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Sense = Brabevex.Engine.Tokens.Sense;

namespace Brabevex.Engine.Vocab;

/// <summary>
/// Surface-interning table. Each lowercased surface gets a dense <c>uint</c> id equal to its
/// row index (0, 1, 2, ...), which is the surface part of a <see cref="TokenId"/>. A row carries
/// the first display spelling seen, the word class, gender, verb-form flag, lemma, title/lower
/// case counts, lexicon feature bits, kind bucket and senses. Rows are never removed, so ids stay
/// stable; a snapshot writes rows in id order and re-interns them in the same order.
/// </summary>
public sealed class Vocab
{
    private sealed class Row
    {
        public required string Surface;
        public required string Display;
        public OpClass Class;
        public Gender Gender;
        public bool IsVerbForm;
        public string Lemma = string.Empty;
        public uint TitleCount;
        public uint LowerCount;
        public LexFeature Features;
        public string? KindBucket;
        public IReadOnlyList<Sense> Senses = Array.Empty<Sense>();
    }

    private readonly List<Row> _rows = new();
    private readonly Dictionary<string, uint> _ids = new(StringComparer.Ordinal);

    /// <summary>Number of interned surfaces; valid ids are 0 to Count-1.</summary>
    public int Count => _rows.Count;

    /// <summary>Id of an interned surface (exact, ordinal match on the lowercased key).</summary>
    public bool TryGetId(string lower, out uint id)
    {
        ArgumentNullException.ThrowIfNull(lower);
        return _ids.TryGetValue(lower, out id);
    }

    /// <summary>Intern a surface without recording a display casing; returns its id.</summary>
    public uint Intern(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        return GetOrAdd(surface, surface);
    }

    /// <summary>
    /// Intern <paramref name="lower"/> with <paramref name="display"/> as its spelling in text.
    /// The first display seen is kept; each call counts the display's casing (capitalised first
    /// letter → title count, otherwise lower count), which feeds <see cref="IsProperNounLike"/>.
    /// </summary>
    public uint InternWithDisplay(string lower, string display)
    {
        ArgumentNullException.ThrowIfNull(lower);
        ArgumentNullException.ThrowIfNull(display);
        var id = GetOrAdd(lower, display);
        var row = _rows[(int)id];
        if (display.Length > 0 && char.IsUpper(display[0])) row.TitleCount++;
        else if (display.Length > 0 && char.IsLower(display[0])) row.LowerCount++;
        return id;
    }

    private uint GetOrAdd(string surface, string display)
    {
        if (_ids.TryGetValue(surface, out var id)) return id;
        id = (uint)_rows.Count;
        if (id > TokenId.MaxSurface)
            throw new InvalidOperationException($"Vocabulary is full ({TokenId.MaxSurface + 1} surfaces).");
        _rows.Add(new Row { Surface = surface, Display = display });
        _ids[surface] = id;
        return id;
    }

    private Row? RowOf(uint id) => id < (uint)_rows.Count ? _rows[(int)id] : null;

    private Row Existing(uint id) => RowOf(id)
        ?? throw new ArgumentOutOfRangeException(nameof(id), id, $"Vocab has {_rows.Count} rows.");

    /// <summary>Lowercased interned surface of an id.</summary>
    public string Surface(uint id) => Existing(id).Surface;

    /// <summary>Original-cased spelling of an id (the first one interned).</summary>
    public string Display(uint id) => Existing(id).Display;

    public OpClass Class(uint id) => RowOf(id)?.Class ?? OpClass.Unknown;
    public void SetClass(uint id, OpClass cls) => Existing(id).Class = cls;

    public Gender GenderOf(uint id) => RowOf(id)?.Gender ?? Gender.Unknown;
    public void SetGender(uint id, Gender gender) => Existing(id).Gender = gender;

    /// <summary>
    /// Gender of the id; when unknown and the id is a compound, the first known gender among the
    /// compound's words.
    /// </summary>
    public Gender GenderWithCompoundFallback(uint id, CompoundStore compounds)
    {
        ArgumentNullException.ThrowIfNull(compounds);
        var g = GenderOf(id);
        if (g != Gender.Unknown) return g;
        if (compounds.Get(id) is not { } entry) return Gender.Unknown;
        foreach (var word in entry.Display.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryGetId(word, out var wid) || wid == id) continue;
            var wg = GenderOf(wid);
            if (wg != Gender.Unknown) return wg;
        }
        return Gender.Unknown;
    }

    public bool IsVerbForm(uint id) => RowOf(id)?.IsVerbForm ?? false;
    public void SetVerbForm(uint id, bool isVerbForm) => Existing(id).IsVerbForm = isVerbForm;

    /// <summary>Dictionary form of the id; empty when none is known.</summary>
    public string Lemma(uint id) => RowOf(id)?.Lemma ?? string.Empty;
    public void SetLemma(uint id, string lemma) => Existing(id).Lemma = lemma ?? string.Empty;

    public uint TitleCount(uint id) => RowOf(id)?.TitleCount ?? 0;
    public uint LowerCount(uint id) => RowOf(id)?.LowerCount ?? 0;

    public void SetRawCaseCounts(uint id, uint titleCount, uint lowerCount)
    {
        var row = Existing(id);
        row.TitleCount = titleCount;
        row.LowerCount = lowerCount;
    }

    /// <summary>True when the surface was seen capitalised more often than in lower case.</summary>
    public bool IsProperNounLike(uint id) => RowOf(id) is { } row && row.TitleCount > row.LowerCount;

    public LexFeature Features(uint id) => RowOf(id)?.Features ?? LexFeature.None;
    public void SetFeatures(uint id, LexFeature features) => Existing(id).Features = features;
    public void OrFeatures(uint id, LexFeature features) => Existing(id).Features |= features;

    /// <summary>KIND-probe bucket label of the id, or null.</summary>
    public string? KindBucket(uint id) => RowOf(id)?.KindBucket;
    public void SetKindBucket(uint id, string? bucket) =>
        Existing(id).KindBucket = string.IsNullOrEmpty(bucket) ? null : bucket;

    /// <summary>Senses discovered for the id; empty for ids without senses or beyond the table.</summary>
    public IReadOnlyList<Sense> Senses(uint id) => RowOf(id)?.Senses ?? Array.Empty<Sense>();
    public void SetSenses(uint id, IReadOnlyList<Sense> senses) =>
        Existing(id).Senses = senses ?? Array.Empty<Sense>();
}
