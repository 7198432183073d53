namespace AlnoVio.Storage;

/// <summary>The cause of a <see cref="StorageDeviceException"/>.</summary>
public enum StorageFaultKind
{
    /// <summary>Any other device failure; the default.</summary>
    DeviceError = 0,
    Timeout,
    OutOfSpace,
    OutOfRange,
    AccessDenied,
    Corrupt,
    Locked,
}
