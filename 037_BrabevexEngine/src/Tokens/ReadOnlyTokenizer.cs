/*
 * Turns a word list into token ids without changing the vocabulary or the compound store. Spans
 * that FindIn reports become one compound token each, other words are looked up lowercased, and an
 * unknown hyphenated word may expand into its parts. Any word that cannot be resolved makes the
 * whole result null.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Tokens;

/// <summary>
/// Non-mutating tokenizer: word split + compound promotion + dictionary
/// lookup, with a hyphen-split fallback for unknown words, and no side
/// effects on the vocabulary or compound store. Returns null when a word
/// cannot be resolved.
/// </summary>
public static class ReadOnlyTokenizer
{
    public static IReadOnlyList<TokenId>? LookupReadOnly(
        IReadOnlyList<string> words, Vocab.Vocab vocab, CompoundStore compounds)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);

        var found = compounds.FindIn(words);
        var result = new List<TokenId>(words.Count);
        // ri walks the words and fi walks the compound matches. A match is used only when its
        // start equals ri, and then ri skips its length. Example: match (2,3,c) on six words
        // yields w0, w1, c, w5.
        int ri = 0, fi = 0;
        while (ri < words.Count)
        {
            if (fi < found.Count && found[fi].Item1 == ri)
            {
                var (_, len, cid) = found[fi];
                result.Add(TokenId.From(cid));
                ri += len;
                fi++;
            }
            else
            {
                var key = words[ri].ToLowerInvariant();
                if (!vocab.TryGetId(key, out var id))
                {
                    if (key.Contains('-'))
                    {
                        // Example: "ice-cream" is not in the vocabulary, so it splits into "ice"
                        // and "cream". Both parts must resolve or the result is null, and "--"
                        // leaves no parts, so it returns null.
                        var parts = key.Split('-', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 0) return null;
                        var ids = new uint[parts.Length];
                        bool ok = true;
                        for (int q = 0; q < parts.Length; q++)
                        {
                            if (!vocab.TryGetId(parts[q], out ids[q])) { ok = false; break; }
                        }
                        if (ok)
                        {
                            foreach (var pid in ids) result.Add(TokenId.From(pid));
                            ri++;
                            continue;
                        }
                    }
                    return null;
                }
                result.Add(TokenId.From(id));
                ri++;
            }
        }
        return result;
    }
}
