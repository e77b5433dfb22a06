namespace Ralnoza.Core.Time;

/// <summary>
/// The part of the in-game day the clock is in (DEVPLAN.md > Part 3 > Time). Evening and
/// night are reserved for away jobs; Part 1 is day-only, but the phase is computed from the
/// clock, never stored or hard-coded.
/// </summary>
public enum Phase
{
    /// <summary>
    /// Phase is computed from the clock rather than stored, yet the order still runs Day, Evening,
    /// Night to follow the day.
    /// </summary>
    Day,
    Evening,
    Night,
}
