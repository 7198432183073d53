/*
 * Declares one asynchronous operation that takes a DeltaBatch and an optional cancellation token.
 */
namespace Brabevex.Engine.Delta;

public interface IDeltaUploader
{
    Task UploadAsync(DeltaBatch batch, CancellationToken ct = default);
}
