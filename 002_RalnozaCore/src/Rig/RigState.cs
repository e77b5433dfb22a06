using Ralnoza.Core.World;

namespace Ralnoza.Core.Rig;

/// <summary>The player's own machine: installed parts, held items, software, files and scripts.</summary>
/// <remarks>
/// <b>Owns</b> the player host's slots, parts and software.
/// </remarks>
public sealed class RigState
{
    public const string HostId = "rig.player";

    /// <summary>Where the rig is physically set up.</summary>
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    /// <summary>
    /// Each slot holds at most one part id; ids missing from the catalog are skipped when stats are
    /// computed.
    /// </summary>
    public Dictionary<RigSlot, string> Installed { get; set; } = [];

    public List<string> Inventory { get; set; } = [];

    /// <summary>Catalog ids of installed software.</summary>
    public HashSet<string> Software { get; set; } = [];

    /// <summary>Files kept on the rig.</summary>
    public List<FileEntry> Files { get; set; } = [];

    /// <summary>Scripts the player has written, in the order they were saved.</summary>
    public List<ScriptFile> Scripts { get; set; } = [];
}

/// <summary>Qubits leased for a given day.</summary>
public sealed class QpuLease
{
    /// <summary>
    /// No field here pairs the count with an end; Day alone marks the day the qubits apply to.
    /// </summary>
    public int Qubits { get; set; }
    public int Day { get; set; }
}

/// <summary>A script kept on the rig: a name and its source, stored as data.</summary>
public sealed class ScriptFile
{
    /// <summary>
    /// These limits are not enforced in this class, and ScriptFile holds whatever it is given.
    /// </summary>
    public const int MaxNameLength = 40;
    public const int MaxSourceLength = 20000;
    public const int MaxScripts = 30;

    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>Summed performance of the installed parts.</summary>
public sealed record RigStats(
    double Cpu,
    double Gpu,
    double MemoryGb,
    int StorageMb,
    double BandwidthMbps,
    int MaxRelays,
    double PowerDraw,
    double Cooling)
{
    /// <summary>1.0 while cooling covers the draw, otherwise the share of demand actually delivered.</summary>
    public double Throttle => PowerDraw > Cooling && PowerDraw > 0 ? Cooling / PowerDraw : 1.0;

    public static RigStats Compute(RigState rig, Catalog catalog)
    {
        double cpu = 0, gpu = 0, mem = 0, band = 0, draw = 0, cool = 0;
        int storage = 0, relays = 0;
        foreach (var id in rig.Installed.Values)
        {
            // An unknown part id adds nothing instead of failing, so a stale save still loads.
            if (!catalog.Parts.TryGetValue(id, out var p)) continue;
            cpu += p.Cpu; gpu += p.Gpu; mem += p.MemoryGb; storage += p.StorageGb;
            band += p.BandwidthMbps; relays += p.MaxRelays; draw += p.PowerDraw; cool += p.Cooling;
        }
        // StorageGb is summed across parts, then converted with 1000 MB per GB, so 2 GB becomes
        // 2000 MB. A large total can overflow the int.
        return new RigStats(cpu, gpu, mem, storage * 1000, band, relays, draw, cool);
    }
}
