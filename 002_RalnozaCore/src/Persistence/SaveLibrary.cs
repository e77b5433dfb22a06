using Ralnoza.Core.Time;

namespace Ralnoza.Core.Persistence;

/// <summary>One save file, as the load screen needs to label it without deserialising whole games.</summary>
public sealed record SaveSummary
{
    public required string File { get; init; }
    public required SaveKind Kind { get; init; }
    public string Name { get; init; } = "";
    public int Generation { get; init; }
    public long Modified { get; init; }
    /// <summary>
    /// A false value lets the load screen list a file it could not parse, leaving the game fields
    /// at their defaults.
    /// </summary>
    public bool Readable { get; init; }

    public string Handle { get; init; } = "";
    public string CivilianName { get; init; } = "";
    public int Day { get; init; }
    public Phase Phase { get; init; }
    public int Standing { get; init; }
    public Difficulty Difficulty { get; init; }
}

/// <summary>
/// Name and timestamp are enough to list a file before any of its content is read.
/// </summary>
public sealed record SaveFile(string Name, long Modified);
