namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The clock / calendar fact a <b>time.ask</b> question asks for. Classified from the parsed
/// prompt's own verbs and nouns (never a closed phrase list). Every value is carried by a
/// <i>clock.now</i> triple the mounted device published; an ask with no matching triple fails
/// closed rather than answering from thin air.
/// </summary>
public enum ClockAsk
{
    /// <summary>The current time of day — <c>ClockNow/Time</c>.</summary>
    Time,
    /// <summary>Today's date — <c>ClockNow/Date</c>.</summary>
    Date,
    /// <summary>The current day of the week — <c>ClockNow/Weekday</c>.</summary>
    Weekday,
    /// <summary>The current calendar year — <c>ClockNow/Year</c>.</summary>
    Year,
    /// <summary>The current month — <c>ClockNow/Month</c>.</summary>
    Month,
    /// <summary>How many days are in the current year — derived from <c>ClockNow/Year</c>.</summary>
    DaysInYear,
    /// <summary>How many days are in the current week — a precomputed domain constant, not a device ask.</summary>
    DaysInWeek
}
