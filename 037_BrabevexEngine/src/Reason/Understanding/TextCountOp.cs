using System;
using Brabevex.Engine.Reason.WorkingMemory;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// What a text-count question counts: letters, words or a given character.
/// </summary>
public enum TextCountOp
{
    /// <summary>
    /// Char counts one given character, so the caller must also supply that character.
    /// </summary>
    Letters = 0,
    Words = 1,
    Char = 2,
}
