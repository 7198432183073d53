namespace Brabevex.Engine.Ingest;

/// <summary>
/// Body format hint supplied by the small-file ingest endpoint. The server never trusts
/// this alone: JSON bodies still pass the JSON guard even when declared as Markdown.
/// </summary>
public enum IngestContentFormat
{
    /// <summary>
    /// A declared format is only a hint, so JSON content is still guarded even when Markdown is
    /// declared.
    /// </summary>
    Json = 0,
    Markdown = 1,
    Plain = 2,
    Unknown = 3,
}
