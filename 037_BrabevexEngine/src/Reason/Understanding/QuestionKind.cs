namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The kind of a quantity question — a total (<see cref="HowMany"/>) versus a telic extent with its
/// dimension (<see cref="HowLong"/>/<see cref="HowFar"/>/<see cref="HowFast"/>; §7.3.3, D-25).
/// Classified from the parsed prompt's own interrogative adjective-verb ("How many/long/far/fast")
/// — the clause's own word, never a closed phrase list.
/// </summary>
public enum QuestionKind
{
    /// <summary>Not a quantity question (or not classifiable) — the miscompare refusal.</summary>
    Unknown = 0,
    /// <summary>"How many" — a total (count or measure).</summary>
    HowMany = 1,
    /// <summary>"How long" — a telic extent in time (duration), or a length dimension.</summary>
    HowLong = 2,
    /// <summary>"How far" — a telic extent in space (distance).</summary>
    HowFar = 3,
    /// <summary>"How fast" — a rate (speed).</summary>
    HowFast = 4,
    /// <summary>"How much" — a total of an uncountable quantity (mass or amount of matter: "How
    /// much does a grand piano weigh?", "How much water does an ox drink?").</summary>
    HowMuch = 5,
    /// <summary>"What is …" — a definitional question. No numeric answer; composed from the
    /// world knowledge the engine already holds.</summary>
    WhatIs = 6
}
