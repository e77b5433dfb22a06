namespace Ralnoza.Core.Rig;

/// <summary>
/// A hardware slot of the player's rig (DEVPLAN.md > Part 3 > Rig). The first seven are
/// classical hardware; the last three are the QPU bay - DEVPLAN.md > Part 3 > Rig >
/// Quantum hardware: a cryo-fridge keeps the chip alive and a control stack (AWG and
/// readout electronics) operates it - the chip is useless without both.
/// </summary>
public enum RigSlot
{
    /// <summary>
    /// The first seven members are classical slots and the last three form the QPU bay; inserting
    /// before Qpu moves every bay slot's value.
    /// </summary>
    Cpu,
    Gpu,
    Memory,
    Storage,
    Network,
    Cooling,
    Security,
    Qpu,
    QpuFridge,
    QpuControl,
}
