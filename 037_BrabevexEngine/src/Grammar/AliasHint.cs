using System.Collections.Generic;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// "He knows he is the main character" — a complement NP whose content
/// words point back at the subject's surface. Recorded as
/// <c>GREET_ALIAS</c> by the union stage.
/// </summary>
public readonly record struct AliasHint(Chunk SubjectNp, IReadOnlyList<TokenId> AliasTokens);
