namespace Elvitia.Markdown.Services;

/// <summary>The folder roots the folder tree shows.</summary>
public interface IFavoriteFolderRoots
{
    /// <summary>Full paths, in the order they were added.</summary>
    IReadOnlyList<string> GetAll();

    /// <summary>False when the folder is already listed or does not exist.</summary>
    bool Add(string path);

    event Action? Changed;
}
