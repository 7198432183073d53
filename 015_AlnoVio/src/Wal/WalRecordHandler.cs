namespace AlnoVio.Wal;

/// <summary>
/// Receives one record of a scan. Returning <c>false</c> stops the scan after this record.
/// </summary>
public delegate bool WalRecordHandler(in WalRecordView record);
