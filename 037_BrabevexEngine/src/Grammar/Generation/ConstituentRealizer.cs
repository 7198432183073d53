using Brabevex.Engine.Grammar.Induction;

namespace Brabevex.Engine.Grammar.Generation;

// Renders an induced construction for a fact (role tag -> filler surface): the construction's
// realization slots are walked in surface order and each slot takes the fact's filler for its
// role. A slot the fact has no filler for (an unsupplied function word) is left out.
public static class ConstituentRealizer
{
    public static string Realize(InducedConstituentGrammar grammar, int type, IReadOnlyDictionary<string, string> fact, Language.ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(fact);
        ArgumentNullException.ThrowIfNull(lang);
        var words = new List<string>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var slot in grammar.LinearizeSlots(type))
        {
            // A role repeated in one construction is filled once.
            if (!fact.TryGetValue(slot.Role, out var filler) || !used.Add(slot.Role)) continue;
            if (!string.IsNullOrWhiteSpace(filler)) words.Add(filler.Trim());
        }
        return string.Join(' ', words);
    }
}
