namespace Elvitia.Inference.Interfaces;

/// <summary>An image-generation runtime.</summary>
public interface IImageGenerationBackend
{
}
