namespace Ralnoza.Core.Economy;

/// <summary>A part on its way to the rig.</summary>
public sealed class Delivery
{
    /// <summary>
    /// Compared against the game day; a part is not yet at the rig before this day.
    /// </summary>
    public int ArrivesDay { get; set; }
    public string PartId { get; set; } = "";
}

/// <summary>Money being laundered, ready on a given day.</summary>
public sealed class LaunderingJob
{
    public long Amount { get; set; }
    public LaunderingMethod Method { get; set; }
    /// <summary>
    /// Amount stays unusable until this day.
    /// </summary>
    public int ReadyDay { get; set; }
}
