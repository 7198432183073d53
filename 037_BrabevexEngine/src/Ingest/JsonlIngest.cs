using System.Text.Json;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Reads one or more JSONL files into the engine's substrate. Accepts the record types the
/// current corpus carries — <c>frame</c> (declarative narrative), <c>tag</c> (POS override),
/// <c>triple</c> (relation extraction), and <c>turns</c> (question/answer pairs). <c>detour</c>
/// and other types are counted as unknown lines.
///
/// Article grouping: every article file's records get bundled into a single host article keyed off
/// the source path.
/// </summary>
public sealed class JsonlIngest
{
    /// <summary>
    /// Shared vocabulary that every frame, tag and triple interns into, so the same lowercased word
    /// from any file resolves to one offset.
    /// </summary>
    private readonly Vocab.Vocab _vocab;
    private readonly EntityStore _entities;
    private readonly ArticleStore _articles;
    private readonly ILanguage _language;
    private readonly QaFrameSubstrate? _qaFrames;
    private readonly bool _qaModelDistill;
    /// <summary>
    /// Starts one past the store's existing count so articles added by this instance continue the
    /// numbering rather than colliding with ids already present.
    /// </summary>
    private uint _nextArticleId;
    /// <summary>
    /// Instance-wide rather than per file, so communication ids stay distinct across every stream
    /// this instance reads, even when two streams share a source string.
    /// </summary>
    private int _qaPairIndex;

    public JsonlIngest(
        Vocab.Vocab vocab,
        EntityStore entities,
        ArticleStore articles,
        ILanguage language,
        QaFrameSubstrate? qaFrames = null,
        bool qaModelDistill = false)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(language);
        _vocab = vocab;
        _entities = entities;
        _articles = articles;
        _language = language;
        _qaFrames = qaFrames;
        _qaModelDistill = qaModelDistill;
        // With three articles already stored, the first host article created here gets id 4.
        _nextArticleId = (uint)(articles.Count + 1);
    }

    /// <summary>Ingest every <c>*.jsonl</c> file in <paramref name="directory"/>; non-recursive.</summary>
    public IngestSummary IngestDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException(directory);
        }

        IngestSummary total = new();
        // Only the top directory is searched, and each file gets its own host article because
        // IngestFile passes its own path as the source.
        foreach (string file in Directory.EnumerateFiles(directory, "*.jsonl"))
        {
            IngestSummary delta = IngestFile(file);
            total += delta;
        }

        return total;
    }

    public IngestSummary IngestFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        using FileStream stream = File.OpenRead(path);
        return IngestStream(stream, path);
    }

    public IngestSummary IngestStream(Stream stream, string source)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentException.ThrowIfNullOrEmpty(source);

        IngestSummary summary = new();
        using StreamReader reader = new(stream, leaveOpen: true);

        // The host article — every record in this file gets added to the same article so triples and
        // frame sentences share subject context.
        Article? host = null;
        // Shared by frames and triples: a triple records the index the next frame sentence will
        // take, which equals the count of frame sentences read before it.
        int sentenceIndex = 0;

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0 || string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(line);
            }
            catch (JsonException)
            {
                // A line that is not valid JSON is counted and skipped, so one bad line never
                // stops the rest of the file.
                summary.MalformedLines++;
                continue;
            }

            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("type", out JsonElement typeElement) ||
                    typeElement.ValueKind != JsonValueKind.String)
                {
                    // A missing or non-string type is counted as unknown, not malformed.
                    summary.UnknownLines++;
                    continue;
                }

                string type = typeElement.GetString()!;
                switch (type)
                {
                    case "frame":
                        // Created lazily, so a file holding only tags or turns adds no article to
                        // the store.
                        host ??= EnsureHostArticle(source);
                        sentenceIndex = IngestFrame(root, host, sentenceIndex, summary);
                        break;

                    case "tag":
                        IngestTag(root, summary);
                        break;

                    case "triple":
                        host ??= EnsureHostArticle(source);
                        IngestTriple(root, host, sentenceIndex, summary);
                        break;

                    case "turns":
                        // Counted before parsing, so a turns record with a bad turns array raises
                        // both Turns and MalformedLines.
                        summary.Turns++;
                        summary.QaPairs += IngestTurns(root, source, summary);
                        break;

                    default:
                        // detour and unknown types are tolerated and counted but no known shape is parsed.
                        summary.UnknownLines++;
                        break;
                }
            }
        }

        if (host is not null)
        {
            // Written once after the whole stream, so the article's count covers every frame
            // sentence in the file, not reps.
            host.SentenceCount = sentenceIndex;
        }

        return summary;
    }

    private Article EnsureHostArticle(string source)
    {
        // The source path itself is interned as a vocabulary entry and becomes the article's
        // subject token.
        uint subjectOffset = _vocab.Intern(source);
        Article created = new()
        {
            Id = _nextArticleId++,
            Source = source,
            Subject = TokenId.From(subjectOffset),
            Quality = 0.5f,
        };
        _articles.Add(created);
        return created;
    }

    /// <summary>
    /// Intern each frame sentence's words and add via <see cref="BackwardSentenceGraph.AddSentence"/>
    /// (canonical-end semantics: the sentence's first word is the terminal, populating both Pred
    /// and Succ between consecutive words so cross-sentence extent searches work at every position).
    /// Returns the next sentence index to assign.
    /// </summary>
    private int IngestFrame(JsonElement obj, Article host, int sentenceIndex, IngestSummary summary)
    {
        if (!obj.TryGetProperty("text", out JsonElement textElement) || textElement.ValueKind != JsonValueKind.String)
        {
            summary.MalformedLines++;
            return sentenceIndex;
        }

        string text = textElement.GetString() ?? string.Empty;
        // Missing, non-integer, too large for Int32, zero or negative reps all fall back to 1.
        int reps = 1;
        if (obj.TryGetProperty("reps", out JsonElement repsElement) &&
            repsElement.ValueKind == JsonValueKind.Number &&
            repsElement.TryGetInt32(out int parsedReps) &&
            parsedReps > 0)
        {
            reps = parsedReps;
        }

        // Split text on sentence terminators before interning. Without this, all `.`/`!`/`?` tokens
        // pile up on the same TokenId and the "previous sentence" stored on its definition address
        // overwrites between sentences, breaking multi-sentence reasoning.
        foreach (string sentence in _language.SplitSentences(text))
        {
            IReadOnlyList<string> words = _language.SplitWords(sentence);
            if (words.Count == 0)
            {
                continue;
            }

            // The same array is passed to AddSentence for every rep, so all reps add identical
            // tokens.
            Span<TokenId> sentenceTokens = new TokenId[words.Count];
            for (int i = 0; i < words.Count; i++)
            {
                // Lowercased form is the interned key, while the original casing is kept as its
                // display form.
                string lower = words[i].ToLowerInvariant();
                uint offset = _vocab.InternWithDisplay(lower, words[i]);

                // Only unclassified words are classified here, so a class set earlier, including
                // by a tag line, is never overwritten by a frame.
                if (_vocab.Class(offset) == OpClass.Unknown)
                {
                    OpClass cls = _language.Classify(lower);
                    if (cls != OpClass.Unknown)
                    {
                        _vocab.SetClass(offset, cls);
                    }
                }

                sentenceTokens[i] = TokenId.From(offset);
            }

            // Replicate the sentence `reps` times.
            for (int rep = 0; rep < reps; rep++)
            {
                host.Graph.AddSentence(sentenceTokens);
            }

            // Advances once per sentence regardless of reps; with reps 3 and two sentences, the
            // graph gets six additions but the index moves by 2.
            sentenceIndex++;
            summary.Frames++;
        }

        return sentenceIndex;
    }

    /// <summary>
    /// Parse a <c>turns</c> record carrying alternating <c>{u, a}</c> pairs. Every
    /// pair is attempted independently; intended-only pairs without a preceding unintended turn
    /// are skipped and never reach <see cref="QaFrameSubstrate.IngestPair"/>. Returns the number
    /// of intended pairs the substrate accepted; logging is owned by the caller's existing
    /// <see cref="IngestSummary.QaPairs"/> reporting.
    /// </summary>
    /// <returns>Number of pairs the substrate accepted.</returns>
    private int IngestTurns(JsonElement obj, string source, IngestSummary summary)
    {
        if (!obj.TryGetProperty("turns", out JsonElement turnsElement) ||
            turnsElement.ValueKind != JsonValueKind.Array)
        {
            summary.MalformedLines++;
            return 0;
        }

        // Substrate absent: the caller did not opt into QA frames. Counted as zero accepted pairs;
        // the per-record telemetry above still reflects what was on disk.
        if (_qaFrames is null)
        {
            return 0;
        }

        // Pair-level provenance travels on the turns record. Honor an explicit
        // per-record claim (sourceClass / source_class); fall back to boolean `canned` for legacy
        // panels; finally fall back to the CLI --qa-model-distill flag; absent all three, mark
        // every pair Human.
        QaSpecimenSourceClass recordSourceClass = ResolveTurnsSourceClass(obj);

        int accepted = 0;
        // Holds a user-only turn until an assistant-only turn completes it; a second user-only
        // turn replaces it.
        string? pendingUnintended = null;
        foreach (JsonElement turn in turnsElement.EnumerateArray())
        {
            if (turn.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string? user = null;
            string? assistant = null;
            if (turn.TryGetProperty("u", out JsonElement uElement) && uElement.ValueKind == JsonValueKind.String)
            {
                user = uElement.GetString();
            }

            if (turn.TryGetProperty("a", out JsonElement aElement) && aElement.ValueKind == JsonValueKind.String)
            {
                assistant = aElement.GetString();
            }

            // A turn carrying both fields is a complete pair and discards any pending user text.
            if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(assistant))
            {
                // Example: the third pair this instance ingests from "a.jsonl" gets id
                // "a.jsonl#pair2"; the counter advances even when the substrate rejects the pair.
                string communicationId = $"{source}#pair{_qaPairIndex++}";
                if (_qaFrames.IngestPair(user, assistant, communicationId, recordSourceClass))
                {
                    accepted++;
                }

                pendingUnintended = null;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(user))
            {
                pendingUnintended = user;
                continue;
            }

            // Assistant-only turns with nothing pending, and turns with neither field, are skipped
            // without counting as malformed.
            if (!string.IsNullOrWhiteSpace(assistant) && pendingUnintended is not null)
            {
                string communicationId = $"{source}#pair{_qaPairIndex++}";
                if (_qaFrames.IngestPair(pendingUnintended, assistant, communicationId, recordSourceClass))
                {
                    accepted++;
                }

                pendingUnintended = null;
            }
        }

        return accepted;
    }

    /// <summary>
    /// Resolve the per-record provenance for a <c>turns</c> record: explicit string tag wins;
    /// legacy boolean <c>canned</c> is second; otherwise the
    /// CLI <c>--qa-model-distill</c> flag toggles between <see cref="QaSpecimenSourceClass.ModelDistill"/>
    /// and <see cref="QaSpecimenSourceClass.Human"/>.
    /// </summary>
    private QaSpecimenSourceClass ResolveTurnsSourceClass(JsonElement obj)
    {
        if (TryReadSourceClassProperty(obj, out QaSpecimenSourceClass explicitClass))
        {
            return explicitClass;
        }

        // Only a JSON true selects Canned; false, strings or numbers fall through to the flag.
        if (obj.TryGetProperty("canned", out JsonElement cannedElement) &&
            cannedElement.ValueKind == JsonValueKind.True)
        {
            return QaSpecimenSourceClass.Canned;
        }

        if (_qaModelDistill)
        {
            return QaSpecimenSourceClass.ModelDistill;
        }

        return QaSpecimenSourceClass.Human;
    }

    /// <summary>
    /// Probe for the explicit string-typed provenance field on a <c>turns</c> record under
    /// either <c>sourceClass</c> or <c>source_class</c>. Returns false when neither is present
    /// or the value cannot be coerced into a known class so the caller can fall back to the
    /// boolean <c>canned</c> signal without losing the new field's intent.
    /// </summary>
    private static bool TryReadSourceClassProperty(JsonElement obj, out QaSpecimenSourceClass sourceClass)
    {
        sourceClass = QaSpecimenSourceClass.Unknown;
        string? raw = null;
        // The camelCase key wins when both keys hold strings; a non-string camelCase value lets
        // the snake_case key be read.
        if (obj.TryGetProperty("sourceClass", out JsonElement camelElement) &&
            camelElement.ValueKind == JsonValueKind.String)
        {
            raw = camelElement.GetString();
        }
        else if (obj.TryGetProperty("source_class", out JsonElement snakeElement) &&
            snakeElement.ValueKind == JsonValueKind.String)
        {
            raw = snakeElement.GetString();
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // IsDefined rejects numeric strings such as "42" that TryParse would accept as undefined
        // enum values.
        return Enum.TryParse(raw, ignoreCase: true, out sourceClass) &&
            Enum.IsDefined(sourceClass);
    }

    private void IngestTag(JsonElement obj, IngestSummary summary)
    {
        if (!obj.TryGetProperty("word", out JsonElement wordElement) || wordElement.ValueKind != JsonValueKind.String ||
            !obj.TryGetProperty("class", out JsonElement classElement) || classElement.ValueKind != JsonValueKind.String)
        {
            summary.MalformedLines++;
            return;
        }

        string word = wordElement.GetString() ?? string.Empty;
        string classWord = classElement.GetString() ?? string.Empty;
        // Empty strings count as malformed, but whitespace-only words or class names pass this
        // check.
        if (word.Length == 0 || classWord.Length == 0)
        {
            summary.MalformedLines++;
            return;
        }

        // Numeric class strings also parse here, because IsDefined is not checked as it is for
        // source classes.
        if (!Enum.TryParse<OpClass>(classWord, ignoreCase: true, out OpClass cls))
        {
            summary.MalformedLines++;
            return;
        }

        string lower = word.ToLowerInvariant();
        uint offset = _vocab.Intern(lower);
        // Unlike frames, a tag always overwrites the word's class, so a later tag line replaces an
        // earlier one.
        _vocab.SetClass(offset, cls);
        summary.Tags++;
    }

    private void IngestTriple(JsonElement obj, Article host, int sentenceIndex, IngestSummary summary)
    {
        if (!obj.TryGetProperty("subj", out JsonElement subjElement) || subjElement.ValueKind != JsonValueKind.String ||
            !obj.TryGetProperty("attr", out JsonElement attrElement) || attrElement.ValueKind != JsonValueKind.String ||
            !obj.TryGetProperty("val", out JsonElement valElement) || valElement.ValueKind != JsonValueKind.String)
        {
            summary.MalformedLines++;
            return;
        }

        string subjSurface = subjElement.GetString() ?? string.Empty;
        string attrSurface = attrElement.GetString() ?? string.Empty;
        string valSurface = valElement.GetString() ?? string.Empty;
        // Any empty field rejects the whole triple; nothing is partially recorded.
        if (subjSurface.Length == 0 || attrSurface.Length == 0 || valSurface.Length == 0)
        {
            summary.MalformedLines++;
            return;
        }

        // Matching is exact and case-sensitive, so "Is_A" maps to Did.
        TripleRelation relation = MapAttributeToRelation(attrSurface);

        // Surface-pattern mapping: when the corpus does not carry the literal verb, pick a default
        // per relation. is_a → 'be', has → 'have', attr → 'be', at_loc → 'be'. Other relations
        // fall back to the original attribute string as the verb.
        string verb = relation switch
        {
            TripleRelation.IsA => "be",
            TripleRelation.Attr => "be",
            TripleRelation.AtLoc => "be",
            TripleRelation.Has => "have",
            _ => attrSurface,
        };

        EntityId subj = InternEntity(subjSurface);
        EntityId obj2 = InternEntity(valSurface);
        Triple triple = new()
        {
            Subject = new TripleEntity(subjSurface) { EntityId = subj },
            Relation = relation,
            Verb = verb,
            Object = new TripleEntity(valSurface) { EntityId = obj2 },
            SentenceIndex = sentenceIndex,
        };
        host.Triples.Add(triple);
        summary.Triples++;
    }

    private EntityId InternEntity(string surface)
    {
        // Trimmed and lowercased for the key, while the untrimmed surface is stored as display
        // text.
        string lower = surface.Trim().ToLowerInvariant();
        if (lower.Length == 0)
        {
            // Whitespace-only subjects or values pass the earlier length check and land here with
            // no entity.
            return EntityId.None;
        }

        uint offset = _vocab.InternWithDisplay(lower, surface);
        TokenId tokenId = TokenId.From(offset);

        // Also intern each word of a multi-word surface so reverse lookups land on it.
        string[] words = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (string word in words)
        {
            _ = _vocab.Intern(word);
        }

        return _entities.Register(tokenId);
    }

    /// <summary>
    /// Best-effort mapping from corpus attribute strings to <see cref="TripleRelation"/>. The
    /// small set below reflects the attributes the corpus currently uses; anything else falls
    /// back to <see cref="TripleRelation.Did"/>.
    /// </summary>
    private static TripleRelation MapAttributeToRelation(string attribute) => attribute switch
    {
        "kind_of" or "is_a" or "isa" => TripleRelation.IsA,
        "owns" or "has" or "has_a" => TripleRelation.Has,
        "nationality_of" or "located_in" or "in_country" => TripleRelation.AtLoc,
        "attr" or "attribute" => TripleRelation.Attr,
        _ => TripleRelation.Did,
    };
}
