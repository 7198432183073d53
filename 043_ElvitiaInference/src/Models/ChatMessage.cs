namespace Elvitia.Inference.Models;

/// <summary>One message of a chat history.</summary>
public sealed record ChatMessage(ChatRole Role, string Content);
