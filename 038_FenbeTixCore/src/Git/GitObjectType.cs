namespace FenbeTix.Core.Git;

/// <summary>
/// Git object kinds, numbered as in pack files.
/// </summary>
public enum GitObjectType
{
    Commit = 1,
    Tree = 2,
    Blob = 3,
    Tag = 4
}
