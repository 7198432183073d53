namespace Elvitia.Markdown.Services;

/// <summary>A file on a branch of a FenbeTix repository; Path is relative to the repository root.</summary>
public sealed record FenbeTixFileRef(string Owner, string Slug, string Branch, string Path);
