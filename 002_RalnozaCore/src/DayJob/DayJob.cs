using Ralnoza.Core.Economy;
using Ralnoza.Core.Story;
using Ralnoza.Core.World;
using Ralnoza.Core.Tools;

namespace Ralnoza.Core.DayJob;

/// <summary>A coworker you can work with between cases.</summary>
public sealed record CoworkerDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Marks a coworker from outside the player's team.
    /// </summary>
    public bool OutsideTeam { get; init; }
}

/// <summary>
/// One reply in a between-shift exchange, and what picking it changes.
/// </summary>
public sealed record ChatOptionDef
{
    /// <summary>
    /// Each value here is a change applied when the reply is picked, not an absolute level.
    /// </summary>
    public int Rapport { get; init; }
    public double Suspicion { get; init; }
    public int Performance { get; init; }
    public int Focus { get; init; }
    public long CleanCredits { get; init; }       // side income
    /// <summary>
    /// Story effects run after the reply's stat changes; empty by default so picking a reply need
    /// not trigger anything.
    /// </summary>
    public IReadOnlyList<StoryEffect> Then { get; init; } = [];
}
