/*
 * Immutable record of one part's slot, tier, price and numeric capability figures, set through
 * object initializers.
 */
using Ralnoza.Core.Rig;

namespace Ralnoza.Core;

/// <summary>A purchasable component definition.</summary>
public sealed record PartDef
{
    /// <summary>
    /// Id and Slot are required, so any initializer that omits either fails to compile.
    /// </summary>
    public required string Id { get; init; }
    public required RigSlot Slot { get; init; }
    /// <summary>
    /// Tier defaults to 1 when unset; every other number defaults to zero.
    /// </summary>
    public int Tier { get; init; } = 1;
    public long Price { get; init; }
    public double Cpu { get; init; }
    public double Gpu { get; init; }
    public double MemoryGb { get; init; }
    public int StorageGb { get; init; }
    public double BandwidthMbps { get; init; }
    public int MaxRelays { get; init; }
    public double PowerDraw { get; init; }
    public double Cooling { get; init; }
    public int Qubits { get; init; }          // QPU only
    public int MinStanding { get; init; }
}
