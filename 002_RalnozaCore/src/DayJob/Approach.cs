namespace Ralnoza.Core.DayJob;

/// <summary>
/// A player approach (DEVPLAN.md > Part 3 > Careers). The whole career is alter/move/copy/
/// delete on files against ticket checks, so this is how an action maps to a file on a
/// ticket: Careful reads a directory, Rush writes a file, Delegate hands the named file
/// to the team when it is appointed and once taken off your hands.
/// </summary>
public enum Approach
{
    /// <summary>
    /// Implicit values follow declaration order, so a new approach belongs at the end if any value
    /// is stored.
    /// </summary>
    Careful,
    Rush,
    Delegate,
}
