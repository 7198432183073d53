namespace Elvitia.Inference.Models;

/// <summary>Who wrote a chat message.</summary>
public enum ChatRole
{
    System,
    User,
    Assistant
}
