namespace Elvitia.Inference.Models;

/// <summary>Generation settings passed with each chat turn.</summary>
public sealed class TextGenerationParams
{
}
