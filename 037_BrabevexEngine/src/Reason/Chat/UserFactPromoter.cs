using System;
using System.Collections.Generic;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Chat;

/// <summary>
/// Migration-phase promotion of the entity's own statements into its grammar
/// store (DESIGN.md §23 / §17.4 footnote): the Stage-4 chat half of "grammar is
/// always learning — fresh facts land in grammar storage, the original knowledge
/// base is just buffer that can be dumped or rebuilt from a seed story".
///
/// Records under the alias-exempt <see cref="UserArticleId"/> (a non-substrate
/// article id can never evict a physical fact).
/// </summary>
public static class UserFactPromoter
{
    /// <summary>The article id user-supplied chat facts are recorded under.</summary>
    public const uint UserArticleId = 4294967041u;

    /// <summary>
    /// Promote <paramref name="triples"/> into <paramref name="grammar"/> as
    /// user-supplied facts (R4) under <see cref="UserArticleId"/>.
    /// Each Subject surface is rewritten to the canonical "user"
    /// (via the language's self-mention surfaces) so any chat phrasing of the
    /// user converges on one manifest name. Returns how many triples minted.
    /// </summary>
    public static int Promote(GrammarTriples.Store grammar, IReadOnlyList<Triple> triples, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(triples);
        ArgumentNullException.ThrowIfNull(language);

        int minted = 0;
        // One timestamp for the whole batch, so every triple in a call shares the same source.
        var source = Brabevex.Engine.Substrate.Source.UserSupplied((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        foreach (Triple t in triples)
        {
            // Rewriting happens per triple before recording, so each phrasing of the user maps to
            // "user".
            string subject = ChatIntake.RewriteToUser(t.Subject.Surface, language);
            Triple rewritten = t with { Subject = t.Subject with { Surface = subject } };
            // A null result means no fact was minted; only non-null results count toward the
            // return value, so zero is normal for an empty list.
            if (grammar.RecordFactWithSource(rewritten, UserArticleId, source) is not null)
                minted++;
        }
        return minted;
    }
}
