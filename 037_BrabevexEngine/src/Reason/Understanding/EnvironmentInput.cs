using System.Text.Json.Serialization;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>The single source for the exact bounded domains TimeToTask can consult.</summary>
public enum EnvironmentInput : byte
{
    /// <summary>Bounded calendar year, 1500..2500 inclusive.</summary>
    TodayYear,
    RecentHistory,
}
