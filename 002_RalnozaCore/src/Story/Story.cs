using System.Linq;
using Ralnoza.Core.Contracts;

namespace Ralnoza.Core.Story;

/// <summary>
/// The whole author-curated story: an ordered sequence of missions plus the
/// contracts and the beats that react to the player's choices.
/// </summary>
public sealed record StoryDef
{
    /// <summary>The missions, in narrative order.</summary>
    public IReadOnlyList<MissionDef> Missions { get; init; } = System.Array.Empty<MissionDef>();

    /// <summary>The story's own contracts.</summary>
    public IReadOnlyList<Contract> Contracts { get; init; } = System.Array.Empty<Contract>();

    /// <summary>The beat catalogue.</summary>
    public IReadOnlyList<StoryBeat> Beats { get; init; } = System.Array.Empty<StoryBeat>();

    /// <summary>An empty story.</summary>
    public static StoryDef Empty { get; } = new();

    /// <summary>
    /// Merges the narrative fragments of one story. Missions, contracts and
    /// beats concatenate in fragment order; the caller orders the fragments.
    /// </summary>
    public static StoryDef Merge(IEnumerable<StoryDef> parts)
    {
        // Materialized once so each SelectMany reads the same snapshot; a lazy or one-shot
        // sequence would otherwise be enumerated three times. Duplicates are kept, not
        // deduplicated.
        var items = parts.ToList();
        // An empty input yields empty lists, equivalent to Empty.
        return new StoryDef
        {
            Missions = [.. items.SelectMany(p => p.Missions)],
            Contracts = [.. items.SelectMany(p => p.Contracts)],
            Beats = [.. items.SelectMany(p => p.Beats)],
        };
    }
}

/// <summary>The engine-side story state (flags, factions, progression).</summary>
public sealed class StoryState
{
    public Dictionary<string, int> Flags { get; set; } = new();
    /// <summary>
    /// Duplicate entries are not prevented here.
    /// </summary>
    public List<string> FiredBeats { get; set; } = new();
    public Dictionary<string, MissionStatus> Missions { get; set; } = new();
    public Dictionary<Faction, int> Trust { get; set; } = new();
    /// <summary>
    /// Presence alone counts, so a flag stored with value 0 still reads as set.
    /// </summary>
    public bool Has(string flag) => Flags.ContainsKey(flag);
    /// <summary>
    /// A faction with no entry reads as trust 0, the same as one explicitly set to 0.
    /// </summary>
    public int TrustOf(Faction faction) => Trust.GetValueOrDefault(faction);
}
