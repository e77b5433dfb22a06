using Ralnoza.Core;
using Ralnoza.Core.Loc;

namespace Ralnoza.Core.Time;

/// <summary>
/// The game's clock: the current phase, the day counter, the minutes used of the night and the tick count.
/// </summary>
public sealed class GameClock
{
    public Phase Phase { get; set; } = Phase.Night;
    public int Day { get; set; } = 1;
    public double NightMinutesUsed { get; set; }
    public long Tick { get; set; }
}

/// <summary>
/// Formats the night clock as a time of day.
/// </summary>
public static class ClockFormat
{
    /// <summary>22:00 — where the night's clock starts.</summary>
    public const int NightStartMinutes = 22 * 60;

    /// <summary>
    /// The night clock's time of day as "HH:MM", always 24-hour, wrapping past midnight.
    /// </summary>
    public static string NightTime(GameClock clock)
    {
        // The modulo wraps past midnight. For example, 150 minutes used gives (1320 + 150) % 1440
        // = 30, shown as "00:30". Fractional minutes are truncated.
        int total = (NightStartMinutes + (int)clock.NightMinutesUsed) % 1440;
        return $"{total / 60:00}:{total % 60:00}";
    }
}
