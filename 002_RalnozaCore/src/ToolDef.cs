namespace Ralnoza.Core;

/// <summary>A purchasable software definition; PartDef is its hardware counterpart.</summary>
public sealed record ToolDef
{
    public required string Id { get; init; }
    public required ToolKind Kind { get; init; }
    /// <summary>Groups the versions of one tool; names the loc keys tool.&lt;Family&gt;.name/.desc.</summary>
    public required string Family { get; init; }
    public int Version { get; init; } = 1;
    public long Price { get; init; }
    public int MinStanding { get; init; }
    public double MemoryGb { get; init; }
    /// <summary>Work per second multiplier; a tool at zero would never finish.</summary>
    public double Speed { get; init; } = 1;
    public bool UsesGpu { get; init; }
    public double Noise { get; init; } = 1;
}
