namespace AlnoVio.Storage;

/// <summary>
/// <see cref="System.IO.IOException"/> derived from a storage-device fault. Carries a <see cref="StorageFaultKind"/>
/// and the device name so callers can pattern-match the cause and attribute the fault to the
/// device that raised it.
/// </summary>
public sealed class StorageDeviceException : System.IO.IOException
{
    /// <summary>Where the fault came from — the device's name, or the environment directory + op where no device is available.</summary>
    public string DeviceName { get; } = string.Empty;

    /// <summary>Initializes a new instance of the <see cref="StorageDeviceException"/> class with a message.</summary>
    /// <param name="message">The error message.</param>
    public StorageDeviceException(string message) : base(message) { }

    /// <summary>Initializes a new instance of the <see cref="StorageDeviceException"/> class with a message and inner exception.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The exception that caused this one.</param>
    public StorageDeviceException(string message, System.Exception innerException) : base(message, innerException) { }

    /// <summary>Initializes a new instance of the <see cref="StorageDeviceException"/> class with the cause kind and device name.</summary>
    /// <param name="kind">The cause kind carried as a typed field.</param>
    /// <param name="deviceName">The device that raised the fault.</param>
    /// <param name="message">The error message.</param>
    public StorageDeviceException(StorageFaultKind kind, string deviceName, string message)
        : base($"{deviceName}: {message}")
    {
        // Only the kind-taking constructors set Kind and DeviceName. The message-only ones leave
        // Kind at default(StorageFaultKind) and DeviceName empty.
        Kind = kind;
        DeviceName = deviceName;
    }

    /// <summary>Initializes a new instance of the <see cref="StorageDeviceException"/> class with the cause kind, device name, and inner exception.</summary>
    /// <param name="kind">The cause kind carried as a typed field.</param>
    /// <param name="deviceName">The device that raised the fault.</param>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The exception that caused this one.</param>
    public StorageDeviceException(StorageFaultKind kind, string deviceName, string message, System.Exception innerException)
        : base($"{deviceName}: {message}", innerException)
    {
        // The message is prefixed with the device name, as in "vol.db: flush to disk failed". The
        // host exception is kept as the inner exception.
        Kind = kind;
        DeviceName = deviceName;
    }

    /// <summary>The kind of fault that raised this exception.</summary>
    public StorageFaultKind Kind { get; }

    /// <summary>Whether the caller can usefully retry and/or reposition and try again.</summary>
    /// <remarks>
    /// <see cref="StorageFaultKind.DeviceError"/> and <see cref="StorageFaultKind.Timeout"/> are
    /// usually retry-and-reposition;
    /// <see cref="StorageFaultKind.OutOfSpace"/>, <see cref="StorageFaultKind.OutOfRange"/>, and
    /// <see cref="StorageFaultKind.AccessDenied"/> are properties of the call itself and a retry would
    /// fail the same way.
    /// </remarks>
    public bool IsTransient => Kind is StorageFaultKind.DeviceError or StorageFaultKind.Timeout;
}
