using System.Globalization;
using System.Text;
using System.Text.Json;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Pulls structure out of JSON / JSON-LD documents. A JSON document is not prose, but
/// its records carry the same claims the prose extractor recovers: a record is
/// <c>{"name": "Hydrogen", "Type": "element", "color": "colorless", "discoverer": "Cavendish"}</c>.
/// This walks such documents (a single object or an array of objects) and lifts each
/// <c>key→value</c> property of a record into the same Triple shape the prose extractor
/// emits — a <c>type</c>/<c>class</c> property becomes an <see cref="TripleRelation.IsA"/>,
/// a color/size/shape becomes an <see cref="TripleRelation.Attr"/>, a place key an
/// <see cref="TripleRelation.AtLoc"/>, a date key a <see cref="TripleRelation.When"/>, anything else a
/// <see cref="TripleRelation.Has"/>.
/// </summary>
public static class JsonStructure
{
    /// <summary>One flattened record: its subject and its ordered <c>key: value</c> properties.</summary>
    public sealed record JsonRecord(string Subject, IReadOnlyList<(string Key, string Value)> Properties);

    /// <summary>
    /// Keys whose value names a record's subject; the first one found in a record becomes its subject.
    /// </summary>
    static readonly HashSet<string> EntityKeys = new(StringComparer.Ordinal)
    {
        "name", "element", "entity", "item", "subject", "species", "country", "city", "person",
        "title", "id",
    };

    /// <summary>
    /// Keys in this and the following sets are matched after NormalizeKey, so they are lowercase
    /// and space-separated. Type, place and quality keys also match in plural form. The date sets
    /// match only their exact form.
    /// </summary>
    static readonly HashSet<string> TypeKeys = new(StringComparer.Ordinal)
    {
        "type", "kind", "class", "category", "role", "is a", "isa",
    };

    /// <summary>
    /// "city" and "country" are also entity keys. When one of them is the record's first entity key
    /// it becomes the subject and never reaches this set.
    /// </summary>
    static readonly HashSet<string> LocKeys = new(StringComparer.Ordinal)
    {
        "city", "country", "place", "location", "region", "at",
    };

    static readonly HashSet<string> WhenKeys = new(StringComparer.Ordinal)
    {
        "when", "date", "year", "born", "died",
    };

    /// <summary>Date-ish keys. Besides the <see cref="JsonStructure.WhenKeys"/>, these can carry calendar
    /// years too; a 3–4 digit year value under one of these becomes a WHEN.</summary>
    static readonly HashSet<string> DateishKeys = new(StringComparer.Ordinal)
    {
        "when", "date", "year", "born", "died", "founded", "opened", "closed",
    };

    static readonly HashSet<string> QualityKeys = new(StringComparer.Ordinal)
    {
        "color", "colour", "texture", "shape", "size", "appearance", "quality",
    };

    /// <summary>
    /// Extract <see cref="JsonRecord"/>s from a JSON / JSON-LD document. An array of objects yields
    /// each object as a record; a single object yields its properties as one record. JSONL or plain
    /// text (not a JSON document) yields none, so this only fires on a genuine JSON structure.
    /// </summary>
    public static IReadOnlyList<JsonRecord> Extract(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Only input the sniffer classifies as a single JSON document is parsed. JSONL and prose
        // return empty here without any parse attempt.
        if (FormatSniffer.Detect(content) != IngestContentFormat.Json)
            return [];

        // Comments and trailing commas are rejected. Malformed JSON gives an empty list rather
        // than an exception.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(content, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
            });
            return ExtractFromRoot(doc.RootElement);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Convert the records' key→value properties into the substrate's shared Triple list,
    /// one sentence index per record.
    /// </summary>
    public static IReadOnlyList<Triple> ToTriples(
        IReadOnlyList<JsonRecord> records,
        int sentenceBase = 0,
        Vocab.Vocab? vocab = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        List<Triple> triples = [];
        for (int r = 0; r < records.Count; r++)
        {
            JsonRecord rec = records[r];
            string subj = rec.Subject;
            if (subj.Length == 0)
                continue;
            // Each record gets its own sentence index, counted from sentenceBase by position in
            // the list. A record that is skipped still uses up its index, so records with a
            // subject keep stable positions.
            int sentenceIndex = sentenceBase + r;
            foreach ((string key, string value) in rec.Properties)
            {
                // Properties from Extract are already non-empty. This guard covers records built
                // by callers.
                if (key.Length == 0 || value.Length == 0)
                    continue;
                Triple? triple = PropertyToTriple(subj, key, value, sentenceIndex, vocab);
                if (triple is not null)
                    triples.Add(triple);
            }
        }
        return triples;
    }

    /// <summary>
    /// Canonical path: records → <see cref="Triple"/>s. Composes <see cref="Extract(string)"/> and
    /// <see cref="ToTriples(IReadOnlyList{JsonRecord}, int, Vocab.Vocab)"/>.
    /// </summary>
    public static IReadOnlyList<Triple> ExtractTriples(string content, int sentenceBase = 0, Vocab.Vocab? vocab = null)
        => ToTriples(Extract(content), sentenceBase, vocab);

    // ── structure walking ────────────────────────────────────────────────────

    static IReadOnlyList<JsonRecord> ExtractFromRoot(JsonElement root)
    {
        List<JsonRecord> records = [];
        // A scalar or null root gives no records.
        switch (root.ValueKind)
        {
            case JsonValueKind.Object:
                // A single object (or a JSON-LD node) is itself one record.
                TryAddRecord(root, records);
                break;
            case JsonValueKind.Array:
                // Array-of-row: each object element is a record.
                foreach (JsonElement item in root.EnumerateArray())
                {
                    // Non-object array elements, such as nested arrays or scalars, are ignored.
                    if (item.ValueKind == JsonValueKind.Object)
                        TryAddRecord(item, records);
                }
                break;
        }
        return records;
    }

    /// <summary>
    /// One JSON object is a record when it carries a subject key (name/element/entity/…) and
    /// at least one other scalar property.
    /// </summary>
    static void TryAddRecord(JsonElement obj, List<JsonRecord> sink)
    {
        string? subject = null;
        List<(string Key, string Value)> props = [];

        foreach (JsonProperty prop in obj.EnumerateObject())
        {
            string key = NormalizeKey(prop.Name);
            // Nested objects, arrays, nulls and empty strings are skipped. They never become
            // properties and never become the subject.
            if (key.Length == 0 || !TryScalarSurface(prop.Value, out string surface))
                continue;

            // Only the first entity key becomes the subject. Later entity keys, such as a "title"
            // after a "name", stay on as ordinary properties. Object order matters here, because
            // EnumerateObject yields properties in document order.
            if (subject is null && IsEntityKey(key))
                subject = NormalizeSurface(surface);
            else
                props.Add((key, NormalizeSurface(surface)));
        }

        // Subject = the first entity key; the rest are the record's properties.
        if (subject is null || subject.Length == 0)
            return;
        // A subject key with no other fields carries no claim — the extractor
        // treats it as a stub rather than a record.
        if (props.Count == 0)
            return;
        sink.Add(new JsonRecord(subject, props));
    }

    /// <summary>
    /// Flatten a JSON scalar (string/number/boolean) to its surface string; returns false for
    /// objects/arrays, which are records themselves or nested collections — not a property value.
    /// </summary>
    static bool TryScalarSurface(JsonElement value, out string surface)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // Records need a non-empty surface. A whitespace-only string passes here but
                // normalizes to empty, which makes it unusable as a subject.
                surface = value.GetString() ?? string.Empty;
                return surface.Length > 0;
            case JsonValueKind.Number:
                // Year/number/coordinate scalars: keep the numeric surface as its
                // own value.
                if (value.TryGetInt64(out long li))
                {
                    surface = li.ToString(CultureInfo.InvariantCulture);
                    return true;
                }
                if (value.TryGetDouble(out double ld))
                {
                    surface = ld.ToString("G", CultureInfo.InvariantCulture);
                    return true;
                }
                surface = value.GetRawText();
                return surface.Length > 0;
            case JsonValueKind.True:
                surface = "true";
                return true;
            case JsonValueKind.False:
                surface = "false";
                return true;
            default: // Object / Array / Null — not a usable scalar surface at the top level.
                surface = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// One record property becomes an <see cref="Triple"/>. The verb is chosen from the
    /// key so the existing predicates produce the claim shapes the prose extractor emits:
    /// <list type="bullet">
    /// <item><description>type/class key → "be"→ <see cref="TripleRelation.IsA"/></description></item>
    /// <item><description>colour/texture/shape/size key (or a value that is an adjective) → "be" → <see cref="TripleRelation.Attr"/></description></item>
    /// <item><description>a place key → "in" → <see cref="TripleRelation.AtLoc"/></description></item>
    /// <item><description>a date/year key → "in" → <see cref="TripleRelation.When"/></description></item>
    /// <item><description>any other key → "have" → <see cref="TripleRelation.Has"/> with the key as a modifier</description></item>
    /// </list>
    /// Like the prose extractor, these are bare triples — the substrate decides level/role downstream.
    /// </summary>
    static Triple? PropertyToTriple(string subject, string key, string value, int sentenceIndex, Vocab.Vocab? vocab)
    {
        // Branch order sets the precedence. A key in several sets takes the first match, in the
        // order type, place, date, quality, then Has.
        if (IsTypeKey(key))
        {
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.IsA,
                Verb = "be",
                Object = new TripleEntity(value),
                Level = GeneralizationLevel.Instance,
                ObjectIndefinite = true,
                SentenceIndex = sentenceIndex,
                Tense = FactTense.Unknown,
            };
        }
        // A locator key only yields a place fact when the value is NOT numeric — rows may
        // carry locator keys on purely-numeric id values, which are not places;
        // those fall through to the default Has path.
        if (IsLocKey(key) && !IsPurelyNumeric(value))
        {
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.AtLoc,
                Verb = "in",
                Object = new TripleEntity(value),
                Level = GeneralizationLevel.Instance,
                SentenceIndex = sentenceIndex,
                Tense = FactTense.Unknown,
            };
        }
        // WhenKeys always give a WHEN, whatever the value is. The other date-ish keys
        // (founded/opened/closed) give a WHEN only for a bare 3–4 digit year. So "founded": "1887"
        // becomes WHEN, while "founded": "in the 1880s" goes on to the Attr/Has checks.
        if (IsWhenKey(key) || (IsDateishKey(key) && IsBareYear(value)))
        {
            // Carry a born/died key as a modifier on the WHEN edge.
            IReadOnlyList<string> whenCue = WhenCueModifiers(key);
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.When,
                Verb = "in",
                Object = new TripleEntity(value),
                Modifiers = whenCue,
                Level = GeneralizationLevel.Instance,
                SentenceIndex = sentenceIndex,
                Tense = FactTense.Unknown,
            };
        }
        if (IsQualityKey(key) || IsAdjectiveQuality(value, vocab))
        {
            return new Triple
            {
                Subject = new TripleEntity(subject),
                Relation = TripleRelation.Attr,
                Verb = "be",
                Object = new TripleEntity(value),
                Level = GeneralizationLevel.Instance,
                SentenceIndex = sentenceIndex,
                Tense = FactTense.Unknown,
            };
        }
        // The default `have` Triple, carrying the key as its only modifier.
        return new Triple
        {
            Subject = new TripleEntity(subject),
            Relation = TripleRelation.Has,
            Verb = "have",
            Object = new TripleEntity(value),
            Modifiers = [key],
            Level = GeneralizationLevel.Instance,
            SentenceIndex = sentenceIndex,
            Tense = FactTense.Unknown,
        };
    }

    // ── key classification ──

    static bool IsEntityKey(string k) => EntityKeys.Contains(k) || EntityKeys.Contains(StripTrailingS(k));
    static bool IsTypeKey(string k) => TypeKeys.Contains(k) || TypeKeys.Contains(StripTrailingS(k));
    static bool IsLocKey(string k) => LocKeys.Contains(k) || LocKeys.Contains(StripTrailingS(k));
    static bool IsWhenKey(string k) => WhenKeys.Contains(k);
    static bool IsDateishKey(string k) => DateishKeys.Contains(k);
    static bool IsQualityKey(string k) => QualityKeys.Contains(k) || QualityKeys.Contains(StripTrailingS(k));

    /// <summary>
    /// Only born/died are carried as a modifier on the WHEN edge. The other date keys give an edge
    /// with no modifiers.
    /// </summary>
    static IReadOnlyList<string> WhenCueModifiers(string key) =>
        key is "born" or "died" ? [key] : [];

    /// <summary>A single-word value that is a known adjective is a quality (Attr), even when its key is generic.</summary>
    static bool IsAdjectiveQuality(string value, Vocab.Vocab? vocab)
    {
        // Multi-word values are never treated as an adjective quality. Without a vocab this check
        // is always false, so the quality set alone decides.
        if (value.Contains(' ', StringComparison.Ordinal))
            return false;
        if (vocab is null)
            return false;
        return vocab.TryGetId(value, out uint id) && vocab.Class(id) == OpClass.Adjective;
    }

    /// <summary>True when the value, with its commas removed, parses as a number.</summary>
    static bool IsPurelyNumeric(string value)
    {
        // Commas are removed before parsing, so "1,234" counts as numeric. NumberStyles.Float
        // accepts a leading sign, a decimal point and an exponent, but not a thousands separator.
        // That is why the commas are stripped first.
        string digits = value.Replace(",", "", StringComparison.Ordinal).Trim();
        if (digits.Length == 0)
            return false;
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// True when the value is a bare 3–4 digit year — the only value a date-ish key (year/date/…) treats
    /// as a WHEN. A population/area/elevation count is far longer or carries a decimal/comma, so it falls
    /// through to the default descriptive <c>has</c> path.
    /// </summary>
    static bool IsBareYear(string value)
    {
        // The length check runs first, so "12" and "20240" are rejected before any digit scan.
        // Only ASCII digits count, so a sign, a decimal point or a comma disqualifies the value.
        if (value.Length is < 3 or > 4)
            return false;
        foreach (char c in value)
        {
            if (!char.IsAsciiDigit(c))
                return false;
        }
        return true;
    }

    // ── normalization ────────────────────────────────────────────────────────

    /// <summary>
    /// Canonicalize a JSON property key to its lowercase surface form: split CamelCase with a space and
    /// lowercase (so a key like "firstAscentYear" normalizes to "first ascent year" — the same surface a
    /// prose claim's attribute takes). Spaces, hyphens and underscores become single spaces.
    /// </summary>
    static string NormalizeKey(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        StringBuilder sb = new(name.Length + 4);
        bool lastSpace = true;
        bool lastUpper = false;
        foreach (char c in name.TrimStart('@'))
        {
            // Separators collapse into one space, and a leading separator is dropped because
            // lastSpace starts true. "__foo" becomes "foo". A trailing separator leaves a trailing
            // space, which CollapseWs then trims.
            if (c is ' ' or '-' or '_')
            {
                if (!lastSpace && sb.Length > 0)
                {
                    sb.Append(' ');
                    lastSpace = true;
                }
                continue;
            }
            if (char.IsUpper(c) && !lastSpace && !lastUpper && sb.Length > 0)
                sb.Append(' ');
            sb.Append(char.ToLowerInvariant(c));
            lastSpace = false;
            lastUpper = char.IsUpper(c);
        }
        return CollapseWs(sb.ToString());
    }

    /// <summary>Collapse whitespace in a value and lowercase it, keeping the prose-side surface shape.</summary>
    static string NormalizeSurface(string s) => CollapseWs(s).ToLowerInvariant();

    /// <summary>
    /// Trims the string and turns each run of whitespace into a single space. Null, empty or
    /// all-whitespace input gives an empty string.
    /// </summary>
    static string CollapseWs(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        StringBuilder sb = new(s.Length);
        bool lastSpace = false;
        string trimmed = s.Trim();
        foreach (char c in trimmed)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastSpace)
                {
                    sb.Append(' ');
                    lastSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                lastSpace = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Strips one trailing 's' so a plural key matches its singular, for example "types" becomes
    /// "type". A double "ss" ending is left alone, so "class" stays "class" and does not turn into
    /// "clas". Single-character keys are never stripped.
    /// </summary>
    static string StripTrailingS(string s) =>
        s.Length > 1 && s[s.Length - 1] == 's' && s[s.Length - 2] != 's'
            ? s[..^1]
            : s;
}
