/*
 * Holds one night's counters and meters as an init-only record, so each value is set once when the
 * record is built and any change means making a new one.
 */
namespace Ralnoza.Core.Autoplay;

/// <summary>
/// Per-night aggregate counters for the autoplay harness's report.
/// </summary>
public sealed record NightStats
{
    public int Day { get; init; }
    public int ContractsCompleted { get; init; }
    public long Earned { get; init; }
    public long CleanCredits { get; init; }
    public long DirtyCredits { get; init; }
    public int Standing { get; init; }
    public double Heat { get; init; }
    public double Suspicion { get; init; }
    public double Fatigue { get; init; }
    public int TracesStarted { get; init; }
    public int TracesCompleted { get; init; }
    public double ClosestTrace { get; init; }
    public int OpenCases { get; init; }
    public double NightUsed { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so a night with no purchases reads as empty.
    /// </summary>
    public IReadOnlyList<string> Bought { get; init; } = Array.Empty<string>();
    public string StuckOn { get; init; } = "";
    public bool Employed { get; init; }
    public GameOutcome Outcome { get; init; }
}
