using WeCantSpell.Hunspell;

namespace Elvitia.Markdown.Services;

/// <summary>
/// Suggestions from a Hunspell dictionary (en_US). Without a dictionary on the machine there are
/// no suggestions.
/// </summary>
public sealed class SpellSuggestService : ISpellSuggestService
{
    private const int MaxSuggestions = 8;
    private readonly Lazy<WordList?> _words;

    public SpellSuggestService(string? dictionaryPath = null)
    {
        _words = new Lazy<WordList?>(() =>
        {
            var path = dictionaryPath ?? Environment.GetEnvironmentVariable("MARKDOWN_SPELL_DICTIONARY")
                ?? "/usr/share/hunspell/en_US.dic";
            return File.Exists(path) ? WordList.CreateFromFiles(path) : null;
        });
    }

    public IEnumerable<string> Suggest(string word)
    {
        word = word.Trim();
        var words = _words.Value;
        if (words is null || word.Length == 0 || words.Check(word))
            return Array.Empty<string>();
        return words.Suggest(word).Take(MaxSuggestions).ToList();
    }
}
