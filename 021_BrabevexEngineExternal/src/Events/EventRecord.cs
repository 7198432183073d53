namespace Brabevex.Engine.External.Events;

/// <summary>One recorded event: the database id, when it was recorded, its kind, and its payload
/// (the event's data, serialised as JSON).</summary>
public sealed record EventRecord(long Id, DateTimeOffset Timestamp, string Kind, string Payload);
