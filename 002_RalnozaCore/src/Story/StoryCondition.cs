/*
 * Record holding the requirements a beat can name: flag and mission lists, contract outcomes,
 * minimums on day, standing, credits, access, trust, rapport and fatigue, and file, software and
 * host checks. Every list defaults to an empty array and every other member to null, so new()
 * leaves all of them unset.
 */
using Ralnoza.Core.Time;

namespace Ralnoza.Core.Story;

/// <summary>
/// The compound predicate for a beat.
/// </summary>
public sealed record StoryCondition
{
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();
    // Absent flags.
    public IReadOnlyList<string> NotFlags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissionsActive { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissionsDone { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ContractsCompleted { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ContractsLost { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The minimums are nullable, so an unset value stays distinct from a minimum of zero.
    /// </summary>
    public int? MinDay { get; init; }
    public int? MinStanding { get; init; }
    public long? MinDirtyCredits { get; init; }
    public Phase? Phase { get; init; }
    /// <summary>
    /// The two file members are separate, so a condition can set either, both or neither.
    /// </summary>
    public FileRef? RigHasFile { get; init; }
    public FileRef? RigLacksFile { get; init; }
    public FlagAge? Since { get; init; }
    public bool? Employed { get; init; }
    public int? MinAccessLevel { get; init; }
    public string? OwnsSoftware { get; init; }
    public string? CanBuy { get; init; }
    public TrustLevel? MinTrust { get; init; }
    public RapportLevel? MinRapport { get; init; }
    public double? MinFatigue { get; init; }
    public IReadOnlyList<string> ScannedHosts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> BrokenKeys { get; init; } = Array.Empty<string>();
}
