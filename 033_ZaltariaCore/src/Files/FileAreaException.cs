namespace Zaltaria.Core.Files;

/// <summary>A file-area failure with a machine-readable code (not_found, denied, too_large, bad_path, host_offline).</summary>
public sealed class FileAreaException : Exception
{
    public FileAreaException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
