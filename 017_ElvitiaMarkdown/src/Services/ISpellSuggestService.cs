namespace Elvitia.Markdown.Services;

/// <summary>Spelling suggestions for the editors' right-click menu.</summary>
public interface ISpellSuggestService
{
    IEnumerable<string> Suggest(string word);
}
