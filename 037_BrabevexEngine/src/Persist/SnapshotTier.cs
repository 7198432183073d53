/*
 * Snapshot tier enum; Hourly is zero, so it is the default value.
 */
namespace Brabevex.Engine.Persist;

public enum SnapshotTier
{
    Hourly = 0,
    Nightly = 1,
}
