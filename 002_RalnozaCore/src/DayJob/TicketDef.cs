namespace Ralnoza.Core.DayJob;

/// <summary>
/// What a ticket wants, at the data level — the authored surface.
/// </summary>
public sealed record TicketDef
{
    public required string Id { get; init; }
    public TicketKind Kind { get; init; }
    /// <summary>
    /// Defaults to 1 when the data leaves it out.
    /// </summary>
    public int Difficulty { get; init; } = 1;

    /// <summary>Multiple-choice width.</summary>
    public int Options { get; init; }
    /// <summary>
    /// Only meaningful when it lies within the range that Options gives.
    /// </summary>
    public int CorrectOption { get; init; }

    /// <summary>Marks a story ticket. Ordinary tickets stay <c>false</c>.</summary>
    public bool Story { get; init; }
}

/// <summary>One ticket in today's <see cref="DayJobState.Today"/>. The phrasing travels by id,
/// never as words in data.</summary>
public sealed class Ticket
{
    public string DefId { get; set; } = "";
    /// <summary>
    /// Tracked separately from Resolution and Correct, which stay null while the ticket is open.
    /// </summary>
    public bool Done { get; set; }

    /// <summary>How it was actually closed. null while open.</summary>
    public Approach? Resolution { get; set; }

    /// <summary>Whether the chosen answer was right (null = not answered yet).</summary>
    public bool? Correct { get; set; }
}
