namespace Brabevex.Engine.Language;

/// <summary>
/// The shape of a write-request question — "how do I create X?", "how do I write an X?",
/// "how do I make an X?", "how do I build an X?", "how would I create X?" — recognised from
/// form and surface. Carries the request form ("create", "write", "make", "build") and the
/// topic noun phrase.
/// </summary>
public sealed record WriteRequestShape(string Form, string Topic);
