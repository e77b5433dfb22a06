namespace Ralnoza.Core.Tools;

public sealed class RunningTool
{
    public long Id { get; set; }
    public string ToolId { get; set; } = "";
    public string? Arg { get; set; }
    public double Done { get; set; }
    public double Total { get; set; }
    public ToolRunState State { get; set; }

    /// <summary>
    /// A total of zero or less counts as finished. Otherwise progress is clamped, so overshooting
    /// Done still reads as 1.
    /// </summary>
    public double Progress => Total <= 0 ? 1 : System.Math.Clamp(Done / Total, 0, 1);
}

/// <summary>
/// Resolves which installed tool of a given kind is used, and how much memory the running tools take.
/// </summary>
public static class ToolLibrary
{
    /// <summary>The highest tool of <paramref name="kind"/> in the rig's collection, or null if none installed. Higher version always wins.</summary>
    public static ToolDef? BestOwned(Rig.RigState rig, Catalog catalog, ToolKind kind)
    {
        ToolDef? best = null;
        foreach (var id in rig.Software)
        {
            // Ids with no catalog entry are skipped instead of throwing.
            if (!catalog.Tools.TryGetValue(id, out var tool)) continue;
            if (tool.Kind != kind) continue;
            // Strict greater-than means that with equal versions the first one in rig.Software is
            // kept.
            if (best == null || tool.Version > best.Version) best = tool;
        }
        return best;
    }

    /// <summary>The highest SidekickRuntime tier the rig actually has — 0 with none installed.</summary>
    public static int SidekickTier(Rig.RigState rig, Catalog catalog) => BestOwned(rig, catalog, ToolKind.SidekickRuntime)?.Version ?? 0;

    /// <summary>Sum of the memory of every running tool.</summary>
    public static double UsedMemoryGb(GameState state, Catalog catalog) =>
        state.RunningTools.Sum(t => catalog.Tools.TryGetValue(t.ToolId, out var def) ? def.MemoryGb : 0);
}
