namespace Ralnoza.Core.Story;

/// <summary>
/// The three Part 2 clients a contract can come from (DEVPLAN.md > Part 2 > The casting)
/// - the source of the moral gradient, locked once .07 taught it: the contract goes to
/// the faction that authors it.
/// </summary>
public enum Faction
{
    /// <summary>
    /// Implicit values follow declaration order; appending keeps existing factions' numbers if they
    /// are stored.
    /// </summary>
    Concordat,
    OpenHand,
    Tessera,
}
