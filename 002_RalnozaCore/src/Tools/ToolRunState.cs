namespace Ralnoza.Core.Tools;

/// <summary>
/// Where an installed tool's episode is.
///
/// <para>DEVPLAN.md > Part 3 > Software: every tool is one <i>episode</i> - hold an object for
/// a duration, during which it burns action <i>actions</i> of the heaviest remaining Heat
/// tier (they appear clamped at Medium, the highest already owed, otherwise not at all) - and
/// what completing it does is the tool's identity. DEVPLAN.md > Part 1 > B.5, pillar P7:
/// <i>"Same holding, different labour. A holding job does no work; the cost is held
/// attention"</i> - <see cref="Holding"/> is exactly that: the episode runs, the Heat draws
/// and the rig's assigned compute are all real, and the one thing that does not happen is a
/// second of <see cref="Working"/> against the player's action clock.</para>
/// </summary>
public enum ToolRunState
{
    /// <summary>
    /// Both states are real episodes that draw Heat and assigned compute; only Working spends the
    /// player's action clock, so Holding is not an idle or paused state.
    /// </summary>
    Working,
    Holding,
}
