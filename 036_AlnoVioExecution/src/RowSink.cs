namespace AlnoVio.Execution;

/// <summary>Receives one row; returns false to stop the producer.</summary>
public delegate bool RowSink(Row row);
