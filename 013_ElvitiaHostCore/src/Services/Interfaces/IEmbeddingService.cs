namespace Elvitia.Host.Core.Services.Interfaces;

/// <summary>
/// Text embeddings for the vector store. Registered by the Zaltaria host (014 FenviNorHostExtensions);
/// no caller in this version uses a member of it.
/// </summary>
public interface IEmbeddingService
{
}
