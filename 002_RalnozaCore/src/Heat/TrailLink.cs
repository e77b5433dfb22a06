namespace Ralnoza.Core.Heat;

/// <summary>
/// State of one access's stake in a host's consistent ledger
/// (DEVPLAN.md > Part 3 > Finding things, "The trail"). Meaningless on a
/// host whose seed has no consistent ledger - those never mention one.
/// </summary>
public enum TrailLink
{
    /// <summary>
    /// Implicit values follow declaration order; adding a state in the middle shifts Gap,
    /// GapExamined and Missing if they are stored.
    /// </summary>
    Intact,
    Gap,
    GapExamined,
    Missing,
}
