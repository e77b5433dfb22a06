namespace Ralnoza.Core.World;

/// <summary>
/// The fixed record menu - whichever kinds a host keeps fixes them (DEVPLAN.md > Part 1 > D > 3.9.2).
/// The four reunions' targets (DEVPLAN.md > 3.7.10); the numeric values are pinned -
/// new kinds append, saved kinds and save schemas never lie (DEVPLAN.md > 3.9.3).
/// </summary>
public enum RecordCategory
{
    /// <summary>
    /// The values are pinned because saved kinds and save schemas depend on them; new categories
    /// are appended after Employment.
    /// </summary>
    Academic,
    Criminal,
    Medical,
    Employment,
}
