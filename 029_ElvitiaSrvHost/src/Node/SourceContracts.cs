namespace Elvitia.Srv.Host.Node;

/// <summary>Where a worker fetches bundle archives from (its lead or the control plane).</summary>
public interface IBundleSource
{
    /// <summary>The bundle's zip, or null when the source cannot serve it.</summary>
    Task<Stream?> OpenAsync(string bundleId, CancellationToken cancellationToken);
}

/// <summary>Where srvd learns of and downloads its own releases.</summary>
public interface IUpdateSource
{
    Task<Elvitia.Srv.Abstractions.Control.AvailableUpdate?> CurrentAsync(CancellationToken cancellationToken);

    Task<UpdateDownload?> OpenAsync(string version, string runtimeIdentifier, CancellationToken cancellationToken);
}

/// <summary>Stages a downloaded release and swaps the running binaries for it.</summary>
public interface IUpdateApplier
{
    /// <summary>The staging directory, or null when the archive was refused.</summary>
    Task<string?> StageAsync(Stream archive, string version, string? expectedHash, CancellationToken cancellationToken);

    /// <summary>The staging directory of an already staged <paramref name="version"/>, or null.</summary>
    string? FindStaged(string version);

    /// <summary>Starts the swap; true when this process is about to be replaced.</summary>
    bool BeginSwap(string staging, string version);
}
