/*
 * Opens a mailbox store directory, creating the directory and its blobs subdirectory if needed,
 * and opens or creates the database there. It then brings the schema up to date and returns an
 * object whose disposal closes the database.
 */
using AlnoVio.Execution;
using AlnoVio.Storage;

namespace Elvitia.Mail.Store;

/// <summary>
/// Open/close for the mailbox store rooted at a directory containing the SQL
/// database and the raw-message blob directory. Owns the underlying <see cref="ElvitiaDatabase"/>.
/// </summary>
public sealed class MailboxStore : IAsyncDisposable
{
    public const string BlobsDirectoryName = "blobs";

    private MailboxStore(ElvitiaDatabase database, string directory)
    {
        Database = database;
        Directory = directory;
        BlobsDirectory = Path.Combine(directory, BlobsDirectoryName);
    }

    public ElvitiaDatabase Database { get; }

    public string Directory { get; }

    public string BlobsDirectory { get; }

    public static async ValueTask<MailboxStore> OpenAsync(
        string directoryPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        System.IO.Directory.CreateDirectory(directoryPath);
        System.IO.Directory.CreateDirectory(Path.Combine(directoryPath, BlobsDirectoryName));
        ElvitiaDatabase database;
        try
        {
            database = await ElvitiaDatabase.OpenOrCreateAsync(directoryPath, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (StorageDeviceException ex) when (ex.Kind is StorageFaultKind.Locked)
        {
            // A Locked storage fault becomes an InvalidOperationException that names the
            // directory; other open failures propagate unchanged.
            throw new InvalidOperationException(
                $"Mailbox directory '{directoryPath}' is already open by another writer.", ex);
        }

        try { MailboxSchema.Ensure(database); }
        catch
        {
            // No MailboxStore exists yet to own the database, so it is disposed here before the
            // original exception is rethrown.
            await database.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // Directory holds the full path, and the constructor combines BlobsDirectory from that
        // same full path.
        return new MailboxStore(database, System.IO.Path.GetFullPath(directoryPath));
    }

    public async ValueTask DisposeAsync() => await Database.DisposeAsync().ConfigureAwait(false);
}
