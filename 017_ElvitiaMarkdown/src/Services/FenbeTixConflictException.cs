namespace Elvitia.Markdown.Services;

/// <summary>
/// The branch's copy of a file moved since it was loaded (or exists when a new file was expected).
/// </summary>
public sealed class FenbeTixConflictException : Exception
{
    public FenbeTixConflictException(FenbeTixFileRef file, string? baseSha, string? currentSha)
        : base(currentSha is null
            ? $"{file.Path} no longer exists on {file.Branch}."
            : baseSha is null
                ? $"{file.Path} already exists on {file.Branch}."
                : $"{file.Path} changed on {file.Branch} since it was opened.")
    {
        File = file;
        BaseSha = baseSha;
        CurrentSha = currentSha;
    }

    public FenbeTixFileRef File { get; }
    public string? BaseSha { get; }
    public string? CurrentSha { get; }
}
