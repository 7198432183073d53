using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>Parsed paragraph: one tree per sentence, plus n-sentence coreference
/// clusters.</summary>
public sealed record ParagraphParse(
    IReadOnlyList<ParsedClause> Sentences,
    IReadOnlyList<CorefCluster> Clusters)
{
    /// <summary>Diagnostic rendering — one line per cluster, format
    /// <c>canonical :: mention(s_idx,role,kind) | mention(s_idx,role,kind) | ...</c>.</summary>
    public string RenderClusters()
    {
        // Clusters are joined with a bare newline, so a canonical or mention surface containing a
        // newline will split one cluster across several output lines.
        return string.Join('\n', Clusters.Select(c =>
        {
            // Each mention renders as surface(sIDX,role,kind); an empty cluster yields "canonical
            // :: " with nothing after the separator.
            string mentions = string.Join(" | ", c.Mentions.Select(m =>
                $"{m.Surface}(s{m.SentenceIdx},{m.Role},{m.Kind})"));
            return c.Canonical + " :: " + mentions;
        }));
    }
}

/// <summary>Identity cluster. One per distinct referent across the paragraph.</summary>
public sealed record CorefCluster(
    string Canonical,
    Gender Gender,
    List<CorefMention> Mentions)
{
    /// <summary>
    /// When left unset it holds the enum's default value.
    /// </summary>
    public EntityType Type { get; set; }
}

/// <summary>
/// One mention of an entity in the discourse. <c>NameSurface</c> is the discourse
/// name surface the mention refers to ("Sarai" for both "She" and "Sarai") or
/// empty when no name is present. <c>TypeHint</c> defaults to empty.
/// </summary>
public sealed record CorefMention(
    int SentenceIdx,
    string Surface,
    string NameSurface,
    MentionRole Role,
    MentionKind Kind,
    TokenId? HeadToken = null)
{
    /// <summary>
    /// Defaults to the empty string rather than null, so readers can compare or concatenate without
    /// a null check.
    /// </summary>
    public string TypeHint { get; init; } = string.Empty;
}
