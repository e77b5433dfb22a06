namespace Ralnoza.Core.World;

/// <summary>
/// What a host is, for what it runs and how it is talked about. The pinned values are
/// the enemy-sourcing contract: the enemy catalogue sources hosts by kind, cave decor
/// describes by it, and nothing reads what a host exposes (DEVPLAN.md > Part 3 > Entering a
/// network > Connection) - new kinds append, never reorder (DESIGN.md > 7.1).
/// </summary>
public enum HostKind
{
    /// <summary>
    /// The catalogue sources enemies by these values, so a new kind goes at the end and existing
    /// members are never reordered.
    /// </summary>
    Relay,
    PublicServer,
    Internal,
    Academic,
    Bank,
    Government,
    Mainframe,
    Cloud,
    Personal,
    QuantumNode,
    /// <summary>The player's own network; never scouted or offered as a target.</summary>
    HomeNetwork,
}
